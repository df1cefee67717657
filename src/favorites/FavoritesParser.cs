// Parser for nwbcFavorites.xml

using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using System;
using System.Collections.Generic;
using System.Xml;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// FavoritesParser
    ///
    /// Purely static, no fields, no members.
    /// </summary>
    static class FavoritesParser
    {
        /// <summary>
        /// Parses the NwbcFavorites configuration file using the reader that is passed as parameter into
        /// the internal data structures.
        /// </summary>
        /// <param name="reader">The reader reading the NwbcFavorites config file.</param>
        internal static void ParseNwbcFavorites(XmlReader reader, FavoritesManager favManager)
        {
            // Footprint is disposed when the using block ends, so it covers the whole parse and
            // the publishing step.
            using (new Footprint<Ambits.Runtime>())
            {
                favorites = new Dictionary<string, Favorite>();
                List<Selection> selections = new List<Selection>();
                List<ReferenceItem> references = new List<ReferenceItem>();
                Folder webFavorites = null;

                try
                {
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // An empty section, such as <Favorites />, has nothing to parse
                                // and no end tag to stop at.
                                if (reader.IsEmptyElement)
                                {
                                    break;
                                }
                                switch (reader.Name)
                                {
                                    case "Favorites":
                                        // Favorites should come before Selections and WebFavorites
                                        // in the file. Those later sections look items up in the
                                        // favorites dictionary as they parse.
                                        favorites = ParseFavorites(ref reader);
                                        break;
                                    case "Selections":
                                        selections = ParseSelections(ref reader);
                                        break;
                                    case "References":
                                        references = ParseReferences(ref reader);
                                        break;
                                    case "WebFavorites":
                                        webFavorites = ParseWebFavoritesNewFormat(ref reader);
                                        break;
                                }
                                break;
                            case XmlNodeType.Text:
                                break;
                            case XmlNodeType.EndElement:
                                break;
                        }
                    }
                }
                catch (XmlException e)
                {
                    // Parse errors are logged and swallowed. Nothing of a failed parse is
                    // published, so the manager keeps its lists.
                    Log.LogException(e, "Failed to parse NwbcFavorites.xml");
                    return;
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Failed to parse! ");
                    return;
                }

                Log.Verbose("FavoritesParser succeeded.");
                Log.Verbose("    ListOfFavorites contains " + favorites.Count + " favorites");
                Log.Verbose("    Selections contains " + selections.Count + " selections");
                Log.Verbose("    References contains " + references.Count + " references");
                if (webFavorites != null)
                {
                    Log.Verbose("    WebFavorites contains " + webFavorites.Items.Count + " webFavorites");
                }

                // This replaces the manager's lists wholesale. A missing section publishes an
                // empty list, or null for WebFavoritesFolder.
                FavoritesManager.ListOfFavorites = favorites;
                FavoritesManager.Selections = selections;
                FavoritesManager.References = references;
                FavoritesManager.WebFavoritesFolder = webFavorites;
            }
        }


        /// <summary>
        /// Parses all of the Favorites.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        /// <returns>Returns a list of favorites.</returns>
        private static Dictionary<string, Favorite> ParseFavorites(ref XmlReader reader)
        {
            // Dictionary.Add throws on a duplicate uuid. A favorite without a uuid attribute has a
            // null key, which also throws. Either one aborts the whole parse through the caller's
            // catch.
            Dictionary<string, Favorite> favorites = new Dictionary<string, Favorite>();

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "Favorite":
                                Favorite favorite = ParseFavoriteAttributes(ref reader);

                                if (favorite != null)
                                {
                                    favorites.Add(favorite.Uuid, favorite);
                                }
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "Favorites":
                                // Stops at the closing Favorites tag so that the outer reader
                                // continues with the next section.
                                return favorites;
                        }
                        break;
                }
            }

            return favorites;
        }


        /// <summary>
        /// Parses a favorite element and creates an instance of the favorite class.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        /// <returns>Returns the favorite with retrieved data properties from the XML.</returns>
        private static Favorite ParseFavoriteAttributes(ref XmlReader reader)
        {
            // Never returns null, so the null check at the call site never triggers.
            Favorite favorite = new Favorite();

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid": // The Uuid of the favorite.
                        favorite.Uuid = reader.Value;
                        break;
                    case "name": // The name of the favorite.
                        favorite.Name = reader.Value;
                        break;
                    case "nodeId": // The nodeId of the favorite.
                        favorite.NodeId = reader.Value;
                        break;
                    case "url": // The url of the favorite.
                        favorite.Url = reader.Value;
                        break;
                    case "clientType": // Features: client type
                        // Enum.Parse is case-sensitive and throws on an unknown or empty
                        // clientType. The exception escapes to the top-level catch and ends
                        // parsing.
                        favorite.CanvasAppType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType), reader.Value);
                        break;
                    case "type": // The connection type of the favorite.
                        // An empty type becomes the enum default, but an unknown value still
                        // throws.
                        favorite.Type = string.IsNullOrEmpty(reader.Value) ? default(ConnectionType) : (ConnectionType)Enum.Parse(typeof(ConnectionType), reader.Value);
                        break;
                }
            }

            favorite.IsUsed = true;

            return favorite;
        }


        /// <summary>
        /// Parses the selections element.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        /// <returns>Returns a list of selections.</returns>
        private static List<Selection> ParseSelections(ref XmlReader reader)
        {
            List<Selection> result = new List<Selection>();

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "Selection":
                                Selection selection;
                                // IsEmptyElement must be read before the attributes are walked.
                                // After MoveToNextAttribute the reader sits on an attribute node,
                                // where IsEmptyElement is false.
                                bool readContent = !reader.IsEmptyElement;

                                selection = ParseSelectionAttributes(ref reader);

                                // Could not parse the attributes
                                if (selection != null)
                                {
                                    if (readContent)
                                    {
                                        // This is skipped for a self-closing Selection, which has
                                        // no end tag to stop ParseSelection. Without the check the
                                        // loop would swallow following siblings.
                                        ParseSelection(ref reader, ref selection);
                                    }

                                    result.Add(selection);
                                }
                                break;
                        }
                        break;

                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "Selections":
                                return result;
                        }
                        break;
                }
            }

            return result;
        }


        /// <summary>
        /// Parses the selection.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        /// <param name="selection">The selection to parse.</param>
        private static void ParseSelection(ref XmlReader reader, ref Selection selection)
        {
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "Item":
                                FolderItem favoriteItem = ParseFolderItemAttributes(ref reader);

                                // Parsing folder item attributes failed!
                                if (favoriteItem == null || !favorites.ContainsKey(favoriteItem.FavoriteId))
                                {
                                    // This if will omit a favorite if it doesn't exist
                                    continue;
                                }

                                favoriteItem.InternalParent = selection.Root;
                                selection.AddFolderItem(favoriteItem);

                                break;
                            case "Folder":
                                bool readContent = !reader.IsEmptyElement;
                                Folder folder;

                                // Get this folder!
                                folder = ParseFolderAttributes(ref reader);

                                // Parsing folder attributes failed!
                                if (folder != null)
                                {
                                    if (readContent)
                                    {
                                        // Recursively parse contents of the root folder.
                                        ParseFolder(ref reader, ref folder);
                                    }

                                    // Top-level folders of a selection get the selection root as
                                    // parent.
                                    folder.InternalParent = selection.Root;
                                    selection.Root.Items.Add(folder);
                                }

                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            // Only the closing Selection tag ends this loop. Closing Folder tags
                            // are consumed by ParseFolder.
                            case "Selection": // Specifies where the item should be placed. After this element we should stop reading entirely.
                                return;
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// Parse
        /// </summary>
        private static Selection ParseSelectionAttributes(ref XmlReader reader)
        {
            Selection selection = new Selection();

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid":
                        selection.Uuid = reader.Value;
                        break;
                    case "serviceId":
                        selection.ServiceId = reader.Value;
                        break;
                    case "serviceName":
                        selection.ServiceName = reader.Value;
                        break;
                    case "client":
                        selection.Client = reader.Value;
                        break;
                    case "user":
                        selection.User = reader.Value;
                        break;
                    case "userId":
                        selection.UserId = reader.Value;
                        break;
                    default:
                        break;
                }
            }

            // This is done because when the user id is empty, we need to set it to the hash value of the user.
            // If this wasn't done selections wouldn't be shown.
            if (selection.User.IsSet() && !selection.UserId.IsSet())
            {
                // The lowercased user name is hashed, so a user name that differs only in case
                // produces the same UserId.
                selection.UserId = selection.User.ToLowerInvariant().Sha512();
            }

            return selection;
        }


        /// <summary>
        /// Parses a folder.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        /// <param name="folder">The folder to parse.</param>
        private static void ParseFolder(ref XmlReader reader, ref Folder folder)
        {
            // Recurses once per nested Folder. The first closing Folder tag reached belongs to
            // this folder, because nested folders consume their own end tags.
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "Item":
                                FolderItem folderItem = ParseFolderItemAttributes(ref reader);

                                if (folderItem != null)
                                {
                                    // Unlike selection items, folder items are kept even when
                                    // their favoriteId is unknown.
                                    folderItem.InternalParent = folder;
                                    folder.Items.Add(folderItem);
                                }

                                break;
                            case "Folder":
                                // We need to determine if we're on a shortForm element or standalone element.
                                bool readContent = !reader.IsEmptyElement;
                                Folder _folder;

                                _folder = ParseFolderAttributes(ref reader);

                                // Could not parse the attributes
                                if (_folder != null)
                                {
                                    if (readContent)
                                    {
                                        ParseFolder(ref reader, ref _folder);
                                    }

                                    _folder.InternalParent = folder;
                                    folder.Items.Add(_folder);
                                }

                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "Folder":
                                return;
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// Parses folder element attributes.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        /// <returns>returns the newly created folder.</returns>
        private static Folder ParseFolderAttributes(ref XmlReader reader)
        {
            // Never returns null. Missing attributes leave Uuid and Name null and the flags at
            // their defaults.
            Folder folder = new Folder();

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid":
                        folder.Uuid = reader.Value;
                        break;
                    case "name":
                        folder.Name = reader.Value;
                        break;
                    case "expanded":
                        folder.Expanded = ConvertToBool(reader.Value);
                        break;
                    case "hidden":
                        folder.Hidden = ConvertToBool(reader.Value);
                        break;
                }
            }

            return folder;
        }


        /// <summary>
        /// Convert string to boolean
        /// </summary>
        /// <param name="value">
        /// string value which is processed, i.e. got converted
        /// </param>
        /// <returns>
        /// converted true / false
        /// </returns>
        public static bool ConvertToBool(string value)
        {
            // Accepts "true" in any case, or "1". Anything else is false, and null throws.
            if (value.ToLowerInvariant().Equals("true") || value.ToLowerInvariant().Equals("1"))
                return true;
            else
                return false;
        }


        /// <summary>
        /// Parses Folder Item element attributes.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        /// <returns>Returns the newly created FolderItem containing attributes 'uuid', 'favoriteId'.</returns>
        private static FolderItem ParseFolderItemAttributes(ref XmlReader reader)
        {
            // Never returns null. A missing favoriteId leaves FavoriteId null.
            FolderItem folderItem = new FolderItem();

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid":
                        folderItem.Uuid = reader.Value;
                        break;
                    case "favoriteId": // This is the uuid of the favorite stored in a different element.
                        folderItem.FavoriteId = reader.Value;
                        break;
                }
            }

            return folderItem;
        }


        /// <summary>
        /// Parses a list of references.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        private static List<ReferenceItem> ParseReferences(ref XmlReader reader)
        {
            List<ReferenceItem> result = new List<ReferenceItem>();

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "RefItem":
                                ReferenceItem referenceItem;
                                bool readContent = !reader.IsEmptyElement;

                                referenceItem = ParseRefItemAttributes(ref reader);

                                // Could not parse the attributes
                                if (referenceItem != null)
                                {
                                    if (readContent)
                                    {
                                        // Each RefItem with content gets exactly one wrapper
                                        // folder. Its fields are filled from the first Folder
                                        // element found inside.
                                        Folder folder = new Folder();
                                        folder.InternalParent = null; // References always have a null parent.
                                        ParseReferenceFolder(ref reader, ref folder);
                                        referenceItem.Folders.Add(folder);
                                    }

                                    result.Add(referenceItem);
                                }
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "References":
                                return result;
                        }
                        break;
                }
            }

            return result;
        }


        /// <summary>
        /// Parse the ReferenceItem attributes. This is a poorly named meta class that simply specifies where a folder will be referenced.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        /// <returns>Returns a reference item that specifies the location (via id's) that a folder reference will be placed.</returns>
        private static ReferenceItem ParseRefItemAttributes(ref XmlReader reader)
        {
            ReferenceItem refItem = new ReferenceItem();

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid":
                        refItem.Uuid = reader.Value;
                        break;
                    case "favoriteId":
                        refItem.FavoriteId = reader.Value;
                        break;
                    case "folderId":
                        refItem.FolderId = reader.Value;
                        break;
                    case "folderItemId":
                        refItem.FolderItemId = reader.Value;
                        break;
                }
            }

            return refItem;
        }


        /// <summary>
        /// Parses a reference folder taken from the Folders element in the element. These folders will be references which are placed in
        /// the location specified by the refitem 'folderId'.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        /// <param name="folder">The folder to parse.</param>
        private static void ParseReferenceFolder(ref XmlReader reader, ref Folder folder)
        {
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "Folder":
                                bool readContent = !reader.IsEmptyElement;
                                Folder _folder;

                                _folder = ParseFolderAttributes(ref reader);

                                // Could not parse the attributes
                                if (folder != null && _folder != null)
                                {
                                    // Each nested Folder overwrites these fields on the same
                                    // wrapper. With siblings, the last one's attributes win.
                                    folder.Uuid = _folder.Uuid;
                                    folder.Name = _folder.Name;
                                    folder.Hidden = _folder.Hidden;
                                    folder.Expanded = _folder.Expanded;

                                    if (readContent)
                                    {
                                        // Nested content goes into a fresh child folder. Reference
                                        // trees therefore hold folders only, and Item elements
                                        // inside are ignored.
                                        Folder folder2 = new Folder();
                                        folder2.InternalParent = folder;
                                        ParseReferenceFolder(ref reader, ref folder2);
                                        folder.Items.Add(folder2);
                                    }
                                }
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "Folder":
                            // A closing RefItem also ends the loop, which protects against a
                            // reference with no Folder element.
                            case "RefItem":
                                return;
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// Parses Web Fav item element attributes.
        /// </summary>
        /// <param name="reader">Where we're reading data from.</param>
        /// <returns>Returns the newly created WebFavorite containing attributes 'uuid', 'favoriteId', 'folderId' and 'folderItemId'.</returns>
        private static WebFavorite ParseWebFavItemAttributes(ref XmlReader reader)
        {
            // Never returns null. Missing attributes stay null.
            WebFavorite refItem = new WebFavorite();

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid":
                        refItem.Uuid = reader.Value;
                        break;
                    case "favoriteId":
                        refItem.FavoriteId = reader.Value;
                        break;
                    case "folderId":
                        refItem.FolderId = reader.Value;
                        break;
                    case "folderItemId":
                        refItem.FolderItemId = reader.Value;
                        break;
                }
            }

            return refItem;
        }


        /// <summary>
        /// Parses a web fav folder taken from the WebFavorites element in the element.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        /// <param name="folder">The folder to parse.</param>
        private static void ParseWebFavFolder(ref XmlReader reader, ref Folder folder)
        {
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "WebFavItem":
                                FolderItem folderItem = new FolderItem();
                                WebFavorite webFavorite = ParseWebFavItemAttributes(ref reader);
                                // A web favorite whose favorite is not loaded is skipped, as
                                // selections skip such items.
                                if (webFavorite.FavoriteId == null || !favorites.ContainsKey(webFavorite.FavoriteId))
                                {
                                    break;
                                }

                                folderItem.Uuid = webFavorite.Uuid;
                                folderItem.WebFavItem = webFavorite;
                                folderItem.FavoriteId = webFavorite.FavoriteId;
                                folderItem.Favorite = favorites[webFavorite.FavoriteId];
                                folderItem.IsWebFavorite = true;

                                folderItem.InternalParent = folder;
                                folder.Items.Add(folderItem);

                                break;
                            case "Folder":
                                // We need to determine if we're on a shortForm element or standalone element.
                                bool readContent = !reader.IsEmptyElement;
                                Folder _folder;

                                _folder = ParseFolderAttributes(ref reader);

                                // Could not parse the attributes
                                if (_folder != null)
                                {
                                    _folder.IsWebFavorite = true;

                                    if (readContent)
                                    {
                                        ParseWebFavFolder(ref reader, ref _folder);
                                    }

                                    _folder.InternalParent = folder;
                                    folder.Items.Add(_folder);
                                }

                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            // The first closing Folder tag ends this folder. Nested ones have
                            // already been consumed by the recursive call.
                            case "Folder":
                                return;
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// Parses all of the WebFavorites.
        /// </summary>
        /// <param name="reader">The config file reader.</param>
        /// <returns>Returns the root Folder that contains all web favorites.</returns>
        private static Folder ParseWebFavoritesNewFormat(ref XmlReader reader)
        {
            // We will put all web favorites into a dummy Folder object.
            Folder rootFolder = new Folder();

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "WebFavItem":
                                FolderItem folderItem = new FolderItem();
                                WebFavorite itemWebFavorite = ParseWebFavItemAttributes(ref reader);
                                // A web favorite whose favorite is not loaded is skipped, as
                                // selections skip such items.
                                if (itemWebFavorite.FavoriteId == null || !favorites.ContainsKey(itemWebFavorite.FavoriteId))
                                {
                                    break;
                                }

                                folderItem.WebFavItem = itemWebFavorite;
                                folderItem.Uuid = itemWebFavorite.Uuid;
                                folderItem.Favorite = favorites[itemWebFavorite.FavoriteId];
                                folderItem.FavoriteId = itemWebFavorite.FavoriteId;
                                folderItem.IsWebFavorite = true;

                                folderItem.InternalParent = rootFolder;
                                rootFolder.Items.Add(folderItem);

                                break;
                            case "Folder":
                                // We need to determine if we're on a shortForm element or standalone element.
                                bool readContent = !reader.IsEmptyElement;
                                Folder folder;

                                folder = ParseFolderAttributes(ref reader);

                                // Could not parse the attributes
                                if (folder != null)
                                {
                                    folder.IsWebFavorite = true;

                                    // Unlike the other parsers, the parent is set before the
                                    // contents are parsed. The order does not change the result.
                                    folder.InternalParent = rootFolder;
                                    if (readContent)
                                    {
                                        ParseWebFavFolder(ref reader, ref folder);
                                    }

                                    rootFolder.Items.Add(folder);
                                }
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "WebFavorites":
                                return rootFolder;
                        }
                        break;
                }
            }

            return rootFolder;
        }


        //
        // FIELDS
        //

        /// <summary>
        /// Internal structure for favorites when it is imported.
        /// This data structure is merged into the favManager when all favorites are parsed.
        /// </summary>
        static Dictionary<string, Favorite> favorites = new Dictionary<string, Favorite>();
    }
}
