/*
 * Two actions, with implicit values FindStash 0 and TrackTab 1.
 */
namespace Widgets;
internal enum StashAction {
    FindStash,
    TrackTab
}
