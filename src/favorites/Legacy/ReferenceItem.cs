/*
 * Plain data holder that links a favorite to a folder and a folder item by string ids; the
 * constructor supplies an empty Folders collection, which callers can fill but never replace.
 */
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.runtime.implementation.favorites.Legacy.Includes;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    public class ReferenceItem : IReferenceItem
    {
        #region IReferenceItem Implementation

        public ReferenceItem()
        {
            Folders = new FavoriteBaseItemCollection();
        }

        public string Uuid { get; set; }

        public string FavoriteId { get; set; }

        public string FolderId { get; set; }

        public string FolderItemId { get; set; }

        public FavoriteBaseItemCollection Folders { get; private set; }

        #endregion
    }
}
