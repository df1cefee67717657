/*
 * Leaf entry of the favorites tree that exposes its favorite and that favorite's id.
 */
namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    public interface IFolderItem : IFavoriteBaseItem
    {
        string FavoriteId { get; }
        Favorite Favorite { get; }
    }
}
