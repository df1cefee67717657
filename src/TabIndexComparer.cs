using System.Collections.Generic;

namespace com.sap.nw.nwbc.runtime.implementation
{
    /// <summary>
    /// Compare by Sort-Index
    /// </summary>
    public class TabIndexComparer : IComparer<ITab>
    {
        /// <summary>
        /// Compare sort indices of tabs
        /// </summary>
        /// <param name="tabA">first tab</param>
        /// <param name="tabB">second tab</param>
        /// <returns>the index difference between both tabs</returns>
        public int Compare(ITab tabA, ITab tabB)
        {
            // Returns a negative, zero or positive value following the order of SortIndex, for
            // example 2 - 5 = -3 puts tabA first. Both tabs must be non-null.
            return tabA.SortIndex - tabB.SortIndex;
        }
    }
}
