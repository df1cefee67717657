/*
 * Common contract for entries in a favorites tree, folders and favorite items alike. It covers
 * identity, name, parent folder and flags, plus methods that remove an entry or reposition it
 * relative to a folder or a sibling, each reporting success as a bool.
 */
namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    public interface IFavoriteBaseItem
    {
        string Uuid { get; set; }

        string Name { get; set; }

        bool IsFolder { get; }

        bool HasChildren { get; }

        IFolder Parent { get; }

        /// <summary>
        /// Check whether the favorite is a reference item.
        /// </summary>
        bool IsReferenced { get; }

        bool IsWebFavorite { get; set; }
        bool IsSystemFavorite { get; set; }

        bool Remove();
        bool MoveTo(IFolder targetItem);
        bool InsertAfter(IFavoriteBaseItem targetItem);
        bool InsertBefore(IFavoriteBaseItem targetItem);
    }
}
