using System.Collections.Generic;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    /// <summary>
    /// A collection of <see cref="IFavoriteBaseItem"/>.
    /// </summary>
    public class FavoriteBaseItemCollection : IEnumerable<IFavoriteBaseItem>
    {
        /// <summary>
        /// The internal list.
        /// </summary>
        private readonly List<IFavoriteBaseItem> _internalList = new List<IFavoriteBaseItem>();

        internal IFolder GetFolder(string folderId)
        {
            var item = GetItemById(folderId);

            if (item != null && item.IsFolder)
            {
                return item as IFolder;
            }

            return null;
        }

        /// <summary>
        /// Returns the item in the collection with the provided uuid if present; otherwise
        /// <code>null</code>
        /// </summary>
        /// <param name="uuid">the uuid</param>
        /// <returns>the item or <code>null</code></returns>
        private IFavoriteBaseItem GetItemById(string uuid)
        {
            // Linear scan in list order that returns the first match. Ids are compared with string
            // equality, which is ordinal and case sensitive.
            foreach (var item in _internalList)
            {
                if (item.Uuid == uuid)
                {
                    return item;
                }
            }

            return null;
        }

        internal IFolder GetFolderByName(string name)
        {
            foreach (var item in _internalList)
            {
                // Returns the first folder whose name matches exactly, in list order.
                if (item.IsFolder && item.Name == name)
                {
                    return item as IFolder;
                }
            }

            return null;
        }

        internal bool ContainsFolder(IFolder folder)
        {
            return ContainsFolderById(folder.Uuid);
        }

        internal bool ContainsFolderById(string folderId)
        {
            // True for any item with this id, whether folder or entry.
            var result = GetItemById(folderId);

            return result != null;
        }

        internal bool ContainsFolderName(string name)
        {
            foreach (var item in _internalList)
            {
                if (item.IsFolder && item.Name == name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Return the item at the given key.
        /// </summary>
        /// <param name="key">the key</param>
        /// <returns>the item at the given key</returns>
        public IFavoriteBaseItem this[string key]
        {
            get
            {
                var result = GetItemById(key);
                if (result != null)
                {
                    return result;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the item at the given index.
        /// </summary>
        /// <param name="index">the index</param>
        /// <returns>the item at the given index</returns>
        public IFavoriteBaseItem this[int index]
        {
            get
            {
                // An out-of-range index yields null rather than throwing.
                if (index >= 0 && index < _internalList.Count)
                {
                    return _internalList[index];
                }

                return null;
            }
        }

        /// <summary>
        /// The index counts folders only and skips entries. For example, with entry, folder A,
        /// entry, folder B, index 1 returns folder B. Returns null if no folder has that position.
        /// </summary>
        internal Folder GetFolderByIndex(int index)
        {
            var i = 0;

            foreach (var item in _internalList)
            {
                if (item.IsFolder && i == index)
                {
                    return item as Folder;
                }

                if (item.IsFolder)
                {
                    i++;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds an item to the collection.
        /// </summary>
        /// <param name="item">the item to add</param>
        public void Add(IFavoriteBaseItem item)
        {
            // Add keeps one item per Uuid and leaves the existing item in place when the id is
            // already present.
            if (!Contains(item))
            {
                _internalList.Add(item);
            }
        }

        /// <summary>
        /// Adds a folder to the collection.
        /// </summary>
        /// <param name="folder">new folder</param>
        public void Add(Folder folder)
        {
            if (!Contains(folder))
            {
                _internalList.Add(folder);
            }
        }

        /// <summary>
        /// Adds a favorite item to the collection.
        /// </summary>
        /// <param name="folderItem">new favorite item</param>
        public void Add(FolderItem folderItem)
        {
            if (!Contains(folderItem))
            {
                _internalList.Add(folderItem);
            }
        }

        /// <summary>
        /// Unlike Add, this appends every item without an id check. Lookups by id then return the
        /// first match in list order.
        /// </summary>
        internal void AddRange(IEnumerable<IFavoriteBaseItem> items)
        {
            _internalList.AddRange(items);
        }

        /// <summary>
        /// Clears the collection.
        /// </summary>
        internal void Clear()
        {
            _internalList.Clear();
        }

        /// <summary>
        /// Checks if an item is in the collection.
        /// </summary>
        /// <param name="item">the item to check</param>
        /// <returns><code>true</code> if the item is in the collection, otherwise <code>false</code>.</returns>
        internal bool Contains(IFavoriteBaseItem item)
        {
            // A null item is never reported as contained.
            if (item == null)
            {
                return false;
            }

            var result = GetItemById(item.Uuid);

            return result != null;
        }

        internal bool Remove(IFavoriteBaseItem item)
        {
            // Removes the first occurrence only and returns false when the item is absent.
            return _internalList.Remove(item);
        }

        internal int Count
        {
            // Counts folders and entries together, so it equals FolderCount plus FolderItemCount.
            get { return _internalList.Count; }
        }

        internal int FolderCount
        {
            get
            {
                var result = 0;

                foreach (var item in _internalList)
                {
                    if (item.IsFolder)
                    {
                        result++;
                    }
                }

                return result;
            }
        }

        internal int FolderItemCount
        {
            get
            {
                var result = 0;

                foreach (var item in _internalList)
                {
                    if (!item.IsFolder)
                    {
                        result++;
                    }
                }

                return result;
            }
        }

        internal Folder InternalGetFolder(string folderId)
        {
            var item = GetItemById(folderId);

            if (item != null && item.IsFolder)
            {
                return item as Folder;
            }

            return null;
        }

        internal FolderItem InternalGetFolderItem(string itemId)
        {
            var item = GetItemById(itemId);

            // Returns null when the id belongs to a folder.
            if (item != null && !item.IsFolder)
            {
                return item as FolderItem;
            }

            return null;
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>an enumerator that iterates through the collection.</returns>
        public IEnumerator<IFavoriteBaseItem> GetEnumerator()
        {
            return _internalList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal int GetIndex(IFavoriteBaseItem item)
        {
            var i = 0;
            foreach (var itemInList in _internalList)
            {
                // Matches by reference, so an item with the same Uuid but a different object is
                // not found and -1 is returned.
                if (itemInList == item)
                {
                    return i;
                }

                i++;
            }

            return -1;
        }

        /// <summary>
        /// Inserts an item at a specific index.
        /// </summary>
        /// <param name="index">insert index</param>
        /// <param name="item">the item to insert</param>
        /// <returns>whether the item was inserted</returns>
        public bool InsertAt(int index, IFavoriteBaseItem item)
        {
            // Duplicates are judged by Uuid, not by reference, so a different object with an
            // existing id is rejected.
            if (Contains(item))
            {
                return false;
            }

            // An index equal to or past Count appends, so a position from a longer view still
            // lands at the end. A negative index inserts nothing and returns false.
            if (index >= 0 && index < _internalList.Count)
            {
                _internalList.Insert(index, item);
                return true;
            }

            if (index >= _internalList.Count)
            {
                _internalList.Add(item);
                return true;
            }

            return false;
        }
    }
}
