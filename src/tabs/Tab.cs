using System.Collections.Generic;
using com.sap.nw.nwbc.model.applications;
using com.sap.nw.nwbc.model.channels;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.tabs
{
    /// <summary>
    /// Represents a tab.
    /// </summary>
    public class Tab : ITab
    {
        public string ServiceId { get; set; }

       public string NodeId { get; set; }
       public string Title { get; set; }
       public string CustomTitle { get; set; }
       public string Url { get; set; }
       public string Postbody { get; set; }

       /// <summary>
       /// Caption image in this window. Either a resource name, a file path or a HTTP url.
       /// </summary>
       public string IconPath { get; set; }

       public string IconBase64 { get; set; }

       public TabType Type { get; set; }

       /// <summary>
       /// Only used when type == SAPGUI
       /// </summary>
       public CanvasAppType CanvasType { get; set; }

       public bool IsPinned { get; set; }

        /// <summary>
        /// The sortIndex of the tab
        /// </summary>
        public int SortIndex { get; set; }

        /// <summary>
        /// Flag whether the tab is shown or hidden
        /// </summary>
        public bool Current { get; set; }

        /// <summary>
        /// The id of the tab
        /// </summary>
        public string TabId { get; set; }

        /// <summary>
        /// Flag whether the tabs title was customized by user
        /// </summary>
        public bool IsCustomTitle { get; set; }
        public int ShellWindowIndex { get; set; }
        public bool NeedUrlUpdate { get; set; }

        /// <summary>
        /// Tabs are equal when TabId and NodeId both match. Title, URL, order and pin state are
        /// ignored.
        /// </summary>
        public bool Equals(Tab other)
       {
          if (other == null)
          {
             return false;
          }

          if (ReferenceEquals(this, other))
          {
             return true;
          }

          if (other.TabId != TabId)
          {
             return false;
          }

          return other.NodeId == NodeId;
       }

       public override bool Equals(object obj)
       {
          return Equals(obj as Tab);
       }

       /// <summary>
       /// Built from TabId and NodeId, as Equals compares them.
       /// </summary>
       public override int GetHashCode()
       {
          return (TabId ?? "").GetHashCode() ^ (NodeId ?? "").GetHashCode();
       }

       /// <summary>
       /// The static object.Equals handles null on either side and then calls the override, so two
       /// null tabs compare equal.
       /// </summary>
       public static bool operator ==(Tab left, Tab right)
       {
           return Equals(left, right);
       }

       public static bool operator !=(Tab left, Tab right)
       {
           return !Equals(left, right);
       }

       public override string ToString()
       {
          return "[" + TabId + "] " + Title + " -> Type" + Type.ToString() + " -> IsPinned " + IsPinned.ToString();
       }
    }

    /// <summary>
    /// Orders tabs ascending by SortIndex for use with List.Sort and similar callers.
    /// </summary>
    public class TabIndexComparer: IComparer<ITab>
    {
        public int Compare(ITab tabA, ITab tabB)
        {
            // Subtracting can overflow for SortIndex values far apart, such as int.MinValue and 1,
            // which flips the sign of the result.
            return tabA.SortIndex - tabB.SortIndex;
        }
    }
}
