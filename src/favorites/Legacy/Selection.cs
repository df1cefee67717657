/*
 * Holds one favorites selection as a tree of folders under a single hidden root folder, which gets
 * a fresh GUID at construction. Favorites and folder items are added directly to that root.
 * Folders are looked up by uuid with a depth-first walk that starts from the root's items. The
 * identity properties can only be set from inside the assembly.
 */
using System;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.runtime.implementation.namensliste;
using com.sap.nw.nwbc.util.trace.ambit.Ambits;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.util.trace.trail;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    public class Selection : ISelection
    {
        /// <summary>
        /// Created inline and never replaced, so Root returns the same folder object for the whole
        /// lifetime of the selection.
        /// </summary>
        private readonly Folder _rootFolder = new Folder();

        public Selection()
        {
            _rootFolder.Uuid = Guid.NewGuid().ToString();
        }

        #region ISelection Implementation

        public string Uuid { get; internal set; }

        public string ServiceId { get; internal set; }

        public string ServiceName { get; internal set; }

        public string Client { get; internal set; }

        public string User { get; internal set; }

        public string UserId { get; internal set; }

        public string Url { get; internal set; }

        /// <summary>
        /// Each call wraps the favorite in a new FolderItem with its own GUID, so adding the same
        /// favorite twice yields two root entries.
        /// </summary>
        public IFolderItem AddFavorite(com.sap.nw.nwbc.model.node.IFavorite newFavorite)
        {
            var item = new FolderItem()
            {
                Uuid = Guid.NewGuid().ToString(),
                FavoriteId = newFavorite.Id
            };

            _rootFolder.Items.Add(item);

            return item;
        }

        #endregion

        #region Selction

        internal void AddFolderItem(FolderItem item)
        {
            // An item the root already contains is skipped, so repeated calls with it are
            // harmless.
            if (!_rootFolder.Items.Contains(item))
            {
                _rootFolder.Items.Add(item);
            }
        }

        internal Folder Root
        {
            get { return _rootFolder; }
        }

        internal bool ActiveSelection { get; set; }

        internal Folder GetFolder(String uuid)
        {
            // A null or empty uuid returns null without walking the tree.
            if (string.IsNullOrEmpty(uuid))
            {
                return null;
            }

            return InternalGetFolder(_rootFolder, uuid);
        }

        /// <summary>
        /// Returns the first match in depth-first order. A child folder is searched only when it
        /// reports HasFolders, and a miss in one branch moves on to the remaining siblings.
        /// </summary>
        private Folder InternalGetFolder(IFolder root, string uuid)
        {
            foreach (IFavoriteBaseItem item in root.Items)
            {
                if (item.Uuid == uuid)
                {
                    Folder folder = root.Items.InternalGetFolder(item.Uuid);
                    // Found what we were searching for, return now
                    return folder;
                }
                else if (item.IsFolder)
                {
                    var fld = item as IFolder;
                    
                    // if child has folders continue looking in hierarchy
                    if (fld != null && fld.HasFolders)
                    {
                        // Continue to look for the folder
                        var folder1 = InternalGetFolder(fld, uuid);

                        // Only pass on found folder item otherwise keep looking in other folders
                        if (folder1 != null)
                        {
                            return folder1;
                        }
                    }
                }
            }

            return null;
        }

        #endregion
    }

}
