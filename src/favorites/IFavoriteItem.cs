using com.sap.nw.nwbc.model.node;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// Base type for favorite folders and favorites acting as a composite for both item types.
    /// This base should only be used if operations are permissible for both types because all previos
    /// operations on the node level were done without the differentiation.
    /// </summary>
    public interface IFavoriteItem : IFavorite
    {
        /// <summary>
        /// Use this to tell a folder from a favorite before casting to IFavoriteFolder.
        /// </summary>
        bool IsFolder { get; }

        bool HasChildren { get; }
        /// <summary>
        /// For the top folder the parent may be absent; IFavoriteFolder.IsRoot marks that folder.
        /// </summary>
        IFavoriteFolder Parent { get; }

        bool Remove();

        bool MoveTo(IFavoriteFolder targetFolder);

        bool InsertAfter(IFavoriteItem targetItem);
        bool InsertBefore(IFavoriteItem targetItem);

        /// <summary>
        /// Set by edits so that changed items can be found and saved later.
        /// </summary>
        bool IsChanged { get; set; }
    }
}
