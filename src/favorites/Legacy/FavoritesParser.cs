/*
 * Reads a favorites XML document forward-only with an XmlReader and hands the results to
 * FavoritesConverter: a dictionary of favorites keyed by id, a list of selections, a list of
 * reference items and a web favorites folder tree. ParseNwbcFavorites walks the document and, on
 * each non-empty section element, passes the reader to a section parser. That parser consumes
 * nodes up to the section's own end tag and returns, so the outer loop resumes after the section.
 * Nested folders are read by recursive calls, each of which stops at the end tag of its own
 * element. The static favorites dictionary is shared state: ParseFavorites fills it, and the
 * selection and web favorites parsers look up favoriteId values in it to decide which items to
 * keep.
 */
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using System;
using System.Collections.Generic;
using System.Xml;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Legacy
{
    /// <summary>
    /// The class <see cref="FavoritesParser"/> is used to parse <code>NwbcFavorites.xml</code>.
    /// </summary>
    static class FavoritesParser
    {
        #region Static members

        /// <summary>
        /// This method parses the NwbcFavorites.xml.
        /// </summary>
        /// <param name="reader">XmlReader used to parse the file.</param>
        internal static void ParseNwbcFavorites(XmlReader reader)
        {
            // The whole parse runs inside a Footprint scope, which the using statement disposes
            // when the method leaves, also after a caught exception.
            using (new Footprint<Ambits.Runtime>())
            {
                // Selections and references start as empty lists, so the counts logged and the
                // values handed on below are never null when a section is missing or self-closing.
                List<Selection> tmpSelections = new List<Selection>();
                List<ReferenceItem> tmpReferences = new List<ReferenceItem>();
                // The web favorites folder stays null unless a non-empty WebFavorites element is
                // read, which is why the log step below checks it before reading Items.
                Folder tmpWebFavorites = null;

                try
                {
                    // Read visits every node in document order. Elements that match none of the
                    // section names, such as an enclosing root element, are simply stepped into,
                    // so the sections are found at any depth.
                    while (reader.Read())
                    {
                        // Only start tags are acted on here; text, comments and end tags are
                        // passed over, since each section parser consumes its own section's end
                        // tag.
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.
                                // An empty section, such as <Selections/>, has nothing to parse
                                // and no end tag to stop at.
                                if (reader.IsEmptyElement)
                                {
                                    break;
                                }
                                // Each section parser gets the reader on the section's start tag
                                // and returns after that section's end tag, so this loop continues
                                // with the following node. A section that appears twice replaces
                                // the earlier result.
                                switch (reader.Name)
                                {
                                    case "Favorites":
                                        // ParseFavorites replaces the shared static field.
                                        // Selection items and web favorite items are kept only
                                        // when their favoriteId is already in that dictionary, so
                                        // the Favorites section must come before Selections and
                                        // WebFavorites in the document for their items to be kept.
                                        favorites = ParseFavorites(reader);
                                        break;
                                    case "Selections":
                                        tmpSelections = ParseSelections(reader);
                                        break;
                                    case "References":
                                        tmpReferences = ParseReferences(reader);
                                        break;
                                    case "WebFavorites":
                                        // This is the only place tmpWebFavorites becomes non-null.
                                        tmpWebFavorites = ParseWebFavoritesNewFormat(reader);
                                        break;
                                }

                                break;
                        }
                    }
                }
                catch (XmlException ex)
                {
                    // Exceptions are logged and not rethrown. Sections parsed before the failing
                    // node keep their results, and the steps below still run, so
                    // FavoritesConverter receives whatever was read up to that point.
                    Log.LogException(ex, "Failed to parse NwbcFavorites.xml");
                }
                catch (Exception ex)
                {
                    // Other exceptions land here, for example ArgumentException from a duplicate
                    // favorite uuid or from an unknown enum name in a clientType or type
                    // attribute.
                    Log.LogException(ex, "Failed to parse! ");
                }

                Log.Verbose("FavoritesParser succeeded.");
                // favorites is non-null here because the field starts as an empty dictionary and
                // ParseFavorites always returns a dictionary.
                Log.Verbose("    ListOfFavorites contains " + favorites.Count + " favorites");
                Log.Verbose("    Selections contains " + tmpSelections.Count + " selections");
                Log.Verbose("    References contains " + tmpReferences.Count + " references");
                if (tmpWebFavorites != null)
                {
                    Log.Verbose("    WebFavorites contains " + tmpWebFavorites.Items.Count + " webFavorites");
                }

                // These assignments follow the try block, so they run whether or not parsing
                // failed; WebFavoritesFolder is null when no non-empty WebFavorites element was
                // read.
                FavoritesConverter.ListOfFavorites = favorites;
                FavoritesConverter.Selections = tmpSelections;
                FavoritesConverter.References = tmpReferences;
                FavoritesConverter.WebFavoritesFolder = tmpWebFavorites;
            }
        }

        /// <summary>
        /// This method parses all favorites.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <returns>List of favorites.</returns>
        internal static Dictionary<string, Favorite> ParseFavorites(XmlReader reader)
        {
            // A new dictionary is built on each call, so the caller's assignment replaces the
            // earlier favorites rather than merging with them.
            Dictionary<string, Favorite> tmpFavorites = new Dictionary<string, Favorite>();

            // The loop runs until the Favorites end tag. A Favorite element's own end tag, and any
            // other element inside the section, fall through both switches unchanged.
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name.ToString())
                        {
                            case "Favorite":

                                // The attribute helper leaves the reader on the element's last
                                // attribute; the next Read then moves on to the node after that
                                // start tag.
                                Favorite tmpFavorite = ParseFavoriteAttributes(reader);

                                if (tmpFavorite != null)
                                {
                                    // Dictionary.Add throws ArgumentException on a repeated Id and
                                    // ArgumentNullException on a null key. Neither is caught here,
                                    // so a duplicate uuid ends the whole parse in the caller's
                                    // catch block.
                                    tmpFavorites.Add(tmpFavorite.Id, tmpFavorite);
                                }

                                break;
                        }

                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name.ToString())
                        {
                            case "Favorites":
                                return tmpFavorites;
                        }

                        break;
                }
            }

            // Reached only when Read runs out of nodes before a Favorites end tag is seen.
            return tmpFavorites;
        }

        /// <summary>
        /// This method parses all attributes of favorites.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <returns>Favorite parameter.</returns>
        private static Favorite ParseFavoriteAttributes(XmlReader reader)
        {
            // Properties whose attribute is absent keep whatever default the Favorite constructor
            // gives them.
            Favorite tmpFavorite = new Favorite();

            // MoveToNextAttribute visits each attribute once in document order; unknown attribute
            // names are ignored.
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid":
                        tmpFavorite.Id = reader.Value;
                        break;
                    case "name":
                        tmpFavorite.Name = reader.Value;
                        break;
                    case "nodeId":
                        tmpFavorite.NodeId = reader.Value;
                        break;
                    case "url":
                        tmpFavorite.Url = reader.Value;
                        break;
                    case "clientType":
                        // Enum.Parse is case-sensitive here and throws ArgumentException for a
                        // name that is not a CanvasAppType member, which aborts the whole parse
                        // through the caller's catch. A numeric string is accepted as the
                        // underlying value.
                        tmpFavorite.CanvasAppType = (CanvasAppType)Enum.Parse(typeof(CanvasAppType), reader.Value);
                        break;
                    case "type":
                        // An empty type attribute maps to ConnectionType.Transaction. A missing
                        // one leaves Type at its default, and any other text goes through
                        // Enum.Parse with the same failure behaviour as clientType.
                        tmpFavorite.Type = (string.IsNullOrEmpty(reader.Value))
                                           ? ConnectionType.Transaction
                                           : (ConnectionType)Enum.Parse(typeof(ConnectionType), reader.Value);
                        break;
                }
            }

            // Every favorite read from the document is marked as used, whatever its attributes.
            tmpFavorite.IsUsed = true;

            return tmpFavorite;
        }

        /// <summary>
        /// This method parses all <code>Selections</code>.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <returns>List of <code>Selections</code>.</returns>
        private static List<Selection> ParseSelections(XmlReader reader)
        {
            List<Selection> tmpSelections = new List<Selection>();

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "Selection":
                                // The flag is true when the element has content, that is, when it
                                // is not self-closing. It must be taken before the attribute
                                // helper runs, because IsEmptyElement reports false once the
                                // reader sits on an attribute. Read later, a self-closing
                                // Selection would be sent into ParseSelection, which would then
                                // consume following siblings up to some later Selection end tag.
                                bool tmpIsEmptyElement = !reader.IsEmptyElement;
                                // import is false, so the uuid stored in the document is kept.
                                Selection tmpSelection = ParseSelectionAttributes(reader, false);

                                if (tmpSelection != null)
                                {
                                    if (tmpIsEmptyElement)
                                    {
                                        ParseSelection(reader, ref tmpSelection);
                                    }

                                    // A Selection is added whether or not it had content; a
                                    // self-closing one carries only its attributes.
                                    tmpSelections.Add(tmpSelection);
                                }

                                break;
                        }

                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "Selections":
                                return tmpSelections;
                        }

                        break;
                }
            }

            return tmpSelections;
        }

        /// <summary>
        /// This method parses the actual <code>Selections</code>.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <param name="selection">Selection to be parsed.</param>
        private static void ParseSelection(XmlReader reader, ref Selection selection)
        {
            // Items and folders found directly in a Selection are attached to selection.Root. The
            // loop stops at the Selection end tag, because the end tags of nested non-empty
            // folders are consumed inside ParseFolder.
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "Item":
                                // Only uuid and favoriteId are read. The Favorite object is not
                                // linked here, so the item's Name reads as empty until Favorite is
                                // assigned.
                                FolderItem tmpFolderItem = ParseFolderItemAttributes(reader, false);
                                
                                // An item whose favoriteId is not a key of the shared favorites
                                // dictionary is dropped. An Item with no favoriteId attribute
                                // leaves FavoriteId null, and ContainsKey then throws
                                // ArgumentNullException, which ends the whole parse. Items inside
                                // nested folders are added by ParseFolder without this lookup.
                                if (tmpFolderItem != null && favorites.ContainsKey(tmpFolderItem.FavoriteId))
                                {
                                    tmpFolderItem.InternalParent = selection.Root;
                                    selection.AddFolderItem(tmpFolderItem);                                
                                }

                                break;
                            case "Folder":
                                // The same has-content flag as in ParseSelections, taken before
                                // the attributes are read for the same reason.
                                bool tmpIsEmptyElement = !reader.IsEmptyElement;
                                Folder tmpFolder = ParseFolderAttributes(reader);

                                if (tmpFolder != null)
                                {
                                    if (tmpIsEmptyElement)
                                    {
                                        ParseFolder(reader, ref tmpFolder);
                                    }

                                    // Nested folders go straight into selection.Root.Items, while
                                    // items go through selection.AddFolderItem; both get
                                    // selection.Root as their parent.
                                    tmpFolder.InternalParent = selection.Root;
                                    selection.Root.Items.Add(tmpFolder);
                                }

                                break;
                        }

                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "Selection":
                                return;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// This method parses all <code>Selection</code> attributes.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <param name="import">If this is set the Uuid will be re-generated.</param>
        /// <returns><see cref="Selection"/>.</returns>
        internal static Selection ParseSelectionAttributes(XmlReader reader, bool import)
        {
            Selection selection = new Selection();

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid":
                        selection.Uuid = (import) ? Guid.NewGuid().ToString() : reader.Value;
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
                    case "url":
                        selection.Url = reader.Value;
                        break;
                    case "userId":
                        if (import && reader.Value.Equals("BusinessClientExport"))
                        {
                            selection.UserId = RuntimeServices.Connections.ActiveConnection.CurrentUser.ToLowerInvariant().Sha512();
                        }
                        else
                        {
                            selection.UserId = reader.Value;
                        }
                        break;
                }
            }

            if (selection.User.IsSet() && !selection.UserId.IsSet())
            {
                selection.UserId = selection.User.ToLowerInvariant().Sha512();
            }

            return selection;
        }

        /// <summary>
        /// This method parses the <see cref="Folder"/>.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <param name="folder"><see cref="Folder"/>.</param>
        private static void ParseFolder(XmlReader reader, ref Folder folder)
        {
            // Each recursive call fills the folder whose start tag was just read. It returns at
            // the first Folder end tag it sees, which is its own, because nested non-empty folders
            // consume their end tags in their own calls and self-closing ones have none.
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "Item":
                                // Items at this level are added without checking favoriteId
                                // against the favorites dictionary.
                                FolderItem tmpFolderItem = ParseFolderItemAttributes(reader, false);
                                
                                if (tmpFolderItem != null)
                                {                                
                                    tmpFolderItem.InternalParent = folder;
                                    folder.Items.Add(tmpFolderItem);
                                }

                                break;
                            case "Folder":
                                // The flag must be read before the attributes, as in
                                // ParseSelections; otherwise a self-closing subfolder would make
                                // the recursive call swallow this folder's end tag.
                                bool tmpIsEmptyElement = !reader.IsEmptyElement;
                                Folder tmpFolder = ParseFolderAttributes(reader);

                                if (tmpFolder != null)
                                {
                                    if (tmpIsEmptyElement)
                                    {
                                        ParseFolder(reader, ref tmpFolder);
                                    }

                                    tmpFolder.InternalParent = folder;
                                    folder.Items.Add(tmpFolder);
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
        /// This method parses all <see cref="Folder"/> attributes.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <param name="import">If this is set the Uuid will be re-generated.</param>
        /// <returns><see cref="Folder"/>.</returns>
        internal static Folder ParseFolderAttributes(XmlReader reader, bool import = false)
        {
            // When an attribute is absent, Uuid and Name stay null and Expanded and Hidden stay
            // false, as the Folder constructor only creates Items.
            Folder folder = new Folder();

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid":
                        // With import true, each call yields a fresh GUID string, so an imported
                        // tree gets new folder ids. Every caller in this file passes false or
                        // relies on the default.
                        folder.Uuid = (import) ? Guid.NewGuid().ToString() : reader.Value;
                        break;
                    case "name":
                        folder.Name = reader.Value;
                        break;
                    case "expanded":
                        // Expanded and Hidden accept "true" in any letter case or "1"; see
                        // ConvertToBool.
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
        /// This method converts the string <code>value</code> to a boolean value.
        /// </summary>
        /// <param name="value">String value.</param>
        /// <returns>True if successful else False.</returns>
        public static bool ConvertToBool(string value)
        {
            // We need to convert the value to lower case to get a proper comparison.
            if (value.ToLowerInvariant().Equals("true") || value.ToLowerInvariant().Equals("1"))
            {
                return true;
            }

            // Any other text gives false. For example, "TRUE" and "1" give true, while "yes", "0"
            // and an empty string give false.
            return false;
        }

        /// <summary>
        /// This methods parses the <see cref="FolderItem"/> attributes
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <param name="import">If this is set the Uuid will be re-generated.</param>
        /// <returns><see cref="FolderItem"/>.</returns>
        internal static FolderItem ParseFolderItemAttributes(XmlReader reader, bool import)
        {
            // Only uuid and favoriteId are read, and FavoriteId stays null when its attribute is
            // absent.
            FolderItem tmpFolderItem = new FolderItem();

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid":
                        // import true replaces the stored uuid with a new GUID; every call in this
                        // file passes false.
                        tmpFolderItem.Uuid = (import) ? Guid.NewGuid().ToString() : reader.Value;
                        break;
                    case "favoriteId":
                        tmpFolderItem.FavoriteId = reader.Value;
                        break;
                }
            }

            return tmpFolderItem;
        }

        /// <summary>
        /// Initialised empty, so lookups work even before any Favorites section is read.
        /// ParseNwbcFavorites replaces it whenever a non-empty Favorites element is parsed, and the
        /// selection and web favorites parsers read it. Being static, its contents outlive a single
        /// ParseNwbcFavorites call.
        /// </summary>
        private static Dictionary<string, Favorite> favorites = new Dictionary<string, Favorite>();

        /// <summary>
        /// This method parses all references.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <returns>List of references.</returns>
        private static List<ReferenceItem> ParseReferences(XmlReader reader)
        {
            List<ReferenceItem> tmpReferences = new List<ReferenceItem>();

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "RefItem":
                                // The has-content flag is taken before the attributes are read,
                                // for the same reason as in ParseSelections.
                                bool tmpIsEmptyElement = !reader.IsEmptyElement;
                                ReferenceItem tmpRefItem = ParseRefItemAttributes(reader);

                                if (tmpRefItem != null)
                                {
                                    if (tmpIsEmptyElement)
                                    {
                                        // A non-empty RefItem gets one fresh top-level folder with
                                        // no parent, which ParseReferenceFolder fills from the
                                        // Folder elements inside. If no Folder element is inside,
                                        // the folder is still added, with no name or uuid.
                                        Folder tmpFolder = new Folder { InternalParent = null };
                                        ParseReferenceFolder(reader, ref tmpFolder);
                                        tmpRefItem.Folders.Add(tmpFolder);
                                    }

                                    // A RefItem is added whether or not it had content.
                                    tmpReferences.Add(tmpRefItem);
                                }

                                break;
                        }

                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "References":
                                return tmpReferences;
                        }

                        break;
                }
            }

            return tmpReferences;
        }

        /// <summary>
        /// This method parses the <code>RefItem</code> attributes.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <returns>Reference item parameter.</returns>
        private static ReferenceItem ParseRefItemAttributes(XmlReader reader)
        {
            // Unlike the other attribute helpers, this one has no import flag, so the stored uuid
            // is always kept.
            ReferenceItem tmpReferenceItem = new ReferenceItem();

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid":
                        tmpReferenceItem.Uuid = reader.Value;
                        break;
                    case "favoriteId":
                        tmpReferenceItem.FavoriteId = reader.Value;
                        break;
                    case "folderId":
                        tmpReferenceItem.FolderId = reader.Value;
                        break;
                    case "folderItemId":
                        tmpReferenceItem.FolderItemId = reader.Value;
                        break;
                }
            }

            return tmpReferenceItem;
        }

        /// <summary>
        /// This method parses the references part of references.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <param name="folder">Folder.</param>
        private static void ParseReferenceFolder(XmlReader reader, ref Folder folder)
        {
            // Each call copies the attributes of the Folder elements it meets into folder and, for
            // a non-empty one, recurses into a new child. Trace for <RefItem><Folder
            // uuid="A"><Folder uuid="B"/></Folder></RefItem>: the first call copies A and starts a
            // child call, which copies B, then meets A's end tag and returns. The child is added
            // under the first folder, and the first call returns at the RefItem end tag, giving
            // folder A containing folder B.
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "Folder":
                                bool tmpIsEmptyElement = !reader.IsEmptyElement;
                                Folder tmpFolder = ParseFolderAttributes(reader);

                                if (folder != null && tmpFolder != null)
                                {
                                    // Sibling Folder elements read in the same call copy into this
                                    // same object, so the last one's attributes win, while each
                                    // non-empty sibling adds its own child folder.
                                    folder.Uuid = tmpFolder.Uuid;
                                    folder.Name = tmpFolder.Name;
                                    folder.Hidden = tmpFolder.Hidden;
                                    folder.Expanded = tmpFolder.Expanded;

                                    if (tmpIsEmptyElement)
                                    {
                                        // The child's parent is set before the recursive fill, and
                                        // the child is added to folder.Items only after that call
                                        // returns.
                                        Folder tmpSubFolder = new Folder { InternalParent = folder };
                                        ParseReferenceFolder(reader, ref tmpSubFolder);
                                        folder.Items.Add(tmpSubFolder);
                                    }
                                }

                                break;
                        }

                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "Folder":
                            // The outermost call meets the RefItem end tag rather than a Folder
                            // end tag, so stopping there keeps it from reading on into the next
                            // RefItem.
                            case "RefItem":
                                return;
                        }

                        break;
                }
            }
        }
        
        /// <summary>
        /// This method parses the <code>WebFavorite</code> attributes.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <param name="import">If this is set the Uuid will be re-generated.</param>
        /// <returns><see cref="WebFavorite"/>.</returns>
        internal static WebFavorite ParseWebFavItemAttributes(XmlReader reader, bool import)
        {
            // As with the other helpers, import true gives a new GUID uuid; the parsers in this
            // file pass false.
            WebFavorite tmpWebFavItem = new WebFavorite();

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "uuid":
                        tmpWebFavItem.Uuid = (import) ? Guid.NewGuid().ToString() : reader.Value;
                        break;
                    case "favoriteId":
                        tmpWebFavItem.FavoriteId = reader.Value;
                        break;
                    case "folderId":
                        tmpWebFavItem.FolderId = reader.Value;
                        break;
                    case "folderItemId":
                        tmpWebFavItem.FolderItemId = reader.Value;
                        break;
                }
            }

            return tmpWebFavItem;
        }
       
        /// <summary>
        /// This method parses the <see cref="WebFavorite"/> <see cref="Folder"/>.
        /// </summary>
        /// <param name="reader">XmlReader.</param>
        /// <param name="folder"><see cref="Folder"/>.</param>
        private static void ParseWebFavFolder(XmlReader reader, ref Folder folder)
        {
            // Same recursion shape as ParseFolder, but items come from WebFavItem elements and
            // every item and folder created here is tagged with the WebFavorites root type.
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "WebFavItem":
                                {
                                    FolderItem folderItem = new FolderItem();
                                    WebFavorite webFavItem = ParseWebFavItemAttributes(reader, false);
                                    // A web favorite whose favorite is not loaded is skipped, as
                                    // selections skip such items.
                                    if (webFavItem.FavoriteId == null || !favorites.ContainsKey(webFavItem.FavoriteId))
                                    {
                                        // This break leaves only the inner switch; the loop then
                                        // reads the next node, so a skipped item does not end the
                                        // folder.
                                        break;
                                    }
                                    // The folder item reuses the web favorite's uuid, so both
                                    // carry the same id.
                                    folderItem.Uuid = webFavItem.Uuid;
                                    folderItem.WebFavItem = webFavItem;
                                    folderItem.FavoriteId = webFavItem.FavoriteId;                                    
                                    // Assigning Favorite also runs its setter, which writes the
                                    // favorite's name back through Name. Because the value is
                                    // equal, the favorite is left unchanged.
                                    folderItem.Favorite = favorites[webFavItem.FavoriteId];
                                    folderItem.RootType = FavoritesRootType.WebFavorites;                                        
                                    folderItem.InternalParent = folder;
                                    folder.Items.Add(folderItem);
                                }
                                break;
                            case "Folder":
                                // The has-content flag is read before the attributes so that a
                                // self-closing folder is not given a recursive call.
                                bool tmpIsEmptyElement = !reader.IsEmptyElement;
                                Folder tmpFolder = ParseFolderAttributes(reader);

                                if (tmpFolder != null)
                                {
                                    tmpFolder.RootType = FavoritesRootType.WebFavorites;
                                    if (tmpIsEmptyElement)
                                    {
                                        ParseWebFavFolder(reader, ref tmpFolder);
                                    }

                                    tmpFolder.InternalParent = folder;
                                    folder.Items.Add(tmpFolder);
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
        /// This methods parses the web favorites of the NwbcFavorites.xml file 
        /// in the new file format.
        /// </summary>
        /// <returns>Parsed web favorites <see cref="Folder"/>.</returns>
        private static Folder ParseWebFavoritesNewFormat(XmlReader reader)
        {
            // The returned root is a plain Folder with default properties; its direct children are
            // tagged WebFavorites and get it as their parent.
            Folder tmpWebFavorites = new Folder();

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (reader.Name)
                        {
                            case "WebFavItem":
                                {
                                    FolderItem folderItem = new FolderItem();
                                    // A missing or unknown favoriteId drops the item, with a null
                                    // check before the lookup so ContainsKey is never given null.
                                    WebFavorite webFavItem = ParseWebFavItemAttributes(reader, false);
                                    // A web favorite whose favorite is not loaded is skipped, as
                                    // selections skip such items.
                                    if (webFavItem.FavoriteId == null || !favorites.ContainsKey(webFavItem.FavoriteId))
                                    {
                                        break;
                                    }
                                    folderItem.WebFavItem = webFavItem;
                                    folderItem.Uuid = webFavItem.Uuid;
                                    folderItem.Favorite = favorites[webFavItem.FavoriteId];
                                    folderItem.FavoriteId = webFavItem.FavoriteId;
                                    folderItem.RootType = FavoritesRootType.WebFavorites;
                                    folderItem.InternalParent = tmpWebFavorites;
                                    tmpWebFavorites.Items.Add(folderItem);
                                }

                            // Closes the WebFavItem case; a skipped item has already left the
                            // switch through the break above.
                            break;
                            case "Folder":
                                bool tmpIsEmptyElement = !reader.IsEmptyElement;
                                Folder tmpFolder = ParseFolderAttributes(reader);

                                if (tmpFolder != null)
                                {
                                    tmpFolder.RootType = FavoritesRootType.WebFavorites;
                                    // The parent is set before the recursive fill here and after
                                    // it in ParseWebFavFolder; the recursion does not read it, so
                                    // the order has no effect.
                                    tmpFolder.InternalParent = tmpWebFavorites;
                                    if (tmpIsEmptyElement)
                                    {
                                        ParseWebFavFolder(reader, ref tmpFolder);
                                    }

                                    tmpWebFavorites.Items.Add(tmpFolder);
                                }

                                break;
                        }

                        break;
                    case XmlNodeType.EndElement:
                        switch (reader.Name)
                        {
                            case "WebFavorites":
                                // Returns at the section's own end tag; nested Folder end tags
                                // were consumed by ParseWebFavFolder.
                                return tmpWebFavorites;
                        }

                        break;
                }
            }

            // Reached only when Read runs out of nodes before a WebFavorites end tag is seen.
            return tmpWebFavorites;
        }

        #endregion
    }
}
