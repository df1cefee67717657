/*
 * Keeps favorites items in one insertion-ordered list and answers every lookup by a linear scan
 * over it, matching on Uuid. Lookups see only this list's own entries, not the children inside
 * folders. The Add overloads and InsertAt keep Uuids unique by checking Contains first, while
 * AddRange appends unchecked. Folder queries filter the same list by IsFolder and cast the match
 * to IFolder or Folder.
 */
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// This is the list of all favorites items.
    /// </summary>
    public class FavoriteBaseItemCollection : IEnumerable<IFavoriteBaseItem>
    {
        /// <summary>
        /// Returns null both when no item has this Uuid and when the item found is not a folder.
        /// </summary>
        internal IFolder GetFolder(string folderId)
        {
            // Get Item by id
            IFavoriteBaseItem item = GetItemById(folderId);


            if (item != null && item.IsFolder)
            {
                return item as IFolder;
            }

            return null;
        }


        /// <summary>
        /// Gets a favorite item from the list of favorites by the uuid of the item.
        /// </summary>
        /// <param name="uuid">The uuid of the favorite item to retrieve.</param>
        /// <returns>Returns the favorite item if found or null otherwise.</returns>
        private IFavoriteBaseItem GetItemById(string uuid)
        {
            // Returns the first item whose Uuid equals uuid by string value, so later items
            // sharing that Uuid are never found here.
            foreach (IFavoriteBaseItem item in this._internalList)
            {
                if (item.Uuid == uuid)
                {
                    return item;
                }
            }
            return null;
        }


        /// <summary>
        /// Matches the exact, case-sensitive name and returns the first folder in list order, so
        /// among folders with the same name only the earliest is reachable.
        /// </summary>
        internal IFolder GetFolderByName(string name)
        {
            foreach (IFavoriteBaseItem item in this._internalList)
            {
                if (item.IsFolder && item.Name == name)
                {
                    return item as IFolder;
                }
            }

            return null;
        }


        /// <summary>
        /// folder must not be null, since its Uuid is read directly.
        /// </summary>
        internal bool ContainsFolder(IFolder folder)
        {
            return ContainsFolderById(folder.Uuid);
        }


        internal bool ContainsFolderById(string folderId)
        {
            // True for any item with this Uuid, whether it is a folder or not.
            var item = this.GetItemById(folderId); ;
            return item != null;
        }


        /// <summary>
        /// Same scan as GetFolderByName, reporting only whether a match exists.
        /// </summary>
        internal bool ContainsFolderName(string name)
        {
            foreach (IFavoriteBaseItem item in this._internalList)
            {
                if (item.IsFolder && item.Name == name)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Gets the item using its UUID.
        /// </summary>
        /// <param name="key">The UUID of the item.</param>
        /// <returns>Returns the item for the given key if it exists.</returns>
        public IFavoriteBaseItem this[string key]
        {
            get
            {
                IFavoriteBaseItem item =  this.GetItemById(key);

                if (item != null)
                {
                    return item;
                }

                return null;
            }
        }


        /// <summary>
        /// Out-of-range indexes, negative ones included, yield null instead of throwing.
        /// </summary>
        public IFavoriteBaseItem this[int index]
        {
            get
            {
                if (index >= 0 && index < this._internalList.Count)
                {
                    return this._internalList[index];
                }
                else
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// index counts folders only, skipping other entries: for a list [item, folderA, item,
        /// folderB], index 1 yields folderB. A folder that is an IFolder but not a Folder also
        /// yields null.
        /// </summary>
        internal Folder GetFolderByIndex(int index)
        {
            int currentIndex = 0;

            // Get the folder at [index]
            foreach (IFavoriteBaseItem item in this._internalList)
            {
                if (item.IsFolder && currentIndex == index)
                {
                    return item as Folder;
                }
                else if (item.IsFolder)
                {
                    currentIndex++;
                }
            }

            // Could not find folder at index.
            return null;
        }


        /// <summary>
        /// Duplicates are judged by Uuid, not by reference, so a different object with an existing
        /// Uuid is dropped without notice.
        /// </summary>
        public void Add(IFavoriteBaseItem item)
        {
            if (!this.Contains(item))
            {
                this._internalList.Add(item);
            }
        }


        public void Add(Folder folder)
        {
            if (!this.Contains(folder))
            {
                this._internalList.Add(folder);
            }
        }


        public void Add(FolderItem folderItem)
        {
            if (!this.Contains(folderItem))
            {
                this._internalList.Add(folderItem);
            }
        }


        /// <summary>
        /// Unlike Add, appends every item as given, without the Uuid check.
        /// </summary>
        internal void AddRange(IEnumerable<IFavoriteBaseItem> items)
        {
            this._internalList.AddRange(items);
        }


        /// <summary>
        /// Clears the favorites collection.
        /// </summary>
        internal void Clear()
        {
            this._internalList.Clear();
        }


        /// <summary>
        /// Returns true if the favorites item exists in the collection. False otherwise.
        /// </summary>
        /// <param name="item">The favorites item to check.</param>
        /// <returns>Returns true if the favorites item already exists in the collection. False otherwise.</returns>
        internal bool Contains(IFavoriteBaseItem item)
        {
            if (item == null)
            {
                return false;
            }

            // Membership means some item shares this Uuid, even if it is a different object.
            IFavoriteBaseItem foundItem = this.GetItemById(item.Uuid);

            return foundItem != null;
        }


        /// <summary>
        /// Uses the list's own equality, not the Uuid, and removes only the first matching entry;
        /// returns false when none matched.
        /// </summary>
        internal bool Remove(IFavoriteBaseItem item)
        {
            return this._internalList.Remove(item);
        }


        internal int Count
        {
            get
            {
                return this._internalList.Count;
            }
        }


        /// <summary>
        /// FolderCount and FolderItemCount each rescan the whole list, and together they add up to
        /// Count.
        /// </summary>
        internal int FolderCount
        {
            get
            {
                int folderCount = 0;
                foreach (IFavoriteBaseItem item in this._internalList)
                {
                    if (item.IsFolder)
                    {
                        folderCount++;
                    }
                }

                return folderCount;
            }
        }




        internal int FolderItemCount
        {
            get
            {
                int folderItemCount = 0;
                foreach (IFavoriteBaseItem item in this._internalList)
                {
                    if (!item.IsFolder)
                    {
                        folderItemCount++;
                    }
                }

                return folderItemCount;
            }
        }


        /// <summary>
        /// Same lookup as GetFolder, but cast to the concrete Folder, so a folder of another
        /// IFolder type gives null.
        /// </summary>
        internal Folder InternalGetFolder(string folderId)
        {
            // Get Item by id
            IFavoriteBaseItem item = GetItemById(folderId);


            if (item != null && item.IsFolder)
            {
                return item as Folder;
            }

            return null;
        }


        internal FolderItem InternalGetFolderItem(string itemId)
        {
            // Get Item by id
            IFavoriteBaseItem item = GetItemById(itemId);


            // Any non-folder item is cast to FolderItem; an item of another type gives null.
            if (item != null && item.IsFolder == false)
            {
                return item as FolderItem;
            }

            return null;
        }


        public IEnumerator<IFavoriteBaseItem> GetEnumerator()
        {
            // Hands out the list's own enumerator, so changing the collection while enumerating
            // throws InvalidOperationException.
            return this._internalList.GetEnumerator();
        }


        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }


        internal int GetIndex(IFavoriteBaseItem item)
        {
            int index = 0;
            foreach (IFavoriteBaseItem _item in this._internalList)
            {
                // == on the interface type compares references, so only the very same object is
                // found; -1 means absent.
                if (_item == item)
                {
                    return index;
                }

                index++;
            }

            return -1;
        }


        public bool InsertAt(int index, IFavoriteBaseItem item)
        {
            // A Uuid already present rejects the insert before the index is looked at.
            if (this.Contains(item))
            {
                // Item already exists.
                return false;
            }

            // An index in range inserts before the entry now there. Any index at or past Count
            // appends, so with Count 3 an index of 5 lands at position 3. A negative index returns
            // false and changes nothing.
            if (index >= 0 && index < this._internalList.Count)
            {
                this._internalList.Insert(index, item);
                return true;
            }
            else if (index >= this._internalList.Count)
            {
                this._internalList.Add(item);
                return true;
            }
            else
            {
                return false;
            }
        }


        //
        // FIELDS
        //

        /// <summary>
        /// Internal list of favorites items.
        /// </summary>
        readonly List<IFavoriteBaseItem> _internalList = new List<IFavoriteBaseItem>();
    }
}
