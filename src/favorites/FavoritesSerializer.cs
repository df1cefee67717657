/*
 * Writes the favorites model into an XML document as four sibling sections under a caller-supplied
 * parent element: plain favorites, system selections, references and web favorites. Each internal
 * Persist method creates its own section element and appends it to that parent, so the order of
 * the caller's calls sets the section order. Folder trees are written depth-first by recursive
 * helpers. Referenced folders and items are left out of the normal trees and written again in the
 * References section, together with the branch of folders that leads to each item.
 * PersistReferences also reads the shared FavoritesManager.Selections list, not only its
 * arguments.
 */
using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System.Xml;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    internal static class FavoritesSerializer
    {
        /// <summary>
        /// The dictionary keys are ignored; only the values are written, in the dictionary's
        /// enumeration order, and the Favorites element is appended even when no favorite passes
        /// the filter.
        /// </summary>
        internal static void PersistFavorites(Dictionary<string, Favorite> favorites, XmlElement nwbcFavorites, XmlDocument document)
        {
            var favoritesElement = document.CreateElement("Favorites");
            nwbcFavorites.AppendChild(favoritesElement);

            foreach (var favorite in favorites.Values)
            {
                // Unused favorites and system favorites are left out, so they produce no Favorite
                // element.
                if(favorite.IsUsed && !favorite.IsSystemFavorite)
                {
                    var favoriteElement = document.CreateElement("Favorite");
                    favoritesElement.AppendChild(favoriteElement);
                    favoriteElement.SetAttribute("uuid", favorite.Uuid);
                    favoriteElement.SetAttribute("name", favorite.Name);
                    favoriteElement.SetAttribute("nodeId", favorite.NodeId);
                    favoriteElement.SetAttribute("clientType", favorite.CanvasAppType.ToString());
                    favoriteElement.SetAttribute("url", favorite.Url);
                    // Concatenating with an empty string writes the text form of Type.
                    favoriteElement.SetAttribute("type", favorite.Type + "");
                }
            }
        }

        /// <summary>
        /// The first Selection child always describes the current connection and is built from the
        /// main root folder. It is written even when connection is null, in which case it stays
        /// empty. Stored selections that match that connection are skipped afterwards so the same
        /// selection is not written twice.
        /// </summary>
        internal static void PersistSelections(List<Selection> selections, XmlElement nwbcFavorites, XmlDocument document, IFolder root, Connection connection)
        {
            var selectionsElement = document.CreateElement("Selections");
            nwbcFavorites.AppendChild(selectionsElement);

            // This must run before the loop to keep the active selection at the first position
            // under Selections.
            PersistActiveSelection(root, selectionsElement, document, connection);

            foreach (var selection in selections)
            {
                if (!IsActiveSelection(selection, connection))
                {
                    var selectionElement = document.CreateElement("Selection");
                    selectionsElement.AppendChild(selectionElement);
                    selectionElement.SetAttribute("uuid", selection.Uuid);
                    selectionElement.SetAttribute("serviceId", selection.ServiceId);
                    selectionElement.SetAttribute("serviceName", selection.ServiceName);
                    selectionElement.SetAttribute("client", selection.Client);                    
                    selectionElement.SetAttribute("userId", selection.UserId);

                    // The selection's root folder is not written itself; its children go directly
                    // under the Selection element.
                    foreach (IFavoriteBaseItem item in selection.Root.Items)
                    {
                        if (item.IsFolder)
                        {
                            PersistFolder(item as IFolder, selectionElement, document);
                        }
                        else
                        {
                            PersistFolderItem(item as IFolderItem, selectionElement, document);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A selection counts as active only when it is flagged active and its client and hashed
        /// user match the connection, each compared only if set. Without a connection none is.
        /// </summary>
        private static bool IsActiveSelection(Selection selection, Connection connection)
        {
            if (connection == null)
            {
                return false;
            }
            // The user name is lowercased before hashing, so "ABC" and "abc" give the same hash;
            // with no current user the value is null.
            string userId = connection.CurrentUser.IsSet() ? connection.CurrentUser.ToLowerInvariant().Sha512() : null;
            if(selection.ActiveSelection && selection.Client.IsEqualOnlyIfSet(connection.Client) &&
                selection.UserId.IsEqualOnlyIfSet(userId))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Selection element is appended before the null check, so a null connection leaves an
        /// empty Selection element and writes no content.
        /// </summary>
        private static void PersistActiveSelection(IFolder root, XmlElement selectionsElement, XmlDocument document, Connection connection)
        {

            var selectionElement = document.CreateElement("Selection");
            selectionsElement.AppendChild(selectionElement);
            if (connection == null)
            {
                return;
            }
            // When the connection has no landscape service, serviceId falls back to a freshly
            // generated GUID.
            string id = Guid.NewGuid().ToString();
            if (connection.LandscapeService != null)
            {
                id = connection.LandscapeService.GUID;
            }
            // The uuid attribute gets its own new GUID on every save and does not take the
            // serviceId value computed above.
            selectionElement.SetAttribute("uuid", Guid.NewGuid().ToString());
            selectionElement.SetAttribute("serviceId", id);
            selectionElement.SetAttribute("serviceName", connection.Name);
            selectionElement.SetAttribute("client", connection.Client);
            // The userId attribute is omitted when no user is set, in the same way
            // IsActiveSelection treats such a user as null.
            if(connection.CurrentUser.IsSet())
            {
                selectionElement.SetAttribute("userId", connection.CurrentUser.ToLowerInvariant().Sha512());
            }

            foreach (IFavoriteBaseItem item in root.Items)
            {
                if (item.IsFolder)
                {
                    PersistFolder(item as IFolder, selectionElement, document);
                }
                else
                {
                    PersistFolderItem(item as IFolderItem, selectionElement, document);
                }
            }
        }


        /// <summary>
        /// Skipping a referenced folder also drops its whole subtree from this part of the output.
        /// </summary>
        private static void PersistFolder(IFolder folder, XmlElement parentElement, XmlDocument document)
        {             
            if(folder.IsReferenced)
            {
                // References will be saved with the realtion between the item and the folder
                // this is needed to detect location and changes needed for favorites
                return;
            }        
            var folderElement = document.CreateElement("Folder");
            parentElement.AppendChild(folderElement);
            folderElement.SetAttribute("uuid", folder.Uuid);
            folderElement.SetAttribute("name", folder.Name);
            foreach (IFavoriteBaseItem item in folder.Items)
            {
                if (item.IsFolder)
                {
                    PersistFolder(item as IFolder, folderElement, document);
                }
                else
                {
                    PersistFolderItem(item as IFolderItem, folderElement, document);
                }
            }
        }

        /// <summary>
        /// Only the two ids are written; the favorite's own details come from the Favorites
        /// section, where it is stored under the same id.
        /// </summary>
        private static void PersistFolderItem(IFolderItem item, XmlElement parentElement, XmlDocument document)
        {
            if(item.IsReferenced)
            {
                // References will be saved with the realtion between the item and the folder
                // this is needed to detect location and changes needed for favorites
                return;
            }
            var favoriteElement = document.CreateElement("Item");
            parentElement.AppendChild(favoriteElement);
            favoriteElement.SetAttribute("uuid", item.Uuid);
            favoriteElement.SetAttribute("favoriteId", item.FavoriteId);
        }

        /// <summary>
        /// The referenced items of the main tree are written first, then those of every selection
        /// in FavoritesManager.Selections. Each becomes a RefItem element carrying its four ids,
        /// plus a nested Folder branch whenever its folder can still be found.
        /// </summary>
        internal static void PersistReferences(Folder root, XmlElement nwbcFavorites, XmlDocument document)
        {
            var referencesElement = document.CreateElement("References");
            nwbcFavorites.AppendChild(referencesElement);            

            // One list is filled per tree and reused for each of them.
            List<ReferenceItem> lItems = new List<ReferenceItem>();
            GetReferenceItems(root, ref lItems);

            // Save the references of the main favorites

            foreach (var item in lItems)
            {
                var referenceItem = document.CreateElement("RefItem");
                referencesElement.AppendChild(referenceItem);
                referenceItem.SetAttribute("uuid", item.Uuid);
                referenceItem.SetAttribute("favoriteId", item.FavoriteId);
                referenceItem.SetAttribute("folderId", item.FolderId);
                referenceItem.SetAttribute("folderItemId", item.FolderItemId);

                // GetFolder returns null for an empty id, so items collected without a parent
                // (FolderId "") get a RefItem with no Folder child.
                var folder = root.GetFolder(item.FolderId);
                if (folder != null)
                {
                    var folderToPersist = FavoritesManager.GetFolderHierarchy(folder);

                    // Only the folders leading to the referenced item are written below, not the
                    // whole hierarchy.
                    PersistReferenceFolder(folderToPersist, item.FolderItemId, referenceItem, document);
                }
            }

            foreach (var selection in FavoritesManager.Selections)
            {
                // Clearing the list keeps the items of earlier trees from being written again
                // under this selection.
                lItems.Clear();
                GetReferenceItems(selection.Root, ref lItems);

                foreach (var item in lItems)
                {
                    var referenceItem = document.CreateElement("RefItem");
                    referencesElement.AppendChild(referenceItem);
                    referenceItem.SetAttribute("uuid", item.Uuid);
                    referenceItem.SetAttribute("favoriteId", item.FavoriteId);
                    referenceItem.SetAttribute("folderId", item.FolderId);
                    referenceItem.SetAttribute("folderItemId", item.FolderItemId);

                    // The folder is looked up in the selection's own tree, not in the main root.
                    var folder = selection.GetFolder(item.FolderId);
                    if (folder != null)
                    {
                        var folderToPersist = FavoritesManager.GetFolderHierarchy(folder);

                        PersistReferenceFolder(folderToPersist, item.FolderItemId, referenceItem, document);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the folder with its expanded and hidden flags as "True" or "False", then descends
        /// only into subfolders that hold folderItemId somewhere below them. Folder items are never
        /// written here. For example, with A containing B (which holds item X) and C, the call for
        /// A and X writes A and then B, and leaves out C.
        /// </summary>
        private static void PersistReferenceFolder(IFolder folder, string folderItemId, XmlElement parentElement, XmlDocument document)
        {
            var folderElement = document.CreateElement("Folder");
            parentElement.AppendChild(folderElement);
            folderElement.SetAttribute("uuid", folder.Uuid);
            folderElement.SetAttribute("name", folder.Name);
            folderElement.SetAttribute("expanded", folder.Expanded.ToString());
            folderElement.SetAttribute("hidden", folder.Hidden.ToString());
            foreach (IFavoriteBaseItem item in folder.Items)
            {
                if (item.IsFolder)
                {
                    // We need to check, if the folder contains the reference folderItemId
                    // otherwise we can skip this folder

                    Folder folderItem = item as Folder;
                    // Only concrete Folder instances can be checked with ContainsFolderItem; other
                    // IFolder implementations are skipped.
                    if (folderItem != null)
                    {
                        if (folderItem.ContainsFolderItem(folderItemId))
                        {
                            // The sub folder contains the folderItemId as a child 
                            // We are only need to persist this folder
                            PersistReferenceFolder(item as IFolder, folderItemId, folderElement, document);
                        }
                    }
                }               
            }
        }

        /// <summary>
        /// Walks the tree depth-first and appends every referenced non-folder item to the list. An
        /// item's existing RefItem is reused. Otherwise a new ReferenceItem is built from the
        /// item's ids with a fresh Uuid, and it is only added to the list, not stored on the item.
        /// </summary>
        private static void GetReferenceItems(IFolder folder, ref List<ReferenceItem> list)
        {
            // A null folder, for example from a failed cast in the recursive call, ends this
            // branch.
            if (folder == null)
            {
                return;
            }
            foreach (IFavoriteBaseItem item in folder.Items)
            {
                // Referenced folders are not collected, but the else branch still searches inside
                // them.
                if (!item.IsFolder && item.IsReferenced)
                {
                    FolderItem folderItem = item as FolderItem;
                    if (folderItem != null)
                    {
                        ReferenceItem refItem;
                        if (folderItem.RefItem != null)
                        {
                            refItem = folderItem.RefItem;
                        }
                        else
                        {
                            // FolderId is the parent's Uuid, or an empty string when the item has
                            // no parent.
                            refItem = new ReferenceItem
                            {
                                Uuid = Guid.NewGuid().ToString(),
                                FavoriteId = folderItem.FavoriteId,
                                FolderId = ((folderItem.Parent != null) ? folderItem.Parent.Uuid : ""),
                                FolderItemId = folderItem.Uuid,
                            };
                        }
                        list.Add(refItem);
                    }
                }
                else if (item.IsFolder)
                {
                    GetReferenceItems(item as IFolder, ref list);
                }
            }
        }

        /// <summary>
        /// Unlike PersistFolder, nothing is filtered here: referenced entries are written like any
        /// other, and the root itself is not written.
        /// </summary>
        internal static void PersistWebFavorites(Folder root, XmlElement nwbcFavorites, XmlDocument document)
        {
            var webfavElement = document.CreateElement("WebFavorites");
            nwbcFavorites.AppendChild(webfavElement);

            foreach (IFavoriteBaseItem item in root.Items)
            {
                if (item.IsFolder)
                {
                    PersistWebFavFolder(item as IFolder, webfavElement, document);
                }
                else
                {
                    PersistWebFavItem(item as IFolderItem, webfavElement, document);
                }
            }
        }

        /// <summary>
        /// Mirrors PersistFolder without the reference check, nesting Folder elements to the full
        /// depth of the tree.
        /// </summary>
        private static void PersistWebFavFolder(IFolder folder, XmlElement parentElement, XmlDocument document)
        {
            var folderElement = document.CreateElement("Folder");
            parentElement.AppendChild(folderElement);
            folderElement.SetAttribute("uuid", folder.Uuid);
            folderElement.SetAttribute("name", folder.Name);
            foreach (IFavoriteBaseItem item in folder.Items)
            {
                if (item.IsFolder)
                {
                    PersistWebFavFolder(item as IFolder, folderElement, document);
                }
                else
                {
                    PersistWebFavItem(item as IFolderItem, folderElement, document);
                }
            }
         }

        /// <summary>
        /// Only the item and favorite ids are written for each web favorite entry.
        /// </summary>
        private static void PersistWebFavItem(IFolderItem item, XmlElement parentElement, XmlDocument document)
        {
            var webfavItemElement = document.CreateElement("WebFavItem");
            parentElement.AppendChild(webfavItemElement);
            webfavItemElement.SetAttribute("uuid", item.Uuid);
            webfavItemElement.SetAttribute("favoriteId", item.FavoriteId);
        }
    }
}
