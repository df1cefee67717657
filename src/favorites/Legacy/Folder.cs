using com.sap.nw.nwbc.factory;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    /// <summary>
    /// This class implements BC favorite folder.
    /// </summary>
    public class Folder : IFolder, ICloneable
    {
        #region Constructors

        /// <summary>
        /// The constructor.
        /// </summary>
        public Folder()
        {
            // Items is never null on a fresh folder, so HasChildren and the lookups below can use
            // it directly.
            Items = new FavoriteBaseItemCollection();
        }

        #endregion

        #region Properties

        /// <summary>
        /// ID of the favorite folder.
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        /// Name of the favorite folder.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Expanded flag of the favorite folder.
        /// </summary>
        public bool Expanded { get; set; }

        /// <summary>
        /// Hidden flag of the favorite folder.
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Is the current favorite item a <see cref="Folder"/>
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Is the current favorite folder a root folder?
        /// </summary>
        public bool IsRoot { get; set; }

        /// <summary>
        /// Checks if the current favorite item has children.
        /// </summary>
        public bool HasChildren
        {
            get
            {
                return (Items.Count > 0);
            }
        }

        /// <summary>
        /// This method adds a new folder with the name <code>name</code>.
        /// </summary>
        /// <param name="name">Name of the new folder.</param>
        /// <returns>Added folder.</returns>
        public IFolder AddFolder(string name)
        {
            using (new Footprint())
            {
                // Just add the folder when it does not exist in the root.
                if (! this.Items.ContainsFolderName(name))
                {
                    Log.Verbose("Favorite Folder with name " + name + " added to parent folder " + this.Name);
                    // New folders are flagged as changed so they are picked up when saving.
                    Folder tmpFolder = new Folder
                    {
                        Name = name,
                        Uuid = Guid.NewGuid().ToString(),
                        InternalParent = this,
                        IsChanged = true
                    };

                    // When the parent folder contains already WebURL entries or it is the web favorites root also this
                    // new folder will be added as WebURL folder.
                    if (((this.Items.Count > 0) && (this.Items[0].RootType == FavoritesRootType.WebFavorites)) ||
                         (this.RootType == FavoritesRootType.WebFavorites))
                    {
                        tmpFolder.RootType = FavoritesRootType.WebFavorites;
                    }

                    this.Items.Add(tmpFolder);

                    return tmpFolder;
                }

                Log.Verbose("Favorite Folder (" + this.Name + ") already contains a sub folder with name " + name);

                return null;
            }
        }

        /// <summary>
        /// This method adds the <code>favorite</code> to this folder.
        /// </summary>
        /// <param name="favorite">Favorite to be added.</param>
        /// <returns>Added <see cref="FolderItem"/>.</returns>
        public IFolderItem AddFavorite(Favorite favorite)
        {
            using (new Footprint())
            {
                // RootType is first copied from the favorite; URL favorites are switched to
                // WebFavorites below.
                FolderItem folderItem = new FolderItem
                {
                    Uuid = Guid.NewGuid().ToString(),
                    FavoriteId = favorite.Id,
                    Favorite = favorite,
                    InternalParent = this,
                    RootType = favorite.RootType,
                    IsChanged = true
                };

                this.Items.Add(folderItem);
                Log.Verbose("Added the favorite (" + favorite.Name + ") as folder Item to the favorite folder " + this.Name);

                favorite.IsUsed = true;

                /*
                 * Mark the current folder item as WebUrl folder item
                 */
                if (favorite.Type == ConnectionType.URL)
                {
                    folderItem.RootType = FavoritesRootType.WebFavorites;
                    folderItem.WebFavItem = new WebFavorite();
                    folderItem.WebFavItem.Uuid = Guid.NewGuid().ToString();
                    folderItem.WebFavItem.FavoriteId = favorite.Id;
                    folderItem.WebFavItem.FolderId = this.Uuid;
                    // FolderId links back to this folder's uuid, while FolderItemId is a new uuid
                    // of its own and is not this item's Uuid.
                    folderItem.WebFavItem.FolderItemId = Guid.NewGuid().ToString();
                    Log.Verbose("The new folder item is marked as Web URL.");
                }

                return folderItem;
            }
        }

        /// <summary>
        /// This method removes the current favorite folder completely including all sub items from the parent folder.
        /// </summary>
        /// <returns><code>True</code> if successful else <code>false</code>.</returns>
        public bool Remove()
        {
            using (new Footprint())
            {
                if (this.InternalParent != null)
                {
                    Log.Verbose("Remove the complete folder with name " + this.Name + " including all sub items ");
                    // Only this folder is unlinked from its parent; its subtree stays attached to
                    // it.
                    return this.InternalParent.Items.Remove(this);
                }

                return false;
            }
        }

        /// <summary>
        /// This method moves the current favorite folder completely including all sub items to the new target folder.
        /// </summary>
        /// <param name="targetFolder">Target <see cref="Folder"/>.</param>
        /// <returns><code>True</code> if successful else <code>false</code>.</returns>
        public bool MoveTo(IFolder targetFolder)
        {
            using (new Footprint())
            {
                if (!(targetFolder is Folder))
                {
                    return false;
                }

                // A folder cannot move into itself or into one of its own subfolders.
                for (Folder parent = (Folder)targetFolder; parent != null; parent = parent.InternalParent)
                {
                    if (parent == this)
                    {
                        return false;
                    }
                }

                // Only folders directly in the target are checked, not deeper ones.
                if (targetFolder.Contains(this.Name))
                {
                    Log.Warn("The target folder already contains a folder with the same name " + this.Name);
                    return false;
                }

                if (this.InternalParent != null)
                {
                    this.InternalParent.Items.Remove(this);
                }

                if (targetFolder as Folder is Folder folder)
                {
                    this.InternalParent = folder;
                    folder.Items.Add(this);
                    this.IsChanged = true;
                    Log.Verbose("Moved folder " + this.Name + " to target folder " + targetFolder.Name);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// This method inserts the folder after the specified target item.
        /// </summary>
        /// <param name="targetItem">Target item.</param>
        /// <returns><code>True</code> if successful else <code>false</code>.</returns>
        public bool InsertAfter(IFavoriteBaseItem targetItem)
        {
            using (new Footprint())
            {
                if (targetItem == null || targetItem.Parent == null)
                {
                    return false;
                }

                if (this.InternalParent != null)
                {
                    this.InternalParent.Items.Remove(this);
                }

                if (targetItem.Parent as Folder is Folder parent)
                {
                    this.InternalParent = parent;
                    // The index is read after this folder was removed, so moving within the same
                    // parent still lands next to the target. For example, in [A, this, B, T]
                    // removal gives [A, B, T], T is at 2, and insertion at 3 puts this after T.
                    int tmpTargetIndex = parent.Items.GetIndex(targetItem);
                    parent.Items.InsertAt(tmpTargetIndex + 1, this);
                    this.IsChanged = true;
                    Log.Verbose("Insert folder " + this.Name + " after " + targetItem.Name);
                    return true;
                }

                return false;
            }
        }
        
        /// <summary>
        /// This method inserts the folder before the specified target item.
        /// </summary>
        /// <param name="targetItem">Target item.</param>
        /// <returns><code>True</code> if successful else <code>false</code>.</returns>
        public bool InsertBefore(IFavoriteBaseItem targetItem)
        {
            using (new Footprint())
            {
                if (targetItem == null || targetItem.Parent == null)
                {
                    return false;
                }

                if (this.InternalParent != null)
                {
                    this.InternalParent.Items.Remove(this);
                }

                if (targetItem.Parent as Folder is Folder parent)
                {
                    this.InternalParent = parent;
                    // As in InsertAfter, the index is read after removal. If targetItem is not in
                    // the collection, the result depends on GetIndex.
                    int tmpTargetIndex = parent.Items.GetIndex(targetItem);
                    parent.Items.InsertAt(tmpTargetIndex, this);
                    this.IsChanged = true;
                    Log.Verbose("Insert folder " + this.Name + " before " + targetItem.Name);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// This method removes a favorite from this folder item collection identified by the favorite id.
        /// </summary>
        /// <param name="favoriteId">Favorite id.</param>
        /// <returns><code>True</code> if successful else <code>false</code>.</returns>
        public bool RemoveFavorite(string favoriteId)
        {
            using (new Footprint(null, "FavoriteId=", favoriteId))
            {
                IFolderItem tmpFolderItem = null;

                foreach (IFavoriteBaseItem tmpItem in Items)
                {
                    if (! tmpItem.IsFolder)
                    {
                        // Only the first item with this favorite id is removed, even when the same
                        // favorite appears more than once.
                        if (tmpItem as FolderItem is FolderItem tmpFavItem &&
                            tmpFavItem.FavoriteId == favoriteId)
                        {
                            tmpFolderItem = tmpFavItem;
                            break;
                        }
                    }
                }

                if (tmpFolderItem != null)
                {
                    bool result = Items.Remove(tmpFolderItem);
                    Log.Verbose("The favorite with name = " + tmpFolderItem.Name + " and uuid = " + favoriteId + "was successfully removed from folder " + this.Name);
                    return result;
                }

                Log.Verbose("The favorite cannot be found in the item collection of the favorite folder with name " + this.Name);
                return false;
            }
        }
        
        /// <summary>
        /// Checks if the curren folder contains <code>folderName</code>. 
        /// </summary>
        /// <param name="folderName">Name of the favorite folder.</param>
        /// <returns><code>True</code> if successful else <code>false</code>.</returns>
        public bool Contains(string folderName)
        {
            return Items.ContainsFolderName(folderName);
        }
        
        /// <summary>
        /// Checks of the current favorite folder contains other folders.
        /// </summary>
        public bool HasFolders => Items.FolderCount > 0;
        
        /// <summary>
        /// Checks if the current favorite folder contains favorites.
        /// </summary>
        public bool HasFolderItems => Items.FolderItemCount > 0;

        /// <summary>
        /// This method gets the folder specified by name recursively, if it exists.
        /// </summary>
        /// <param name="name">Name to be found.</param>
        /// <returns>Folder or <code>Null</code>.</returns>
        public IFolder GetFolderByName(string name)
        {
            return Items.GetFolderByName(name);
        }

        /// <summary>
        /// This method gets the <code>Folder</code> specified by the folder id.
        /// </summary>
        /// <param name="folderId">Folder Id of the <code>Folder</code>.</param>
        /// <returns><code>Folder</code> or <code>null</code></returns>
        public IFolder GetFolderById(string folderId)
        {
            return Items.GetFolder(folderId);    
        }
        #endregion

        #region Additional members
        
        /// <summary>
        /// Collection of favorite items.
        /// </summary>
        public FavoriteBaseItemCollection Items { get; internal set; }

        /// <summary>
        /// This flag indicates that the folder is part of any references.
        /// </summary>
        public bool IsReferenced { get; internal set; }

        /// <summary>
        /// This method gets the <see cref="Folder"/> specified by the uuid.
        /// </summary>
        /// <param name="uuid">UUId.</param>
        /// <returns>
        /// A <see cref="Folder"/> or null.
        /// </returns>
        internal Folder GetFolder(string uuid)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                return null;
            }

            return InternalGetFolder(this, uuid);
        }

        /// <summary>
        /// This method gets the folder specified by the uuid recursively from the 
        /// specified root.
        /// </summary>
        /// <param name="root">Root folder.</param>
        /// <param name="uuid">UUId of the folder that needs to be searched.</param>
        /// <returns><see cref="Folder"/> or <code>Null</code>.</returns>
        private Folder InternalGetFolder(IFolder root, string uuid)
        {
            foreach (IFavoriteBaseItem baseItem in root.Items)
            {
                if (baseItem.Uuid == uuid)
                {
                    // When the match is not a folder, the collection lookup decides the result,
                    // which may be null.
                    Folder tmpFolder = root.Items.InternalGetFolder(baseItem.Uuid);
                    return tmpFolder;
                }

                if (baseItem.IsFolder)
                {
                    // Folders without subfolders are skipped, since only folder uuids are
                    // searched.
                    if (baseItem as IFolder is IFolder tmpFolder && tmpFolder.HasFolders)
                    {
                        Folder retVal = InternalGetFolder(tmpFolder, uuid);

                        if (retVal != null)
                        {
                            return retVal;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Checks if the folder or sub folders contains a favorite item with the Uuid folderItemId.
        /// </summary>
        /// <param name="folderItemId">Folder item Uuid to be searched for.</param>
        /// <returns>True if it could be found else false.</returns>
        internal bool ContainsFolderItem(string folderItemId)
        {
            foreach (IFavoriteBaseItem item in this.Items)
            {
                if (item.Uuid == folderItemId)
                {
                    return true;
                }
            }

            if (this.HasFolders)
            {
                foreach (IFavoriteBaseItem item in this.Items)
                {
                    if (item.IsFolder)
                    {
                        if (item as Folder is Folder subFolder)
                        {
                            bool retVal = subFolder.ContainsFolderItem(folderItemId);

                            if (retVal)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// This method copies the current folder.
        /// </summary>
        /// <returns>Copied folder</returns>
        internal Folder Copy()
        {
            // This copies only the folder's own fields; items, parent, root type and flags are
            // left at their defaults.
            Folder tmpFolder = new Folder()
            {
                Uuid = this.Uuid,
                Name = this.Name,
                Expanded = this.Expanded,
                Hidden = this.Hidden
            };

            return tmpFolder;
        }

        /// <summary>
        /// Create a copy (clone) of this instance.
        /// </summary>
        /// <returns>The cloned object</returns>
        public object Clone()
        {
            // MemberwiseClone is shallow: the clone shares the same Items collection and parent.
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Checks if the current favorite folder is a root folder. 
        /// There are multiple root folders e.g.:
        /// <code>Favorites</code>, <code>WebFavorites</code> or <code>OtherFavorites</code>.
        /// </summary>
        public FavoritesRootType RootType { get; set; }

        public bool CanBeRemoved { get; set; }

        public bool IsChanged { get; set; }

        /// <summary>
        /// This method gets the internal tree parent.
        /// </summary>
        public IFolder Parent
        {
            get
            {
                return this.InternalParent;
            }
        }

        /// <summary>
        /// Internal parent of the current object.
        /// </summary>
        public Folder InternalParent { get; set; }

        /// <summary>
        /// This method returns a string representation of this object.
        /// </summary>
        /// <returns>String representation of the object.</returns>
        public override string ToString()
        {
            return this.Name;
        }
        #endregion
    }
}
