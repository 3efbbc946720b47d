namespace App.Vision;

internal sealed class PriceBook
{
}

internal sealed class Label2
{
}
