/*
 * Links a favorite to a folder and a folder item by their ids, alongside a collection of folders.
 */
namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    internal interface IReferenceItem
    {
        string Uuid { get; set; }
        string FavoriteId { get; set; }
        string FolderId { get; set; }
        string FolderItemId { get; set; }
        FavoriteBaseItemCollection Folders { get; }
    }
}
