/*
 * Declares a sink that accepts one integer duration in milliseconds.
 */
namespace Automation;
internal interface IErrorSink {
    void Report(int milliseconds);
}
