/*
 * Exposes one read-only flag that reports whether a frame was reused.
 */
namespace Automation;
internal interface IFrameReuse {
    bool ReusedFrame { get; }
}
