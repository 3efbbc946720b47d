/*
 * Three sides, with implicit values by declaration order: Right 0, Left 1, Top 2.
 */
namespace App.Vision;
internal enum DockSide {
    Right,
    Left,
    Top
}
