/*
 * Models a favorites tree in memory, in which folders hold subfolders and favorite entries in an
 * ordered collection and each child points back to its owning folder through InternalParent.
 * Structural operations such as adding, removing, moving and inserting before or after a sibling
 * first detach the node from its current parent, then attach it to the target folder's collection,
 * and set IsChanged on the node they moved. Folders below the root pass their RootType to the
 * children added to them. The collection refuses a second item with an Id it already holds when
 * adding or inserting, and lookups are linear scans that return the first match.
 */
using System;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    using System.Collections.Generic;

    using com.sap.nw.nwbc.model.node;
    using com.sap.nw.nwbc.model.runtime;
    using com.sap.nw.nwbc.model.typeslibrary;
    using com.sap.nw.nwbc.util.trace;

    /// <summary>
    /// A folder node in the tree. Its children live in Items, and InternalParent links it to its
    /// owner, so both sides must be kept in step whenever it moves.
    /// </summary>
    public class FavoriteFolder : IFavoriteFolder
    {
        public FavoriteFolder()
        {
            // Every folder starts with an empty collection, so Items is never null for folders
            // built through this constructor.
            Items = new FavoriteItemCollection();
        }

        #region IFavorite

        public string Id { get; set; }

        public string NodeId { get; set; }

        public CanvasAppType CanvasAppType { get; set; }

        public string Url { get; set; }

        public ConnectionType Type { get; set; }

        public bool IsUsed { get; set; }

        public string FavIconBase64 { get; set; }

        public string FavIconPath { get; set; }
        public bool FavIconIsResourceKey { get; set; }
        #endregion

        public string Name { get; set; }

        public bool Expanded { get; set; }

        public bool Hidden { get; set; }

        /// <summary>
        /// Fixed to true, so callers and the collection tell folders apart from entries by this
        /// flag rather than by type checks.
        /// </summary>
        public bool IsFolder => true;

        public bool IsRoot { get; set; }

        /// <summary>
        /// Counts both subfolders and favorite entries.
        /// </summary>
        public bool HasChildren => Items.Count > 0;

        /// <summary>
        /// Returns the new folder, or null when a subfolder with the same name already exists here.
        /// Only folder names are compared, so a favorite entry with that name does not block it.
        /// </summary>
        public IFavoriteFolder AddFolder(string name)
        {
            using (new Footprint())
            {
                if (!Items.ContainsFolderName(name))
                {
                    Log.Verbose("Favorite Folder with name " + name + " added to parent folder " + Name);

                    // The new folder gets a fresh GUID as its Id and is linked to this folder
                    // before it is added, so its Parent is valid as soon as it is returned.
                    var newFolder = new FavoriteFolder {
                        Name = name, 
                        Id = Guid.NewGuid().ToString(),
                        InternalParent = this,
                        IsChanged = true, 
                    };

                    // A root folder does not hand down its own RootType; only folders below the
                    // root pass theirs on.
                    if (!IsRoot)
                    {
                        newFolder.RootType = RootType;
                    }

                    this.Items.Add(newFolder);
                    return newFolder;
                }
                else
                {
                    Log.Verbose("Favorite Folder (" + Name + ") already contains a sub folder with name " + name);
                }
                // Reached only on a duplicate name; the new folder is returned from inside the if
                // branch.
                return null;
            }
        }

        /// <summary>
        /// Attaches the given entry to this folder and returns it, or returns null for null input.
        /// The parent link and flags are set on the passed instance itself.
        /// </summary>
        public IFavoriteItem AddFavorite(FavoriteItem favItem)
        {
            using (new Footprint())
            {
                if (favItem == null)
                {
                    return null;
                }

                // update parent folder
                favItem.InternalParent  = this;

                // update structure has changed; used by the serializer
                favItem.IsChanged       = true;

                if (!IsRoot)
                {
                    favItem.RootType = RootType;
                }

                // The collection skips the add if an item with the same Id is already present
                // here.
                this.Items.Add(favItem);
                Log.Verbose("Added the favorite item (" + favItem.Name + ") to the favorite folder " + Name);

                favItem.IsUsed = true;

                // A URL entry is always marked as Web, which overrides any RootType copied from
                // the parent just above.
                if (favItem.Type == ConnectionType.Url)
                {
                    favItem.RootType = FavoritesRootType.Web;
                    Log.Verbose("The new favorite item is marked as Web URL.");
                }

                return favItem;
            }
        }

        /// <summary>
        /// Detaches this folder, together with everything in its Items, from its parent. It returns
        /// false for a folder with no parent, such as a root.
        /// </summary>
        public bool Remove()
        {
            using (new Footprint())
            {
                if (this.InternalParent != null)
                {
                    Log.Verbose("Remove the complete folder with name " + Name + " including all sub items ");
                    // The removal goes by reference through the parent's list, and the result is
                    // whatever that list removal reports.
                    return this.InternalParent.Items.Remove(this);
                }
                return false;
            }
        }

        /// <summary>
        /// Moves this folder to the end of the target's collection. It returns false for a null
        /// target or when the target already holds a subfolder with this folder's name.
        /// </summary>
        public bool MoveTo(IFavoriteFolder targetFolder)
        {
            using (new Footprint())
            {
                if (targetFolder == null)
                {
                    return false;
                }
   
                if (targetFolder.Contains(this.Name))
                {
                    Log.Warn("The target folder already contains a folder with the same name " + Name);
                    return false;
                }

                // The folder is taken out of its old parent before it is attached, so it never
                // sits in two lists at once.
                if (this.InternalParent != null)
                {
                    this.InternalParent.Items.Remove(this);
                }

                // Only a concrete FavoriteFolder can receive the folder, because the code needs
                // its Items and InternalParent.
                var newRoot = targetFolder as FavoriteFolder;
                if (newRoot != null)
                {
                    this.InternalParent = newRoot;
                    newRoot.Items.Add(this);
                    this.IsChanged = true;
                    Log.Verbose("Moved folder " + Name + " to target folder " + targetFolder.Name);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Places this folder directly after targetItem in targetItem's parent, even if that parent
        /// differs from the current one. No name check is made here, unlike in MoveTo.
        /// </summary>
        public bool InsertAfter(IFavoriteItem targetItem)
        {
            using (new Footprint())
            {
                if (targetItem == null || targetItem.Parent == null)
                {
                    return false;
                }

                // Removal happens before the index lookup, so the index is correct when both share
                // one parent. For example, moving A after C in [A,B,C] gives [B,C]; C is at index
                // 1, InsertAt(2) equals Count and appends, so the result is [B,C,A].
                if (this.InternalParent != null)
                {
                    this.InternalParent.Items.Remove(this);
                }

                FavoriteFolder newRoot = targetItem.Parent as FavoriteFolder;
                if (newRoot != null)
                {
                    this.InternalParent = newRoot;
                    int targetItemIndex = newRoot.Items.GetIndex(targetItem);

                    // When the target is last, index + 1 equals Count, and InsertAt then appends
                    // the folder.
                    newRoot.Items.InsertAt(targetItemIndex + 1, this);
                    this.IsChanged = true;
                    Log.Verbose("Insert folder " + Name + " after " + targetItem.Name);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Same as InsertAfter, but the folder takes the target's current index, which pushes the
        /// target one place down.
        /// </summary>
        public bool InsertBefore(IFavoriteItem targetItem)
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

                FavoriteFolder newRoot = targetItem.Parent as FavoriteFolder;
                if (newRoot != null)
                {
                    this.InternalParent = newRoot;
                    int targetItemIndex = newRoot.Items.GetIndex(targetItem);

                    // For example, moving C before A in [A,B,C]: after removal the list is [A,B],
                    // A is at index 0, and the result is [C,A,B].
                    newRoot.Items.InsertAt(targetItemIndex, this);
                    this.IsChanged = true;
                    Log.Verbose("Insert folder " + Name + " before " + targetItem.Name);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Removes the first direct child that is a FavoriteItem with the given Id. Subfolders are
        /// skipped and not searched, so only this folder's own entries can match.
        /// </summary>
        public bool RemoveFavorite(string Id)
        {
            using (new Footprint(null, "FavoriteId=", Id))
            {
                IFavoriteItem itemToDelete = null;
                foreach (var item in Items)
                {
                    // Folders are passed over so that a folder sharing the Id is never deleted by
                    // this method.
                    if (item.IsFolder)
                    {
                        continue;
                    }

                    var favItem = item as FavoriteItem;
                    if (favItem == null)
                    {
                        continue;
                    }

                    // The loop stops at the first match; the removal happens after the loop so the
                    // list is not changed while it is being enumerated.
                    if (favItem.Id == Id)
                    {
                        itemToDelete = favItem;
                        break;
                    }
                }

                if (itemToDelete != null)
                {
                    var result = Items.Remove(itemToDelete);
                    Log.Verbose("The favorite with name = " + itemToDelete.Name + " and uuid = " + Id
                                + "was successfully removed from folder " + Name);
                    return result;
                }
                else
                {
                    Log.Verbose("The favorite cannot be found in the item collection of the favorite folder with name " + Name);
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks subfolder names only, and only in this folder, not deeper.
        /// </summary>
        public bool Contains(string folderName)
        {
            return Items.ContainsFolderName(folderName);
        }

        /// <summary>
        /// True when at least one direct child is a folder; entries alone do not count.
        /// </summary>
        public bool HasFolders
        {
            get
            {
                return Items.FolderCount > 0;
            }
        }

        public bool HasFavoriteItems
        {
            get
            {
                return Items.FavoriteItemCount > 0;
            }
        }

        public IFavoriteFolder GetFolderByName(string name)
        {
            return Items.GetFolderByName(name);
        }

        /// <summary>
        /// Looks only among direct children; for a search through the whole subtree use GetFolder.
        /// </summary>
        public IFavoriteFolder GetFolderById(string folderId)
        {
            return Items.GetFolder(folderId);
        }

        /// <summary>
        /// Only code in this assembly can replace the collection; outside callers can change its
        /// contents only through its public members.
        /// </summary>
        public FavoriteItemCollection Items 
        { 
            get; 
            internal set; 
        }
        public FavoritesRootType RootType { get; set; }

        public bool IsChanged { get; set; }

        public IFavoriteFolder Parent 
        { 
            get 
            {
                return this.InternalParent;
            } 
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares the same Items collection and
        /// parent as the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// The parent link used by every move and remove. It is null for a root or a detached
        /// folder.
        /// </summary>
        public FavoriteFolder InternalParent 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Gets the folder with the given id
        /// </summary>
        /// <param name="id"></param>
        /// <returns>null if no folder with given id was found</returns>
        internal FavoriteFolder GetFolder(string id)
        {
            // A null or empty id finds nothing without searching.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            return InternalGetFolder(this, id);
        }

        /// <summary>
        /// Searches the subtree depth first, in list order, for a folder with the given id.
        /// </summary>
        private FavoriteFolder InternalGetFolder(IFavoriteFolder root, string id)
        {
            foreach (IFavoriteItem item in root.Items)
            {
                // The first child whose Id matches ends the search. If that child is a favorite
                // entry rather than a folder, the lookup below returns null and no deeper search
                // follows.
                if (item.Id == id)
                {
                    FavoriteFolder returnFolder = root.Items.InternalGetFolder(item.Id);
                    return returnFolder;
                }

                // recursive call to get inner nested folder
                if (item.IsFolder)
                {
                    var innerFolder = item as IFavoriteFolder;
                    // A subfolder with no subfolders of its own cannot hold the folder being
                    // sought, so the search does not go into it.
                    if (innerFolder != null && innerFolder.HasFolders)
                    {
                        FavoriteFolder foundFolder = InternalGetFolder(innerFolder, id);
                        if (foundFolder != null)
                        {
                            return foundFolder;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reports whether any node in the subtree, folder or favorite entry, has the given id.
        /// This folder's own children are checked first, then each subfolder is searched.
        /// </summary>
        internal bool ContainsFolderItem(string id)
        {
            foreach (IFavoriteItem item in Items)
            {
                if (item.Id == id)
                {
                    return true;
                }
            }

            // Every subfolder is searched recursively, even those that have no folders themselves,
            // because an entry inside one can match too.
            if (HasFolders)
            {
                foreach (IFavoriteItem item in Items)
                {
                    if (item.IsFolder)
                    {
                        FavoriteFolder innerFolder = item as FavoriteFolder;
                        if (innerFolder != null)
                        {
                            bool found = innerFolder.ContainsFolderItem(id);
                            if (found)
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
        /// Copies only Id, Name, Expanded and Hidden into a new folder. It has empty Items, no
        /// parent, default RootType and IsChanged false.
        /// </summary>
        internal FavoriteFolder Copy()
        {
            var copyFolder = new FavoriteFolder() 
            { 
                Id = Id,
                Name = Name, 
                Expanded = Expanded, 
                Hidden = Hidden
            };
            return copyFolder;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A favorite entry, always a leaf. Its position in the tree is given by InternalParent.
    /// </summary>
    public class FavoriteItem : IFavoriteItem
    {
        #region IFavorite

        public string NodeId { get; set; }

        public CanvasAppType CanvasAppType { get; set; }

        public string Url { get; set; }

        public ConnectionType Type { get; set; }

        public string FavIconBase64 { get; set; }

        public string FavIconPath { get; set; }

        public bool FavIconIsResourceKey { get; set; }

        public bool IsUsed { get; set; }

        #endregion

        public string Name { get; set; }
        public string Id { get; set; }
       
        /// <summary>
        /// Entries never hold children, so HasChildren below is fixed to false as well.
        /// </summary>
        public bool IsFolder => false;

        public bool HasChildren => false;

        public IFavoriteFolder Parent 
        { 
            get 
            {
                return (IFavoriteFolder)this.InternalParent;
            } 
        }

        public FavoritesRootType RootType { get; set; }
        public bool IsChanged { get; set; }
        /// <summary>
        /// Removal goes through the parent's RemoveFavorite, which finds the entry by Id and not by
        /// reference, so the first entry there with the same Id is the one removed.
        /// </summary>
        public bool Remove()
        {
            using (new Footprint())
            {
                if (this.InternalParent != null)
                {
                    Log.Verbose("Remove the folder item with name " + Name + " from parent folder with name " + this.InternalParent.Name);
                    return this.InternalParent.RemoveFavorite(Id);
                }
                return false;
            }
        }

        /// <summary>
        /// Unlike the folder version, this makes no name check, so any entry can be moved to the
        /// end of the target folder.
        /// </summary>
        public bool MoveTo(IFavoriteFolder targetFolder)
        {
            using (new Footprint())
            {
                // A null target leaves the entry where it is.
                if (targetFolder == null)
                    return false;

                if (this.InternalParent != null)
                {
                    this.InternalParent.Items.Remove(this);
                }

                FavoriteFolder newRoot = targetFolder as FavoriteFolder;
                if (newRoot != null)
                {
                    this.InternalParent = newRoot;
                    newRoot.Items.Add(this);
                    this.IsChanged = true;
                    Log.Verbose("Moved favorite item " + Name + " to target folder " + targetFolder.Name);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Works like FavoriteFolder.InsertAfter: the entry is detached first, then placed at the
        /// target's index plus one, and appended when that equals Count.
        /// </summary>
        public bool InsertAfter(IFavoriteItem targetItem)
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

                FavoriteFolder newRoot = targetItem.Parent as FavoriteFolder;
                if (newRoot != null)
                {
                    this.InternalParent = newRoot;
                    // The index is read after the removal above, so it stays correct when the
                    // entry and the target share one parent.
                    int targetItemIndex = newRoot.Items.GetIndex(targetItem);
                    
                    newRoot.Items.InsertAt(targetItemIndex + 1, this);
                    this.IsChanged = true;
                    Log.Verbose("Insert folder item " + Name + " after " + targetItem.Name);
                    return true;
                }
                return false;
            }
        }

        public bool InsertBefore(IFavoriteItem targetItem)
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

                FavoriteFolder newRoot = targetItem.Parent as FavoriteFolder;
                if (newRoot != null)
                {
                    this.InternalParent = newRoot;
                    int targetItemIndex = newRoot.Items.GetIndex(targetItem);

                    // The entry takes the target's place and moves the target one place down.
                    newRoot.Items.InsertAt(targetItemIndex, this);
                    this.IsChanged = true;
                    Log.Verbose("Insert folder item " + Name + " before " + targetItem.Name);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Shallow copy; InternalParent is shared with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Set by AddFavorite and the move and insert methods; null while the entry is detached.
        /// </summary>
        internal FavoriteFolder InternalParent { get; set; }

        /// <summary>
        /// Builds a multi-line text with Name, NodeId, Url, Type and CanvasAppType, each line
        /// ending in a comma and a newline.
        /// </summary>
        public override string ToString()
        {
            string objectInfo = "";

            objectInfo = objectInfo + "Name: " + Name + ",\n";
            objectInfo += $"NodeId: {NodeId},\n";
            objectInfo = objectInfo + "Url: " + Url + ",\n";
            objectInfo += string.Format("Type: {0},\n", Type);
            objectInfo += string.Format("CanvasAppType: {0},\n", CanvasAppType);
    
            return objectInfo;
        }
    }

    /// <summary>
    /// FavoriteFolder item collection
    /// </summary>
    public class FavoriteItemCollection : IEnumerable<IFavoriteItem>
    {
        /// <summary>
        /// Gets the folder with the given id
        /// </summary>
        internal IFavoriteFolder GetFolder(string folderId)
        {
            // Returns null when no child has the id or when the matching child is a favorite
            // entry.
            IFavoriteItem item = GetItemById(folderId);
            if (item != null && item.IsFolder)
            {
                return item as IFavoriteFolder;
            }
            return null;
        }

        /// <summary>
        /// A linear scan that returns the first item whose Id equals id, or null. Every Id-based
        /// lookup and every duplicate check in the collection goes through it.
        /// </summary>
        private IFavoriteItem GetItemById(string id)
        {
            foreach (IFavoriteItem item in _internalList)
            {
                if (item.Id == id)
                {
                    return item;
                }
            }
            return null; // No item found
        }

        /// <summary>
        /// Matches folders by exact, case-sensitive string equality of names; entries with that
        /// name are ignored.
        /// </summary>
        internal IFavoriteFolder GetFolderByName(string name)
        {
            foreach (IFavoriteItem item in _internalList)
            {
                if (item.IsFolder && item.Name == name)
                {
                    return item as IFavoriteFolder;
                }
            }
            return null;
        }

        /// <summary>
        /// folder must not be null. Any child with the same Id counts, whether it is a folder or an
        /// entry.
        /// </summary>
        internal bool ContainsFolder(IFavoriteFolder folder)
        {
            return this.ContainsFolderById(folder.Id);
        }

        internal bool ContainsFolderById(string Id)
        {
            IFavoriteItem item = GetItemById(Id);
            return (item != null);
        }
        
        /// <summary>
        /// Used by AddFolder and Contains to keep subfolder names unique inside one folder.
        /// </summary>
        internal bool ContainsFolderName(string name)
        {
            foreach (IFavoriteItem item in _internalList)
            {
                if (item.IsFolder && item.Name == name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks an item up by its Id and returns null instead of throwing when nothing matches.
        /// </summary>
        public IFavoriteItem this[string key]
        {
            get 
            {
                IFavoriteItem item = GetItemById(key);
                if (item != null)
                {
                    return item;
                }
                return null;
            }
        }

        /// <summary>
        /// Out-of-range indexes, including negative ones, give null rather than an exception.
        /// </summary>
        public IFavoriteItem this[int index]
        {
            get 
            {
                if (index >= 0 && index < this._internalList.Count)
                {
                    return _internalList[index];
                }
                return null;
            }
        }

        /// <summary>
        /// The index counts folders only, skipping entries. For example, in [entry, F1, entry, F2],
        /// index 1 returns F2.
        /// </summary>
        internal FavoriteFolder GetFolderByIndex(int index)
        {
            int folderCount = 0;
            foreach (IFavoriteItem item in _internalList)
            {
                // The test runs before the increment, so the folder at the current count is
                // returned before the count moves on.
                if (item.IsFolder && folderCount == index)
                {
                    return item as FavoriteFolder;    
                }
                if (item.IsFolder)
                {
                    folderCount++;
                }
            }
            return null;
        }

        /// <summary>
        /// All three Add overloads skip an item whose Id is already present. A call with a
        /// FavoriteFolder or FavoriteItem argument picks the more specific overload, which behaves
        /// the same way.
        /// </summary>
        public void Add(IFavoriteItem item)
        {
            if (!Contains(item))
            {
                _internalList.Add(item);
            }
        }

        public void Add(FavoriteFolder folder)
        {
            if (!Contains(folder))
            {
                _internalList.Add(folder);
            }
        }

        public void Add(FavoriteItem item)
        {
            if (!Contains(item))
            {
                _internalList.Add(item);
            }
        }

        /// <summary>
        /// Unlike Add, this appends without any duplicate check, so a repeated Id can enter the
        /// list this way.
        /// </summary>
        internal void AddRange(IEnumerable<IFavoriteItem> items)
        {
            _internalList.AddRange(items);
        }

        internal void Clear()
        {
            _internalList.Clear();
        }

        /// <summary>
        /// Compares by Id, not by reference, so a different object with the same Id counts as
        /// present. Null gives false.
        /// </summary>
        internal bool Contains(IFavoriteItem favItem)
        {
            if (favItem == null)
            {
                return false;
            }
            IFavoriteItem item = GetItemById(favItem.Id);
            return (item != null);
        }

        /// <summary>
        /// Removes by reference, using the list's own equality for the item type.
        /// </summary>
        internal bool Remove(IFavoriteItem item)
        {
            return _internalList.Remove(item);
        }

        internal int Count
        {
            get 
            {
                return _internalList.Count;
            }
        }

        /// <summary>
        /// Counts direct folder children only.
        /// </summary>
        internal int FolderCount
        {
            get
            {
                int folderCount = 0;
                foreach (IFavoriteItem item in _internalList)
                {
                    if(item.IsFolder)
	                {
                        folderCount++;
	                }
                }
                return folderCount;
            }
        }

        /// <summary>
        /// Counts direct children that are not folders.
        /// </summary>
        internal int FavoriteItemCount
        {
            get 
            {
                int favoriteItemCount = 0;
                foreach (IFavoriteItem item in _internalList)
                {
                    if (!item.IsFolder)
                    {
                        favoriteItemCount++;
                    }
                }
                return favoriteItemCount;
            }
        }

        /// <summary>
        /// Like GetFolder, but returns the concrete type. The result is null when the match is an
        /// entry or is not a FavoriteFolder.
        /// </summary>
        internal FavoriteFolder InternalGetFolder(string Id)
        {
            IFavoriteItem item = GetItemById(Id);
            if (item != null && item.IsFolder)
            {
                return item as FavoriteFolder;
            }
            return null;
        }

        /// <summary>
        /// The counterpart for entries: null when the Id belongs to a folder or is missing.
        /// </summary>
        internal FavoriteItem InternalGetFavoriteItem(string Id)
        {
            IFavoriteItem item = GetItemById(Id);
            if (item != null && !item.IsFolder)
            {
                return item as FavoriteItem;
            }
            return null;
        }

        public IEnumerator<IFavoriteItem> GetEnumerator()
        {
            return _internalList.GetEnumerator();
        }

        // Define the IEnumerable behaviour
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }  

        /// <summary>
        /// Finds the position by reference, not by Id, and returns -1 when the item is not in this
        /// list.
        /// </summary>
        internal int GetIndex(IFavoriteItem item)
        {
            int i = 0;
            foreach (IFavoriteItem currItem in _internalList)
            {
                if (currItem == item)
                {
                    return i;
                }
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Insert an element at a certain index.
        /// </summary>
        /// <param name="index">the index to insert the item at</param>
        /// <param name="item">the item to be inserted</param>
        public bool InsertAt(int index, IFavoriteItem item)
        {
            // An item whose Id is already present is rejected, so a node has to be removed from
            // this list before it is inserted again.
            if (Contains(item))
            {
                return false;
            }
            // Any index from 0 up to Count - 1 inserts before the current occupant of that
            // position.
            if (index >= 0 && index < this._internalList.Count)
            {
                // the index fits to current item count
                this._internalList.Insert(index, item);
                return true;
            }
            // An index equal to or greater than Count appends. For example, with 3 items, both 3
            // and 10 place the item at position 3.
            if (index >= this._internalList.Count)
            {
                // the index is simply too big, append the the element in the end
                this._internalList.Add(item);
                return true;
            }
            // Only a negative index reaches this point and is rejected.
            return false;
        }

        /// <summary>
        /// The ordered store behind every collection member. Its order is the display order set by
        /// the insert methods.
        /// </summary>
        private readonly List<IFavoriteItem> _internalList = new List<IFavoriteItem>();
    }
}
