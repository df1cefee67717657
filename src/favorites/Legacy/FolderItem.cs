using com.sap.nw.nwbc.factory;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.trace;
using System;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    /// <summary>
    /// This class implements <see cref="IFolderItem"/> .
    /// </summary>
    public class FolderItem : IFolderItem, ICloneable
    {
        private Favorite _favorite;

        /// <summary>
        /// UUID of the favorite folder item.
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        /// Name of the favorite folder item.
        /// </summary>
        public string Name
        {
            get
            {
                // A folder item has no name of its own; the name is that of the favorite it wraps,
                // or empty when it wraps none.
                return this.Favorite != null ? this.Favorite.Name : string.Empty;
            }
            set
            {
                // Setting the name renames the shared favorite, so every item pointing to that
                // favorite shows the new name. With no favorite the value is ignored.
                if(this.Favorite != null && this.Favorite.Name != value)
                {
                    this.Favorite.Name = value;
                }
            }
        }

        /// <summary>
        /// Favorite id of the favorite folder item.
        /// </summary>
        public string FavoriteId { get; internal set; }

        /// <summary>
        /// Indicates if the current favorite item is a folder.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if the current favorite item has children.
        /// </summary>
        public bool HasChildren
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// This method gets the parent favorite folder.
        /// </summary>
        public IFolder Parent
        {
            get
            {
                return this.InternalParent;
            }
        }
        
        /// <summary>
        /// This method removes the current favorite folder item the parent folder.
        /// </summary>
        /// <returns><code>True</code> if successful else <code>false</code>.</returns>
        public bool Remove()
        {
            using (new Footprint())
            {
                if (this.InternalParent != null)
                {
                    Log.Verbose("Remove the folder item with name " + this.Name + " from parent folder with name "
                        + this.InternalParent.Name);

                    // Removal goes by favorite id, so if the parent holds several items for the
                    // same favorite, the first of them is removed, which may be another item than
                    // this one.
                    return this.InternalParent.RemoveFavorite(this.FavoriteId);
                }

                return false;
            }
        }

        /// <summary>
        /// This method moves the current folder item to the target folder. 
        /// </summary>
        /// <param name="targetFolder">Target <see cref="Folder"/>.</param>
        /// <returns><code>True</code> if successful else <code>false</code>.</returns>
        public bool MoveTo(IFolder targetFolder)
        {
            using (new Footprint())
            {
                // A target that is not a Folder is refused before the item is unlinked.
                if (!(targetFolder is Folder))
                {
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
                    Log.Verbose("Moved folder item " + this.Name + " to target folder " + targetFolder.Name);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// This method inserts the folder item after the specified target item.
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
                    // The index is read after this item was removed from its old parent, so
                    // reordering within the same folder stays next to the target.
                    int tmpTargetIndex = parent.Items.GetIndex(targetItem);
                    parent.Items.InsertAt(tmpTargetIndex + 1, this);
                    this.IsChanged = true;
                    Log.Verbose("Insert folder item " + this.Name + " after " + targetItem.Name);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// This method inserts the folder item before the specified target item.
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
                    // Insertion is at the target's current index, which shifts the target one
                    // place down.
                    int tmpTargetIndex = parent.Items.GetIndex(targetItem);
                    parent.Items.InsertAt(tmpTargetIndex, this);
                    this.IsChanged = true;
                    Log.Verbose("Insert folder item " + this.Name + " before " + targetItem.Name);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Internal parent folder of the current favorite folder item. 
        /// </summary>
        internal Folder InternalParent { get; set; }

        /// <summary>
        /// Favorite of the favorite folder item.
        /// </summary>
        public Favorite Favorite
        {
            get
            {
                return this._favorite;
            }
            internal set
            {
                // The getter reads the backing field, so the name assignment below writes the
                // favorite's own name back to itself and changes nothing.
                this._favorite = value;
                if(this._favorite != null)
                {
                    this.Name = this._favorite.Name;
                }
            }
        }

        /// <summary>
        /// Reference item.
        /// </summary>
        internal ReferenceItem RefItem { get; set; }
        
        /// <summary>
        /// This flag indicates that this folder item is part of a reference. 
        /// </summary>
        public bool IsReferenced { get; internal set; }

        /// <summary>
        /// This method returns a string representation of this object.
        /// </summary>
        /// <returns>String representation of the object.</returns>
        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Checks if the current favorite folder is a root folder. 
        /// There are multiple root folders e.g.:
        /// <code>Favorites</code>, <code>WebFavorites</code> or <code>OtherFavorites</code>.
        /// </summary>
        public FavoritesRootType RootType { get; set; }
        
        /// <summary>
        /// This variable indicates that this folder item needs to be removed from the collection.
        /// </summary>
        public bool CanBeRemoved { get; set; }

        public bool IsChanged { get; set; }

        /// <summary>
        /// Web favorite item.
        /// </summary>
        internal WebFavorite WebFavItem { get; set; }

        /// <summary>
        /// Create a copy (clone) of this instance.
        /// </summary>
        /// <returns>The cloned object</returns>
        public object Clone()
        {
            // The clone is shallow: it shares the favorite, its web item and its reference item
            // with this item.
            return this.MemberwiseClone();
        }
    }
}
