namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// Links a favorite to the folder and folder item it sits in; written under References.
    /// </summary>
    public class ReferenceItem : IReferenceItem
    {
        public ReferenceItem()
        {
            Folders = new FavoriteBaseItemCollection();
        }

        /// <summary>
        /// Uuid of the reference item
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        /// Uuid of the favorite which is placed in the favorite folder
        /// </summary>
        public string FavoriteId { get; set; }

        /// <summary>
        /// Id of the folder in which this reference is located
        /// </summary>
        public string FolderId { get; set; }

        /// <summary>
        /// Uuid of the sub folder or folder item under the folder
        /// </summary>
        public string FolderItemId { get; set; }

        /// <summary>
        /// Folders to there the favorite should be added
        /// </summary>
        public FavoriteBaseItemCollection Folders { get; private set; }
    }
}
