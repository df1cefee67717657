using System;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{    /// <summary>
     /// This class represents a favorite item inside of a folder. All calls related to the dependency to the
     /// favorite is implemented in this class
     /// The setters of the internal links are not public to avoid that an application can modifiy items directly
     /// The Jscript framework allows to browse the favorite tree to analyze it.
     /// To avoid that a jscript extension can break the Jscript framework or some other extensions
     /// the direct modification to this items are not public. Only modification via the APIs of the interface are allowed
     /// </summary>
    public class FolderItem : IFolderItem
    {
        public string Uuid { get; set; }

        /// <summary>
        /// The name belongs to the favorite, so renaming an item renames that favorite everywhere
        /// it is shown. Without a favorite the name is empty and setting it does nothing.
        /// </summary>
        public string Name
        {
            get
            {
                if (this.Favorite != null)
                {
                    return this.Favorite.Name;
                }
                return String.Empty;
            }
            set
            {
                if(this.Favorite !=null && this.Favorite.Name != value)
                    this.Favorite.Name = value;                    
            }
        }

        public string FavoriteId { get; internal set; }

        public bool IsFolder
        {
            get
            {
                return false;
            }
        }

        public bool HasChildren
        {
            get
            {
                return false;
            }
        }
        
        public IFolder Parent
        {
            get
            {
                return InternalParent;            
            }
        }

        /// <summary>
        /// Favorite which exists under this folder item
        /// </summary>
        public Favorite Favorite
        {
            get
            {
                return _favorite;
            }
            internal set
            {
                _favorite = value;
                if (_favorite != null)
                {
                    Name = _favorite.Name;
                }                 
            }
        }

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

        /// <summary>
        /// Removal goes through the parent's RemoveFavorite, which removes the first item with the
        /// same FavoriteId, not necessarily this exact instance.
        /// </summary>
        public bool Remove()
        {
            using (new Footprint())
            {
                if(InternalParent != null)
                {
                    Log.Verbose("Remove the folder item with name " + Name + " from parent folder with name " + InternalParent.Name);
                    return InternalParent.RemoveFavorite(FavoriteId);
                }
                return false;
            }
        }

        public bool MoveTo(IFolder targetFolder)
        {
            using (new Footprint())
            {
                if (targetFolder == null)
                {
                    return false;
                }

                // Detached before the cast; a target that is not a Folder leaves the item without
                // a parent.
                if (InternalParent != null)
                {
                    InternalParent.Items.Remove(this);
                }

                Folder currentTargetFolder = targetFolder as Folder;
                if (currentTargetFolder != null)
                {
                    InternalParent = currentTargetFolder;
                    // Keeps the reference's folder id in step with the new location so the saved
                    // reference points at the right folder.
                    if (IsReferenced && RefItem != null)
                    {
                        RefItem.FolderId = currentTargetFolder.Uuid;
                    }
                    currentTargetFolder.Items.Add(this);
                    Log.Verbose("Moved folder item " + Name + " to target folder " + targetFolder.Name);
                    return true;
                }
                return false;
            }
        }

        public bool InsertAfter(IFavoriteBaseItem targetItem)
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
                    if (IsReferenced && RefItem != null)
                    {
                        RefItem.FolderId = targetFolder.Uuid;
                    }
                    var index = targetFolder.Items.GetIndex(targetItem);
                    targetFolder.Items.InsertAt(index + 1, this);
                    Log.Verbose("Insert folder item " + Name + " after " + targetItem.Name);
                    return true;
                }
                return false;
            }
        }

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
                    if (IsReferenced && RefItem != null)
                    {
                        RefItem.FolderId = targetFolder.Uuid;
                    }
                    var index = targetFolder.Items.GetIndex(targetItem);
                    targetFolder.Items.InsertAt(index, this);
                    Log.Verbose("Insert folder item " + Name + " before " + targetItem.Name);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Shallow copy: the clone shares the favorite, parent and reference objects.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        internal Folder InternalParent { get; set; }
        internal ReferenceItem RefItem { get; set; }
        internal WebFavorite WebFavItem { get; set; }
        private Favorite _favorite;

        public override string ToString()
        {
            return Name;
        }
    }
}
