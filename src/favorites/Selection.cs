using com.sap.nw.nwbc.model.api.runtime;
using System;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// Represents a sysetem selection in the system selector which contains local favorites
    /// </summary>
    public class Selection : ISelection
    {
        /// <summary>
        /// The root folder gets its own uuid so folders in the selection can be looked up and
        /// referenced.
        /// </summary>
        public Selection()
        {
            _rootFolder.Uuid = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Uuid, used to idenfiy the system selection in the favorite.xml file
        /// </summary>
        public string Uuid { get; internal set; }

        /// <summary>
        /// The NWDesktop service class id of the service
        /// </summary>
        public string ServiceId { get; internal set; }

        /// <summary>
        /// The name of the service configuration 
        /// </summary>
        public string ServiceName { get; internal set; }

        /// <summary>
        /// The client of the sytem selection
        /// </summary>
        public string Client { get; internal set; }

        /// <summary>
        /// The user of the sytem selection
        /// </summary>
        public string User { get; internal set; }

        /// <summary>
        /// The anonymised userId of the system selection
        /// </summary>
        public string UserId { get; internal set; }

        /// <summary>
        /// Adds a new favorite in the root folder of the system selection
        /// </summary>
        /// <param name="newFavorite"></param>
        /// <returns></returns>
        public IFolderItem AddFavorite(IFavorite newFavorite)
        {
            // Unlike Folder.AddFavorite, the item gets no favorite object or parent, so its name
            // is empty and the favorite is not marked used.
            var item = new FolderItem() { Uuid = Guid.NewGuid().ToString(), FavoriteId = newFavorite.Uuid };
            _rootFolder.Items.Add(item);
            return item;
        }

        internal void AddFolderItem(FolderItem item)
        {
            _rootFolder.Items.Add(item);
        }

        internal Folder Root
        {
            get
            {
                return _rootFolder;
            }
        }

        internal bool ActiveSelection { get; set; }

        internal Folder GetFolder(string uuid)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                return null;
            }
            return InternalGetFolder(_rootFolder, uuid);
        }

        /// <summary>
        /// Same depth-first lookup as in Folder: sub folders without folders are not searched.
        /// </summary>
        private Folder InternalGetFolder(IFolder root, string uuid)
        {
            foreach (IFavoriteBaseItem item in root.Items)
            {
                if (item.Uuid == uuid)
                {
                    Folder folder = root.Items.InternalGetFolder(item.Uuid);
                    return folder;
                }
                else if (item.IsFolder)
                {
                    var folder = item as IFolder;
                    if (folder != null && folder.HasFolders)
                    {
                        var result = InternalGetFolder(folder, uuid);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
            }
            return null;
        }

        private readonly Folder _rootFolder = new Folder();
    }
}
