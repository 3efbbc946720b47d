namespace App.Vision;

internal sealed class DigitReader
{
    internal sealed class GlyphSample
    {
    }
}
