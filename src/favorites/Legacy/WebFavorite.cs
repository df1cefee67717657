/*
 * Same shape as ReferenceItem, except that Folders has a public setter, so callers may replace the
 * empty collection the constructor creates.
 */
namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    public class WebFavorite : IReferenceItem
    {
        public WebFavorite()
        {
            Folders = new FavoriteBaseItemCollection();
        }

        public string Uuid { get; set; }

        public string FavoriteId { get; set; }

        public string FolderId { get; set; }

        public string FolderItemId { get; set; }

        public FavoriteBaseItemCollection Folders { get; set; }
    }
}
