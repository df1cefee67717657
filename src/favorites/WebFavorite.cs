namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// Links a web favorite to the web favorite folder and folder item it belongs to.
    /// </summary>
    public class WebFavorite : IReferenceItem
    {
        public WebFavorite()
        {
            Folders = new FavoriteBaseItemCollection();
        }

        /// <summary>
        /// Uuid of the webfavorite item.
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        /// Uuid of the favorite which is placed in the webfavorite folder
        /// </summary>
        public string FavoriteId { get; set; }

        /// <summary>
        /// The id of the webfavorite folder in which this webfavorite item is located
        /// </summary>
        public string FolderId { get; set; }

        /// <summary>
        /// Uuid of the webfavorite folder item under the webfavorite folder
        /// </summary>
        public string FolderItemId { get; set; }

        /// <summary>
        /// The webfavorite folders to there this webfavorite item should be added
        /// </summary>
        public FavoriteBaseItemCollection Folders { get; set; }
    }
}
