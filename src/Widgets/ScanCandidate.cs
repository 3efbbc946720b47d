/*
 * Immutable record of one located header: its rectangle, the search scale and the template's Rare
 * flag.
 */
namespace Widgets
{
    using System.Drawing;

    sealed class ScanCandidate
    {
        internal readonly Rectangle Area;
        internal readonly double Scale;
        internal readonly bool Rare;

        internal ScanCandidate(Rectangle area, double scale, bool rare)
        {
            Area = area;
            Scale = scale;
            Rare = rare;
        }
    }
}
