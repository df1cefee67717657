/*
 * Declares the members that legacy folders and legacy entries share: an id and name, a parent
 * folder, reference and removal flags, and a root type. It also declares operations that remove an
 * item, move it into a folder, or place it before or after another item.
 */
using System;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    public interface IFavoriteBaseItem
    {
        String Uuid { get; set; }
        String Name { get; set; }

        Boolean IsFolder { get; }
        Boolean HasChildren { get; }
        IFolder Parent { get; }

        Boolean IsReferenced { get; }
        FavoritesRootType RootType { get; set; }

        Boolean CanBeRemoved { get; set; }

        bool Remove();
        bool MoveTo(IFolder targetItem);
        bool InsertAfter(IFavoriteBaseItem targetItem);
        bool InsertBefore(IFavoriteBaseItem targetItem);

        bool IsChanged { get; set; }
    }
}
