using System.Linq;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// This class represents a favorite folder in the NWBC favorite tree
    /// </summary>
    public class Folder : IFolder
    {
        /// <summary>
        /// Items is created here so a new folder is never left with a null collection.
        /// </summary>
        public Folder()
        {
            Items = new FavoriteBaseItemCollection();

        }

        /// <summary>
        /// See IFavoriteBaseItem.Uuid
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        /// See IFavoriteBaseItem.Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// See IFolder.Expanded
        /// </summary>
        public bool Expanded { get; set; }

        /// <summary>
        /// See IFolder.Hidden
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// See IFavoriteBaseItem.IsFolder
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// See IFolder.IsRoot
        /// </summary>
        public bool IsRoot { get; set; }

        /// <summary>
        /// See IFolder.HasChildren
        /// </summary>
        public bool HasChildren
        {
            get
            {
                return Items.Count > 0;
            }
        }

        /// <summary>
        /// See IFolder.AddFolder
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public IFolder AddFolder(string name)
        {
            // Returns null and adds nothing when a sibling folder already has the same name.
            using (new Footprint())
            {
                if (!Items.ContainsFolderName(name))
                {                    
                    Log.Verbose("Favorite Folder with name " + name + " added to parent folder " + Name);
                    var newFolder = new Folder() { Name = name, Uuid = Guid.NewGuid().ToString(), InternalParent = this };
                    //Copy the web favorite status from its first child
                    //if it is currently the root folderm then check this folder's webfavorite property
                    if ((this.Items.Count > 0 && this.Items[0].IsWebFavorite) || this.IsWebFavorite)
                    {
                        newFolder.IsWebFavorite = true;
                    }
                    Items.Add(newFolder);

                    return newFolder;
                }
                Log.Verbose("Favorite Folder (" + Name + ") already contains a sub folder with name " + name);
            }
            return null;
        }

        /// <summary>
        /// See IFolder.AddFavorite
        /// </summary>
        /// <param name="favorite"></param>
        /// <returns></returns>
        public IFolderItem AddFavorite(Favorite favorite)
        {
            // Always adds a new item, even if the favorite already is in this folder. Marks the
            // favorite as used so it is persisted.
            using (new Footprint())
            {
                var item = new FolderItem()
                {
                    Uuid = Guid.NewGuid().ToString(),
                    FavoriteId = favorite.Uuid,
                    Favorite = favorite,
                    InternalParent = this,
                    IsSystemFavorite = favorite.IsSystemFavorite
                };                
                Items.Add(item);
                Log.Verbose("Added the favorite (" + favorite.Name + ") as folder Item to the favorite folder " + Name);

                //There is a webfavorite inside this folder. Because webfavorites items can only be placed in a webfavorite\subfolder
                //this folder has to be treated as a webfavorite folder
                favorite.IsUsed = true;
                // Web favorites get their own WebFavorite record bound to this folder and to the
                // new item by its id.
                if (favorite.Type == ConnectionType.WEB)
                {
                    item.IsWebFavorite = true;
                    WebFavorite webItem = new WebFavorite();
                    webItem.Uuid = Guid.NewGuid().ToString();
                    webItem.FavoriteId = favorite.Uuid;
                    webItem.FolderId = this.Uuid;
                    webItem.FolderItemId = item.Uuid;
                    item.WebFavItem = webItem;
                    Log.Verbose("The new folder item is marked as Web URL.");
                }

                return item;
            }
        }

        /// <summary>
        /// See IFolderItem.Remove
        /// </summary>
        /// <returns></returns>
        public bool Remove()
        {
            // Removing a folder drops its whole subtree; a folder without a parent (the root)
            // cannot be removed.
            using (new Footprint())
            {
                if(InternalParent != null)
                {
                    Log.Verbose("Remove the complete folder with name " + Name + " including all sub items ");
                    return InternalParent.Items.Remove(this);
                }
                return false;
            }
        }

        /// <summary>
        /// See IFolderItem.MoveTo
        /// </summary>
        /// <param name="targetFolder"></param>
        /// <returns></returns>
        public bool MoveTo(IFolder targetFolder)
        {
            using (new Footprint())
            {
                if (targetFolder == null)
                {
                    return false;
                }

                // A folder cannot move into itself or into one of its own subfolders.
                for (Folder parent = targetFolder as Folder; parent != null; parent = parent.InternalParent)
                {
                    if (parent == this)
                    {
                        return false;
                    }
                }

                // Fails when the target already has a folder with this name.
                if(targetFolder.Contains(Name))
                {
                    Log.Warn("The target folder already contains a folder with the same name " + Name);
                    return false;
                }

                // The folder is detached before the cast; if the target is not a Folder it ends
                // with no parent and is lost from the tree.
                if (InternalParent != null)
                {
                    InternalParent.Items.Remove(this);
                }

                Folder currenttargetFolder = targetFolder as Folder;
                if (currenttargetFolder != null)
                {
                    InternalParent = currenttargetFolder;
                    currenttargetFolder.Items.Add(this);
                    Log.Verbose("Moved folder " + Name + " to target folder " + targetFolder.Name);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// See IFolderItem.InsertAfter
        /// </summary>
        /// <param name="targetItem"></param>
        /// <returns></returns>
        public bool InsertAfter(IFavoriteBaseItem targetItem)
        {
            // Detaches first, then looks up the target index, so the index is taken after removal;
            // this matters when both share a parent.
            using (new Footprint())
            {
                if(targetItem == null || targetItem.Parent == null)
                {
                    return false;
                }

                if (InternalParent != null)
                {
                    InternalParent.Items.Remove(this);
                }

                Folder targetFolder = targetItem.Parent as Folder;
                if (targetFolder != null)
                {
                    InternalParent = targetFolder;
                    var index = targetFolder.Items.GetIndex(targetItem);
                    // Example: target at index 2 gives insert position 3, directly after it.
                    targetFolder.Items.InsertAt(index + 1, this);
                    Log.Verbose("Insert folder " + Name + " after " + targetItem.Name);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// See IFolderItem.InsertBefore
        /// </summary>
        /// <param name="targetItem"></param>
        /// <returns></returns>
        public bool InsertBefore(IFavoriteBaseItem targetItem)
        {
            using (new Footprint())
            {
                if (targetItem == null || targetItem.Parent == null)
                {
                    return false;
                }

                if (InternalParent != null)
                {
                    InternalParent.Items.Remove(this);
                }

                Folder targetFolder = targetItem.Parent as Folder;
                if (targetFolder != null)
                {
                    InternalParent = targetFolder;
                    var index = targetFolder.Items.GetIndex(targetItem);
                    targetFolder.Items.InsertAt(index, this);
                    Log.Verbose("Insert folder " + Name + " before " + targetItem.Name);
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// See IFolder.RemoveFavorite
        /// </summary>
        /// <param name="favoriteId"></param>
        /// <returns></returns>
        public bool RemoveFavorite(string favoriteId)
        {
            // Removes only the first direct child pointing at the favorite, without searching sub
            // folders, then lets the manager re-check whether the favorite is still used.
            using (new Footprint(null, "FavoriteId=", favoriteId))
            {

                IFolderItem removeItem = null;
                foreach (IFavoriteBaseItem item in Items)
                {
                    if (!item.IsFolder)
                    {
                        var folderItem = item as FolderItem;
                        if (folderItem != null &&
                            folderItem.FavoriteId == favoriteId)
                        {
                            removeItem = folderItem;
                            break;
                        }
                    }
                }

                if (removeItem != null)
                {
                    // The id is taken before removal so CheckFavorite sees the state after the
                    // item is gone.
                    string FavID = removeItem.FavoriteId;
                    var result = Items.Remove(removeItem);
                    FavoritesManager.CheckFavorite(FavID);
                    Log.Verbose("The favorite with name = " + removeItem.Name + " and uuid = " + favoriteId + "was successfully removed from folder " + Name);
                    return result;
                }
                Log.Verbose("The favorite cannot be found in the item collection of the favorite folder with name " + Name);

                return false;
            }
        }

        /// <summary>
        /// See IFolder.Contains
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public bool Contains(string folderName)
        {
            return Items.ContainsFolderName(folderName);
        }

        /// <summary>
        /// See IFolder.HasFolders
        /// </summary>
        public bool HasFolders
        {
            get
            {
               return (Items.FolderCount > 0);
            }
        }

        /// <summary>
        /// See IFolder.HasFolderItems
        /// </summary>
        public bool HasFolderItems
        {
            get
            {
                return Items.FolderItemCount > 0;
            }
        }

        /// <summary>
        /// See IFolder.GetFolderByName
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public IFolder GetFolderByName(string name)
        {
            return Items.GetFolderByName(name);
        }

        /// <summary>
        /// See IFolder.GetFolderById
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public IFolder GetFolderById(string folderId)
        {
            return Items.GetFolder(folderId);
        }

        /// <summary>
        /// List of sub items in this folder
        /// </summary>
        public FavoriteBaseItemCollection Items { get; internal set; }

        /// <summary>
        /// Boolean value if this item is referenced item
        /// </summary> 
        public bool IsReferenced { get; internal set; }

        /// <summary>
        /// Boolean value if this item is a webfavorite item
        /// </summary>
        public bool IsWebFavorite { get; set; }

        /// <summary>
        /// Boolean value if this item is a system favorite item
        /// </summary>
        public bool IsSystemFavorite { get; set; }
        
        public IFolder Parent
        {
            get
            {
                return InternalParent;            
            }
        }
        
        /// <summary>
        /// Shallow copy: the clone shares Items and the parent with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Internal link to the parent folder (only used internally)
        /// </summary>
        public Folder InternalParent { get; set; }

        internal Folder GetFolder(string uuid)
        {
            if(string.IsNullOrEmpty(uuid))
            {
                return null;
            }
            return InternalGetFolder(this, uuid);
        }

        /// <summary>
        /// Searches depth first; sub folders without folders are not searched, so only folder uuids
        /// are found below the first level.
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

        /// <summary>
        /// True when the item is a direct child or lies anywhere below; direct children are checked
        /// before descending.
        /// </summary>
        internal bool ContainsFolderItem(string folderItemId)
        {
            // Check the sub items recursivly if it contains a folder item with the reference uuid
            foreach (IFavoriteBaseItem item in Items)
            {
                if (item.Uuid == folderItemId)
                {
                    return true;
                }
            }

            if (HasFolders)
            {
                foreach (IFavoriteBaseItem item in Items)
                {
                    if (item.IsFolder)
                    {
                        Folder folderItem = item as Folder;
                        if (folderItem != null)
                        {
                            var retVal = folderItem.ContainsFolderItem(folderItemId);
                            if (retVal)
                            {
                                return retVal;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Copies only identity and view state; the copy has no items, no parent and no flags.
        /// </summary>
        internal Folder Copy()
        {
            var copy = new Folder
            {
                Uuid = Uuid,
                Name = Name,
                Expanded = Expanded,
                Hidden = Hidden
            };
            return copy;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
