/*
 * Orders recent systems newest first by negating the DateTime comparison of their last access
 * times; a null on either side counts as equal.
 */
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.runtime.implementation.history
{
    public class RecentSystemDateComparer : IComparer<IRecentSystem>
    {
        public int Compare(IRecentSystem recentA, IRecentSystem recentB)
        {
            if (recentA != null && recentB != null)
            {
                var reverse = -1;

                return reverse * DateTime.Compare(recentA.LastAccessed, recentB.LastAccessed);
            }

            return 0; // should not happen, but does not harm either
        }
    }
}
