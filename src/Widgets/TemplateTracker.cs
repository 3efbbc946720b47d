/*
 * Tracks the scan phase and the current layout template across successive matches; Generation
 * grows on each reset, each entry into tracking and each template change.
 */
namespace Widgets
{
    using App.Vision;

    sealed class TemplateTracker
    {
        public StashAction Phase;
        public string Template;
        public int Generation;
        string pending;
        int hits;

        public bool CountsEnabled
        {
            get { return Phase == StashAction.TrackTab && Template != null; }
        }

        public void EnterTrackPhase()
        {
            if (Phase != StashAction.TrackTab)
            {
                Phase = StashAction.TrackTab;
                Generation++;
            }
        }

        public void Reset()
        {
            Phase = StashAction.FindStash;
            Template = null;
            pending = null;
            hits = 0;
            Generation++;
        }

        public bool Apply(LayoutMatch match)
        {
            // Any rejected match drops back to the FindStash phase with no template.
            if (!match.Accepted)
            {
                Reset();
                return false;
            }
            // A low-scoring match that would change the template needs two consecutive reports of
            // the same name. A first 0.6 for X clears Template and returns false; a second 0.6 for
            // X sets X and returns true. A different name in between restarts the count.
            if (match.Score < 0.74 && Template != match.Name)
            {
                if (pending == match.Name)
                {
                    hits++;
                }
                else
                {
                    pending = match.Name;
                    hits = 1;
                }
                if (hits < 2)
                {
                    Template = null;
                    Generation++;
                    return false;
                }
            }
            pending = null;
            hits = 0;
            if (Template != match.Name)
            {
                Template = match.Name;
                Generation++;
            }
            return true;
        }
    }
}
