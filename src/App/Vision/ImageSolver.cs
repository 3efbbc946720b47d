namespace App.Vision;

internal sealed class ImageSolver
{
    internal sealed class Match2 { }
}
