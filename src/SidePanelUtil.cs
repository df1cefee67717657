using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation
{
    /// <summary>
    /// Helper functions for operations on sidepanels
    /// </summary>
    public class SidePanelUtil
    {
        /// <summary>
        /// checks given sidepanels for equality.
        /// More than object reference check is done.
        /// </summary>
        /// <param name="firstSidepanel">object reference 1</param>
        /// <param name="secondSidepanel">object reference to compare to first</param>
        /// <returns>true if both sidepanels have the same URL and display name</returns>
        public static bool IsSameSidepanel(Node firstSidepanel, Node secondSidepanel)
        {
            // Covers both arguments being null, and the same instance, before any member is read.
            if (firstSidepanel == secondSidepanel) return true;
            if (firstSidepanel == null)
            {
                return false;
            }
            if (secondSidepanel == null)
            {
                return false;
            }
            // Two distinct nodes count as equal only when both Url and DisplayName match, compared
            // as ordinal strings.
            return (firstSidepanel.Url == secondSidepanel.Url) && (firstSidepanel.DisplayName == secondSidepanel.DisplayName);
        }


    }
}
