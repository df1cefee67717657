/*
 * Holds named key/value namespaces shared between a shell and the applications it hosts, and
 * notifies script callbacks subscribed to a namespace when it changes. Write, Read, Get, Delete
 * and ListKeys first canonicalize the namespace name and access keys, then hand off to
 * DataContextNamespace. A namespace is created on its first write, with the keys given at that
 * moment. When the canvas node changes, the system and node namespaces are refilled from the
 * connection, and entries and subscriptions of authors that go away are dropped. PublishChanges
 * queues the callbacks of dirty namespaces on a UI late worker, and FromXml and ToXml move
 * namespaces in and out of an XML form.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using System.Linq;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.runtime.implementation.datacontext.com_facade;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.extension_api.datacontext;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.runtime.implementation.datacontext.core
{
    using model = com.sap.nw.nwbc.model.api;

    public class DataContextInternal : model.runtime.IDataContextInternal
    {
        /// <summary>
        /// Shared by all instances and bumped atomically in the constructor, so each instance gets
        /// a distinct number: the first gets 1, the second 2, and so on.
        /// </summary>
        [ComVisible(false)]
        private static int _instanceCounter = 0;

        /// <summary>
        /// Set once from the shared counter; it is used only by ToString to tell instances apart in
        /// traces.
        /// </summary>
        [ComVisible(false)]
        private readonly int _instanceNumber;

        /// <summary>
        /// The canvas node applied by the last SetCanvasNode or SetSuccessorCanvasNode call, or
        /// null before the first one. The cleanup steps read it as the previous node before it is
        /// replaced.
        /// </summary>
        private model.runtime.Node _currentNode;

        /// <summary>
        /// The shell fills and clears the system and node namespaces itself, and
        /// WriteIntoDataContext skips them when importing XML. The app-data name is only exposed
        /// through NamespaceAppData here.
        /// </summary>
        private const string InternalSystemNamespace = "SHELL_currentSystem";
        private const string InternalNodeNamespace = "SHELL_currentApp";
        private const string InternalAppDataNamespace = "CANVAS_appData";

        /// <summary>
        /// Keyed by canonical namespace name. A namespace appears here only after its first Write,
        /// so reads, deletes and key listings on a name never written find nothing.
        /// </summary>
        private readonly Dictionary<string, DataContextNamespace> _namespaces = new Dictionary<string, DataContextNamespace>();
        /// <summary>
        /// A random GUID per instance, used as the write key when the shell clears and fills the
        /// system and node namespaces. No member here returns it.
        /// </summary>
        private readonly string _writeAccessKey = Guid.NewGuid().ToString();

        /// <summary>
        /// Keyed by canonical namespace name. Entries can exist before the namespace itself is
        /// created. Unsubscribe removes a set once it becomes empty, so no empty sets are kept.
        /// </summary>
        internal readonly Dictionary<string, HashSet<JsCallback>> _subscriptions = new Dictionary<string, HashSet<JsCallback>>();

        /// <summary>
        /// Used for a null, empty or blank namespace name. Write creates this namespace with no
        /// write key, whatever key the first writer passes.
        /// </summary>
        private const string GLOBAL_NAMESPACE = "__global__";

        /// <summary>
        /// Lets the shell-filling code bind namespace, write key and author once and then write
        /// key/value pairs tersely.
        /// </summary>
        private delegate void Writer(string key, string value);

        public DataContextInternal()
        {
            _instanceNumber = System.Threading.Interlocked.Increment(ref _instanceCounter);

            using (new Footprint())
            {
            }
        }

        /// <summary>
        /// Each call builds a new facade bound to this context, the given author and the callback
        /// executor. Facades do not share state except through this object.
        /// </summary>
        public extension_api.datacontext.IDataContext GetComFacade(model.runtime.Author author, model.datacontext.CallbackExecutor callbackExecutor)
        {
            return new com_facade.DataContextComFacade(this, author, callbackExecutor);
        }

        public string NamespaceAppData
        {
            get
            {
                return InternalAppDataNamespace;
            }
        }

        public string NamespaceSystem
        {
            get
            {
                return InternalSystemNamespace;
            }
        }

        public string NamespaceNode
        {
            get
            {
                return InternalNodeNamespace;
            }
        }

        public override string ToString()
        {
            // Produces text such as "DataContext#3{Orders} [2]": instance number, current node
            // display name (empty when there is no node), and the number of namespaces created so
            // far.
            return "DataContext#" + _instanceNumber + "{" + (_currentNode == null ? null : _currentNode.DisplayName) + "} [" + _namespaces.Count + "]";
        }

        /// <summary>
        /// The order matters. The shell data is filled for the new node first. Side-panel cleanup
        /// then compares the new node against the old _currentNode, and canvas cleanup removes the
        /// old node's entries. Only after that is _currentNode replaced, because the earlier steps
        /// need the old value.
        /// </summary>
        private async Task SetCanvasNodeInteral(model.runtime.Node newNode, string startupUrl, bool reset, IntPtr canvasHWnd, bool removeLastNodesEntries)
        {

            using (var tr = new Footprint())
            {
                // While this scope is open, PublishChanges calls made by the nested steps see
                // DelayedDataContextPublish.WillBeDoneLater and only log. The many individual
                // writes therefore do not each trigger a publish.
                using (new DelayedDataContextPublish(this))
                {
                    await FillDataContext_Shell(newNode, startupUrl, reset, canvasHWnd);
                    await CleanSidepanelEntries(newNode, _currentNode, reset);
                    // False for successor navigation, so the previous canvas node's entries and
                    // subscriptions stay in place.
                    if (removeLastNodesEntries)
                    {
                        CleanCanvasEntries(_currentNode);
                    }
                    _currentNode = newNode;
                }
            }
        }

        /// <summary>
        /// Replaces the canvas node with an explicit startup URL and removes everything the
        /// previous canvas node wrote or subscribed to.
        /// </summary>
        public async Task SetCanvasNode(model.runtime.Node newNode, string startupUrl, bool reset, IntPtr canvasHWnd)
        {
            using (var tr = new Footprint(null, newNode))
            {
                await SetCanvasNodeInteral(newNode, startupUrl, reset, canvasHWnd, true);
            }
        }

        /// <summary>
        /// Uses the successor node's own Url as startup URL (null if the node is null) and keeps
        /// the previous canvas node's entries.
        /// </summary>
        public async Task SetSuccessorCanvasNode(model.runtime.Node succNode, bool reset, IntPtr canvasHWnd)
        {
            using (var tr = new Footprint(null, succNode))
            {

                await SetCanvasNodeInteral(succNode, succNode != null ? succNode.Url : null, reset, canvasHWnd, false);
            }
        }

        /// <summary>
        /// A null node means there was no previous canvas, so nothing is removed.
        /// </summary>
        private void CleanCanvasEntries(model.runtime.Node currentNode)
        {
            if (currentNode == null)
            {
                return; //nothing to clean
            }
            using (new Footprint())
            {
                using (new DelayedDataContextPublish(this))
                {
                    // Entries and callbacks are matched against the canvas author built from the
                    // node. This relies on Author equality for the same node.
                    model.runtime.Author author = model.runtime.Author.ForCanvas(currentNode);
                    CleanAllEntriesByAuthor(author);

                    // Matching pairs are collected first and unsubscribed afterwards. Unsubscribe
                    // changes the callback sets and may remove dictionary keys, and doing that
                    // during the foreach would throw InvalidOperationException.
                    List<util.Tuple<string, JsCallback>> callbackTuples = new List<util.Tuple<string, JsCallback>>();
                    foreach (KeyValuePair<string, HashSet<JsCallback>> entry in _subscriptions)
                    {
                        foreach (JsCallback callback in entry.Value)
                        {
                            if (callback._author == author)
                            {
                                callbackTuples.Add(new util.Tuple<string, JsCallback>(entry.Key, callback));
                            }
                        }
                    }

                    foreach (util.Tuple<string, JsCallback> tuple in callbackTuples)
                    {
                        Unsubscribe(tuple.first, tuple.second);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps side-panel authors shared by the old and the new node. Side panels only present on
        /// the old node lose their entries in every namespace and all their subscriptions.
        /// </summary>
        private async Task CleanSidepanelEntries(model.runtime.Node newNode, model.runtime.Node currentNode, bool reset)
        {
            using (new Footprint())
            {
                using (new DelayedDataContextPublish(this))
                {
                    // Built from the new node's side panels so that the loop over the old node's
                    // panels can test membership with Author equality and hashing.
                    HashSet<model.runtime.Author> newSidepanelHashes = new HashSet<model.runtime.Author>();

                    var sidepanelNodes = newNode != null ? await newNode.GetSidePanelApplications() : null;
                    if (sidepanelNodes != null)
                    {
                        foreach (model.runtime.Node sidepanelNode in sidepanelNodes)
                        {
                            newSidepanelHashes.Add(model.runtime.Author.ForSidepanel(sidepanelNode));
                        }
                    }

                    sidepanelNodes = currentNode != null ? await currentNode.GetSidePanelApplications() : null;
                    if (sidepanelNodes != null)
                    {
                        foreach (model.runtime.Node sidepanelNode in sidepanelNodes)
                        {
                            model.runtime.Author author = model.runtime.Author.ForSidepanel(sidepanelNode);

                            // Example: the old node has side panels A and B, and the new node has
                            // B and C. Only A is cleaned; B keeps its data and C has nothing yet.
                            if (!newSidepanelHashes.Contains(author))
                            {
                                CleanAllEntriesByAuthor(author);

                                // As in CleanCanvasEntries, the pairs are gathered before
                                // Unsubscribe runs, because removing during enumeration of
                                // _subscriptions would throw.
                                List<util.Tuple<string, JsCallback>> callbackTuples = new List<util.Tuple<string, JsCallback>>();
                                foreach (KeyValuePair<string, HashSet<JsCallback>> entry in _subscriptions)
                                {
                                    foreach (JsCallback callback in entry.Value)
                                    {
                                        if (callback._author == author)
                                        {
                                            callbackTuples.Add(new util.Tuple<string, JsCallback>(entry.Key, callback));
                                        }
                                    }
                                }

                                foreach (util.Tuple<string, JsCallback> tuple in callbackTuples)
                                {
                                    Unsubscribe(tuple.first, tuple.second);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removal is delegated to every existing namespace. Namespaces never written are not in
        /// _namespaces, so they are not touched.
        /// </summary>
        private void CleanAllEntriesByAuthor(model.runtime.Author author)
        {
            foreach (DataContextNamespace dataContextNamespace in _namespaces.Values)
            {
                dataContextNamespace.CleanAllEntriesOfAuthor(author);
            }
        }

        /// <summary>
        /// Clears the system and node namespaces with the shell's own write key, then, unless reset
        /// is true, writes connection and application details as the shell author. Any exception is
        /// logged and not rethrown, so the namespaces may be left partly filled.
        /// </summary>
        private async Task FillDataContext_Shell(model.runtime.Node node, string startupUrl, bool reset, IntPtr canvasHWnd)
        {
            using (new Footprint())
            {
                using (new DelayedDataContextPublish(this))
                {
                    try
                    {
                        sapgui_com.api.SapguiUrl sapguiUrl = null;

                        // The startup URL is parsed only for canvas nodes of the CAT_SAPGUI type,
                        // and its fields can override the connection's values below.
                        if (node.CanvAppType.Equals(model.runtime.CanvasAppType.CAT_SAPGUI))
                        {
                            sapguiUrl = new sapgui_com.api.SapguiUrl(startupUrl);
                        }

                        model.runtime.Author shellAuthor = model.runtime.Author.ForShell();

                        // On the very first fill these namespaces do not exist yet, so Delete does
                        // nothing. After that the "*" key clears them before each refill.
                        Delete("*", NamespaceSystem, _writeAccessKey);
                        Delete("*", NamespaceNode, _writeAccessKey);

                        // A sub-connection matched by the startup URL takes precedence over the
                        // node's own connection.
                        httpruntime.core.SubConnection subConnection = FederatedRuntime.INSTANCE.FindSubConnectionByUrl(startupUrl);
                        model.runtime.Connection currentConnection = subConnection != null ? subConnection : node.Connection;

                        // if there is defined subconnection, take all its properties and ignore all properties stored in sapgui_URL
                        bool useSapGuiUrl = (!(currentConnection is httpruntime.core.SubConnection) && sapguiUrl != null) && !sapguiUrl.SystemId.Equals(currentConnection.SystemId);

                        // The flag computed above is true only for a non-sub-connection with a
                        // parsed URL whose SystemId differs from the connection's. Example: the
                        // connection's SystemId is "AB1" and the URL says "CD2", so id, client,
                        // host, protocol and language come from the URL, while port, instance and
                        // user still come from the connection.
                        if (currentConnection is httpruntime.core.HttpConnection)
                        {
                            httpruntime.core.HttpConnection currentWeb = currentConnection as httpruntime.core.HttpConnection;
                            // With reset set, the namespaces have been cleared above and nothing
                            // is written back.
                            if (!reset)
                            {
                                Writer writeSys = (key, value) => Write(key, value, NamespaceSystem, _writeAccessKey, null, shellAuthor);

                                writeSys("id", useSapGuiUrl ? sapguiUrl.SystemId : currentWeb.SystemId);
                                writeSys("client", useSapGuiUrl ? sapguiUrl.Client : currentWeb.Client);
                                // ConnectionType.HTTP is reported as "ABAP". Every other HTTP
                                // connection type is reported as "PORTAL".
                                writeSys("platform", currentWeb.Type == model.runtime.ConnectionType.HTTP ? "ABAP" : "PORTAL");
                                writeSys("host", useSapGuiUrl ? sapguiUrl.Host : currentWeb.GetSysParamValue(SystemInfoParamT.SYSTEM_HOST));
                                writeSys("port", currentWeb.GetSysParamValue(SystemInfoParamT.SYSTEM_PORT));
                                writeSys("protocol", useSapGuiUrl ? sapguiUrl.Protocol : currentWeb.GetSysParamValue(SystemInfoParamT.SYSTEM_PROTOCOL));
                                writeSys("instance", currentWeb.GetSysParamValue(SystemInfoParamT.SYSTEM_INSTANCE));
                                writeSys("user", currentWeb.GetSysParamValue(SystemInfoParamT.SYSTEM_USER));
                                writeSys("userFullName", currentWeb.GetSysParamValue(SystemInfoParamT.SYSTEM_USER_FULLNAME));
                                writeSys("language", useSapGuiUrl ? sapguiUrl.Language : currentWeb.Language);
                                // the same as "client_version" JSVariant from the ConnectionParameters in NWBC 7.4
                                // taken from the ConfigFile (which is taken from the nwbc config response header, that's all we have got)
                                // client_version is actual client (shell) version, not the client version we connect to 
                                writeSys("clientVersion", FederatedRuntime.INSTANCE.ClientVersion);
                            }
                            // Runs only when the connection is both an HttpConnection and a
                            // FioriConnection. Its writes come after the general ones and replace
                            // the same keys with landscape-service values.
                            httpruntime.core.FioriConnection currentWebFiori = currentConnection as httpruntime.core.FioriConnection;
                            if (!reset && currentWebFiori != null)
                            {
                                Writer writeSys = (key, value) => Write(key, value, NamespaceSystem, _writeAccessKey, null, shellAuthor);
                                Uri uri = new Uri(currentWebFiori.Url);
                                // The cast requires the FioriConnection's LandscapeService to be a
                                // LandscapeServiceFiori. Otherwise the InvalidCastException lands
                                // in the catch below.
                                config.ServiceLandscape.LandscapeServiceFiori landscapeService = (config.ServiceLandscape.LandscapeServiceFiori)currentWebFiori.LandscapeService;
                                writeSys("id", landscapeService.SystemID);
                                writeSys("client", landscapeService.Client);
                                writeSys("platform", "FIORI");
                                writeSys("host", landscapeService.AppServer);
                                writeSys("port", uri != null ? uri.Port.ToString() : "");
                                writeSys("protocol", uri != null && uri.Scheme.IsSet() ? uri.Scheme : "");
                                writeSys("instance", "");
                                writeSys("user", currentWebFiori.CurrentUser);
                                writeSys("userFullName", "");
                                writeSys("language", currentWebFiori.Language);
                                // the same as "client_version" JSVariant from the ConnectionParameters in NWBC 7.4
                                // taken from the ConfigFile (which is taken from the nwbc config response header, that's all we have got)
                                // client_version is actual client (shell) version, not the client version we connect to 
                                writeSys("clientVersion", FederatedRuntime.INSTANCE.ClientVersion);
                            }

                            if (!reset)
                            {
                                Writer writeApp = (key, value) => Write(key, value, NamespaceNode, _writeAccessKey, null, shellAuthor);

                                // The connection's copy of the node, if found, supplies the
                                // display name and navigation details. The passed node is the
                                // fallback, and the app type is always taken from the passed node.
                                var foundNode = await currentConnection.FindNode(node.Id);
                                var searchNode = foundNode == null ? node : foundNode;

                                writeApp("text", searchNode.DisplayName);
                                string appType = null;
                                // App types not listed leave appType null, and "type" is written
                                // with that null.
                                switch (node.CanvAppType.ToAppType())
                                {
                                    case model.runtime.AppType.APP_TYPE_SAP_GUI:
                                        appType = "SAPGUI";
                                        // in case of sapgui we can get transaction and parameter from url provided for the node
                                        sapguiUrl = new sapgui_com.api.SapguiUrl(startupUrl);
                                        // The startup URL is re-parsed here for any node mapped to
                                        // APP_TYPE_SAP_GUI, so transaction and decoded parameters
                                        // are written even when the CAT_SAPGUI parse above did not
                                        // happen.
                                        writeApp("transaction", sapguiUrl.Transaction);
                                        writeApp("parameter", sapguiUrl.DecodedParams);
                                        break;
                                    case model.runtime.AppType.APP_TYPE_WEBDYNPRO:
                                        appType = "WDA";
                                        break;
                                    case model.runtime.AppType.APP_TYPE_WEBUI:
                                        appType = "WebUI";
                                        break;
                                    case model.runtime.AppType.APP_TYPE_BSPWD:
                                        appType = "BSP";
                                        break;
                                    case model.runtime.AppType.APP_TYPE_ITS:
                                        appType = "Url";
                                        break;
                                }
                                writeApp("type", appType);

                                // Role, origin, ids and RFC destination are written only when the
                                // resolved node is a NavigationNode. Other node types leave these
                                // keys unset after the clear.
                                var navigationNode = searchNode as httpruntime.navigation.core.NavigationNode;
                                if (navigationNode != null)
                                {
                                    writeApp("Role", navigationNode.RoleName);
                                    writeApp("NodeId", navigationNode.OriginId);
                                    writeApp("UniqueId", navigationNode.Id);
                                    writeApp("TargetSystem", navigationNode.TargetSystem);
                                    writeApp("RfcDestination", navigationNode.RfcDestinationSystemName);
                                }

                                writeApp("url", startupUrl);

                                // The handle is written as lowercase hexadecimal with a "0x"
                                // prefix, for example 6699 becomes "0x1a2b".
                                string hwnd = "0x" + canvasHWnd.ToString("x");
                                writeApp("hwnd", hwnd);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Failed to fill data context with shell data ");
                    }
                }
            }
        }

        /// <summary>
        /// Publish the data context changes to its registered subscribers
        /// </summary>
        internal void PublishChanges()
        {
            // Inside a DelayedDataContextPublish scope nothing is sent here. Each namespace's
            // dirty flag stays set, so a later publish still sees the change.
            if (DelayedDataContextPublish.WillBeDoneLater)
            {
                Log.Debug("PublishChanges post-poned");
            }
            else
            {
                using (new Footprint())
                {
                    // Every namespace is checked, but only dirty ones produce callbacks.
                    foreach (DataContextNamespace ns in _namespaces.Values)
                    {
                        InternalPublishChanges(ns, false);
                    }
                }
            }
        }

        /// <summary>
        /// With force false, only a dirty namespace notifies, and its flag is cleared. With force
        /// true, all current subscribers are notified and the flag is cleared as well.
        /// </summary>
        private void InternalPublishChanges(DataContextNamespace ns, bool force)
        {
            // Callbacks are copied into a new set before dispatch, so later Subscribe or
            // Unsubscribe calls do not change who receives this round.
            HashSet<JsCallback> publisher = new HashSet<JsCallback>();
            if (force || ns.IsDirty)
            {
                HashSet<JsCallback> subscriptions;
                // A dirty namespace nobody subscribed to just has its flag cleared.
                if (_subscriptions.TryGetValue(ns.Name, out subscriptions))
                {
                    publisher.UnionWith(subscriptions);
                }

                ns.IsDirty = false;
            }

            foreach (JsCallback jsCallback in publisher)
            {
                // As some implementations (e.g.: NavigationButtonsPane.NavigationAction) of IJavaScriptRuntime
                // perform UI tasks in the callback, buffer the callback send it asynchronously to the caller to
                // avoid a deadlock in this case. 
                //
                // For instance: the shell might receive a IDataContext_OnCall that triggers an update of the 
                // navigation buttons pane and requests an additional info about a node (handled over the 
                // same COM interface) thus causing a deadlock.
                uiutil.api.UI.Thread.GetLateWorker("DataContextPublisher", 300).DoLater(CallCallback(jsCallback), jsCallback.ToString());
            }
        }

        /// <summary>
        /// Wraps one callback in a UI task. An exception from the callback is logged with the
        /// callback's text and does not escape into the worker, so other queued callbacks still
        /// run.
        /// </summary>
        private static uiutil.api.Task CallCallback(JsCallback jsCallback)
        {
            return new uiutil.api.Task(
                (state, args) => {
                    try
                    {
                        jsCallback.Call();
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Failed to invoke callback: " + jsCallback);
                    }
                });
        }

        internal ImmutableArray ListNamespaces()
        {
            // Returns a snapshot of the namespace names existing at call time, in dictionary
            // order.
            return new ImmutableArrayImpl(_namespaces.Keys.ToList());
        }

        // Note: namespaceReadKey and namespaceWriteKey cannot be set at the same time
        internal ImmutableArray ListKeys(string @namespace, string namespaceReadKey)
        {
            // The name is canonicalized, which may throw for invalid characters. An unknown
            // namespace yields an empty array rather than null.
            @namespace = CanonicalizeNamespace(@namespace);
            namespaceReadKey = CanonicalizeAccessKey(namespaceReadKey);
            DataContextNamespace dataContextNamespace;
            if (_namespaces.TryGetValue(@namespace, out dataContextNamespace))
            {
                return dataContextNamespace.ListKeys(namespaceReadKey);
            }
            return new ImmutableArrayImpl(new System.Collections.ArrayList());
        }

        internal IDataContextEntry Get(string key, string @namespace, string namespaceReadKey, string namespaceWriteKey, model.runtime.Author author)
        {
            // All keys are trimmed, and blank keys become null before DataContextNamespace checks
            // them. An unknown namespace returns null.
            @namespace = CanonicalizeNamespace(@namespace);
            namespaceWriteKey = CanonicalizeAccessKey(namespaceWriteKey);
            namespaceReadKey = CanonicalizeAccessKey(namespaceReadKey);

            DataContextNamespace dataContextNamespace;
            if (_namespaces.TryGetValue(@namespace, out dataContextNamespace))
            {
                return dataContextNamespace.Get(key, author, namespaceReadKey, namespaceWriteKey);
            }
            return null;
        }

        internal void Delete(string key, string @namespace, string namespaceWriteKey)
        {
            @namespace = CanonicalizeNamespace(@namespace);
            namespaceWriteKey = CanonicalizeAccessKey(namespaceWriteKey);

            DataContextNamespace dataContextNamespace;
            if (_namespaces.TryGetValue(@namespace, out dataContextNamespace))
            {
                // An existing but empty namespace is skipped, and an unknown namespace is ignored
                // silently.
                if (dataContextNamespace.Count > 0)
                {
                    dataContextNamespace.Delete(key, namespaceWriteKey);
                }
                else
                {
                    // do not proceed if namespace is empty because the key is not allowed to set at all
                    Log.Debug("Skipped delete key on empty namespace: ", @namespace);
                }
            }
        }

        /// <summary>
        /// Trims the key and turns an empty or whitespace-only result into null. Example: "  k1 "
        /// becomes "k1", and "   " becomes null, so a blank key counts as no key at all.
        /// </summary>
        private static string CanonicalizeAccessKey(string key)
        {
            if (key != null)
            {
                key = key.Trim();
                if (key.Length == 0)
                {
                    key = null;
                }
            }
            return key;
        }
        /// <summary>
        /// Trims the name, maps null or empty to the global namespace, then validates it. Example:
        /// " ns1 " becomes "ns1"; "1ns" fails the first-character check; "a-b" fails the character
        /// loop; both throw ArgumentOutOfRangeException.
        /// </summary>
        private static string CanonicalizeNamespace(string @namespace)
        {
            if (@namespace != null)
            {
                @namespace = @namespace.Trim();
            }
            // After this substitution the name is never empty, so reading the first character
            // below cannot go out of range.
            if (string.IsNullOrEmpty(@namespace))
            {
                @namespace = GLOBAL_NAMESPACE;
            }

            // validate namespace
            char firstChar = @namespace[0];
            if (!firstChar.IsAsciiLetter() && firstChar != '_')
            {
                throw new ArgumentOutOfRangeException("namespace", "Must start with an ASCII letter or underscore");
            }

            foreach (char c in @namespace)
            {
                if (!c.IsAsciiDigit() && !c.IsAsciiLetter() && c != '_')
                {
                    throw new ArgumentOutOfRangeException("namespace", "Only ASCII letters and digits and underscore allowed");
                }
            }
            return @namespace;
        }


        // Note: namespaceReadKey and namespaceWriteKey cannot be set at the same time
        internal IDataContextEntry Write(string key, string value, string @namespace, string namespaceWriteKey, string namespaceReadKey, model.runtime.Author author)
        {
            // Both keys are canonicalized before use, so a namespace created here with a blank
            // read key gets null rather than an empty string.
            @namespace = CanonicalizeNamespace(@namespace);
            namespaceReadKey = CanonicalizeAccessKey(namespaceReadKey);
            namespaceWriteKey = CanonicalizeAccessKey(namespaceWriteKey);

            DataContextNamespace dataContextNamespace;
            // The first Write to a name creates the namespace and fixes its read and write keys.
            // Later writes reuse it and pass only their write key for checking.
            if (!_namespaces.TryGetValue(@namespace, out dataContextNamespace))
            {
                using (new Footprint("Creating new namespace: " + @namespace))
                {
                    dataContextNamespace = new DataContextNamespace(this, @namespace, namespaceReadKey,
                        (@namespace == GLOBAL_NAMESPACE) ? null : namespaceWriteKey);
                    _namespaces[@namespace] = dataContextNamespace;
                }
            }
            return dataContextNamespace.Write(key, value, author, namespaceWriteKey);
        }

        internal string Read(string key, string @namespace, string namespaceReadKey)
        {
            // Unknown namespaces return null. Read passes only the read key, unlike Get, which
            // also takes a write key and an author.
            @namespace = CanonicalizeNamespace(@namespace);
            namespaceReadKey = CanonicalizeAccessKey(namespaceReadKey);

            DataContextNamespace dataContextNamespace;
            if (_namespaces.TryGetValue(@namespace, out dataContextNamespace))
            {
                return dataContextNamespace.Read(key, namespaceReadKey);
            }
            return null;
        }

        internal void Subscribe(string @namespace, JsCallback jsCallback)
        {
            // Subscribing to a name that was never written is allowed. The callback waits in
            // _subscriptions until that namespace is created and becomes dirty.
            @namespace = CanonicalizeNamespace(@namespace);

            HashSet<JsCallback> jsCallbacks;
            if (!_subscriptions.TryGetValue(@namespace, out jsCallbacks))
            {
                jsCallbacks = new HashSet<JsCallback>();
                _subscriptions[@namespace] = jsCallbacks;
            }

            jsCallbacks.Add(jsCallback);
            // When the namespace already exists, a forced publish queues a call right away. Since
            // the forced round takes all current subscribers, existing callbacks are called again
            // too.
            if (_namespaces.ContainsKey(@namespace))
            {
                // Note: consider the event queue anyway because the callback enqueues the task
                InternalPublishChanges(_namespaces[@namespace], true);
            }
        }

        internal void Unsubscribe(string @namespace, JsCallback jsCallback)
        {
            // Removing from an unknown namespace or removing a callback that is not registered
            // does nothing. The set is dropped when it becomes empty.
            @namespace = CanonicalizeNamespace(@namespace);

            HashSet<JsCallback> jsCallbacks;
            if (_subscriptions.TryGetValue(@namespace, out jsCallbacks))
            {
                jsCallbacks.Remove(jsCallback);
                if (jsCallbacks.Count == 0)
                {
                    _subscriptions.Remove(@namespace);
                }
            }
        }

        /// <summary>
        /// This takes the xml string and parses the contents into the datacontext.
        /// The xml must be structurally and syntactially correct, otherwise an error is thrown.
        /// If writing to a readyonly variable is attempted, the whole operation will return an error.
        ///
        /// Note: The data context will be overwritten, extended by the xml.
        ///
        /// Any strings should be utf-16 encoded, i.e. the field in the xml root should be
        /// encoding="utf-16".
        ///
        /// If the encoding is not set, UTF-8 is assumed.
        /// 
        /// Note: There is no BOM (byte order mark) for UTF32 as UTF32 doesn't need one since it only has one endianness type,
        /// and neither does unspecified UTF-16 encoding (meaning that it will not have BOM, and it will be assumed to be UTF-8)
        /// 
        /// 
        /// Sample XML (do not forget the namespace xmlns):
        /// <pre>
        /// &lt;?xml version="1.0" encoding="UTF-16"?&gt;
        /// &lt;asx:abap version="1.0" xmlns:asx="http://www.sap.com/abapxml"&gt;
        /// &lt;asx:values&gt;
        /// &lt;NAMESPACES&gt;
        /// &lt;ITEM&gt;
        /// &lt;NAME&gt;ns1&lt;/NAME&gt;
        /// &lt;ENTRIES&gt;
        /// &lt;ITEM&gt;
        /// &lt;NAME&gt;key1&lt;/NAME&gt;
        /// &lt;VALUE&gt;a&lt;/VALUE&gt;
        /// &lt;/ITEM&gt;
        /// &lt;/ENTRIES&gt;
        /// &lt;/ITEM&gt;
        /// &lt;ITEM&gt;
        /// &lt;NAME&gt;ns2&lt;/NAME&gt;
        /// &lt;ENTRIES&gt;
        /// &lt;ITEM&gt;
        /// &lt;NAME&gt;key1&lt;/NAME&gt;
        /// &lt;VALUE&gt; a b &lt;/VALUE&gt;
        ///	&lt;DATATYPE&gt;Price&lt;/DATATYPE&gt;
        /// &lt;/ITEM&gt;
        /// &lt;ITEM&gt;
        /// &lt;NAME&gt;key2&lt;/NAME&gt;
        /// &lt;VALUE&gt;   c   d   &lt;/VALUE&gt;
        /// &lt;/ITEM&gt;
        /// &lt;ITEM&gt;
        /// &lt;NAME&gt;key1&lt;/NAME&gt;
        ///	&lt;ARGS&gt;
        ///	&lt;ITEM&gt;&lt;ARG&gt;AAA&lt;/ARG&gt;&lt;/ITEM&gt;
        ///	&lt;ITEM&gt;&lt;ARG&gt;BBB&lt;/ARG&gt;&lt;/ITEM&gt;
        ///	&lt;/ARGS&gt;
        /// &lt;VALUE&gt;b&lt;/VALUE&gt;
        ///	&lt;DATATYPE&gt;Amount&lt;/DATATYPE&gt;
        /// &lt;/ITEM&gt;
        /// &lt;/ENTRIES&gt;
        /// &lt;/ITEM&gt;
        /// &lt;/NAMESPACES&gt;
        /// &lt;/asx:values&gt;
        /// &lt;/asx:abap&gt;
        /// </pre>
        /// </summary>
        /// <param name="author">current author</param>
        /// <param name="xml">
        ///      The xml string to parse
        ///  </param>
        public void FromXml(model.runtime.Author author, string xml, bool mergeWithExisting)
        {
            // The leading BOM is stripped and the declared encoding is rewritten to utf-16 before
            // the string reaches the XML reader.
            xml = XmlImport.SkipBom(xml);
            xml = XmlImport.AdaptEncodingToUtf16(xml);
            try
            {
                using (XmlTextReader xtr = new XmlTextReader(new System.IO.StringReader(xml)))
                {
                    // A null resolver stops the reader from fetching external resources such as
                    // DTDs or entities referenced by the document.
                    xtr.XmlResolver = null;
                    var namespaces = XmlImport.Parse(xtr);
                    WriteIntoDataContext(author, namespaces, mergeWithExisting);
                }
            }
            catch (XmlException e)
            {
                Log.LogException(e, "Failed to parse XML! Server provides the following Tag 'XML' data:[[[\r\n" + xml + "\r\n]]]");
            }
        }

        /// <summary>
        /// Writes every parsed namespace except the internal system and node ones, using null
        /// access keys, and publishes once at the end.
        /// </summary>
        private void WriteIntoDataContext(model.runtime.Author author, IEnumerable<XmlImport.ParsedNamespace> namespaces, bool mergeWithExisting)
        {
            using (new Footprint())
            {
                foreach (var ns in namespaces)
                {
                    if (ns._name == InternalSystemNamespace || ns._name == InternalNodeNamespace)
                    {
                        Log.Debug("Skip writing of internal namespace: ", ns._name);
                    }
                    else
                    {
                        // Without merging, the namespace's existing keys are deleted first. The
                        // delete uses a null write key and does nothing if the namespace is empty
                        // or missing.
                        if (!mergeWithExisting)
                        {
                            Log.Debug("Delete namespace: ", ns._name);
                            Delete("*", ns._name, null);
                        }
                        foreach (var entry in ns._entryList)
                        {
                            string entryName = entry._name;
                            // Indexed entries are stored under name plus index. Example: name
                            // "key1" with args AAA and BBB gives the key "key1[AAA,BBB]".
                            if (entry._index.IsSet())
                            {
                                entryName += entry._index;
                            }
                            Write(entryName, entry._value, ns._name, null, null, author);
                        }
                    }
                }
                // A single publish after all writes sends one round of callbacks for every dirty
                // namespace, unless a delayed-publish scope is open.
                PublishChanges();
            }
        }

        /// <summary>
        /// Serializes all namespaces in the same element layout that FromXml reads. It uses
        /// lowercase item tags, which the parser accepts because it upper-cases element names. Keys
        /// are listed and read with null access keys.
        /// </summary>
        public string ToXml(model.runtime.Author author)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<asx:abap version=\"1.0\" xmlns:asx=\"http://www.sap.com/abapxml\">"
                + "<asx:values>");
            sb.AppendLine("<NAMESPACES>");
            foreach (DataContextNamespace dataContextNamespace in _namespaces.Values)
            {
                sb.AppendLine("\t<item>");
                sb.Append("\t\t<NAME>").Append(dataContextNamespace.Name.XmlEscape()).AppendLine("</NAME>");
                sb.AppendLine("\t\t<ENTRIES>");

                ImmutableArray keys = dataContextNamespace.ListKeys(null);
                for (int i = 0; i < keys.count; i++)
                {
                    string key = (string)keys.at(i);

                    IDataContextEntry dataContextEntry = dataContextNamespace.Get(key, author, null, null);

                    sb.Append("\t\t\t<item>");

                    // Only the first '[' and the first ']' are looked at, and the bracket must not
                    // be the first character.
                    int indexStart = key.IndexOf("[");
                    int indexEnd = key.IndexOf("]");

                    // F4 Help - special case: parse the combined name (e.g. F4_LAYOUT[Z_CASE_POS,Z_FLAG][1,2])
                    if (indexStart > 0 && indexEnd > 0 && indexEnd > indexStart)
                    {
                        // Example: "F4_LAYOUT[Z_CASE_POS,Z_FLAG]" gives NAME "F4_LAYOUT" and two
                        // ARG items, "Z_CASE_POS" and "Z_FLAG". This is the inverse of how
                        // WriteIntoDataContext joins name and index.
                        string allIndexArgs = key.Substring(indexStart + 1, indexEnd - (indexStart + 1));
                        string[] indexArgs = allIndexArgs.Split(',');

                        sb.Append("\t<NAME>").Append(key.Substring(0, indexStart).XmlEscape()).Append("</NAME>");

                        sb.Append("\t<ARGS>");
                        for (int j = 0; j < indexArgs.Length; j++)
                        {
                            sb.Append("\t<item><ARG>").Append(indexArgs[j].XmlEscape()).Append("</ARG></item>");
                        }
                        sb.Append("\t</ARGS>");
                    }
                    // normal case - simple name
                    else
                    {
                        sb.Append("\t<NAME>").Append(key.XmlEscape()).Append("</NAME>");
                    }
                    sb.Append("\t<VALUE>").Append(dataContextEntry.value.XmlEscape()).Append("</VALUE>");
                    // A DATATYPE element is written only when the entry has a data type set.
                    if (dataContextEntry.dataType.IsSet())
                    {
                        sb.Append("\t<DATATYPE>").Append(dataContextEntry.dataType.XmlEscape()).Append("</DATATYPE>");
                    }

                    sb.AppendLine("\t</item>");
                }

                sb.AppendLine("\t\t</ENTRIES>");
                sb.AppendLine("\t</item>");
            }
            sb.AppendLine("</NAMESPACES>");
            sb.AppendLine("</asx:values></asx:abap>");
            return sb.ToString();
        }

        /// <summary>
        /// A holder for static parsing helpers. The protected constructor and abstract modifier
        /// keep it from being instantiated outside derived types.
        /// </summary>
        private abstract class XmlImport
        {
            /// <summary>
            /// One parsed namespace: its name and its entries in document order. Duplicate entry
            /// names are kept as separate entries.
            /// </summary>
            internal class ParsedNamespace
            {
                public string _name;

                public List<Entry> _entryList = new List<Entry>();

                internal class Entry
                {
                    public string _name = null;
                    /// <summary>
                    /// Holds the bracketed, comma-joined args such as "[AAA,BBB]", or null when the
                    /// entry has no usable args.
                    /// </summary>
                    public string _index = null;
                    public string _value = null;
                }
            }

            /// <summary>
            /// Scans the whole document for a NAMESPACES element, compared case-insensitively. If
            /// several appear, the last one's result replaces earlier ones.
            /// </summary>
            internal static List<ParsedNamespace> Parse(XmlReader reader)
            {
                // A document without a NAMESPACES element gives an empty list.
                List<ParsedNamespace> namespaces = new List<ParsedNamespace>();
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case System.Xml.XmlNodeType.Element:
                            if (reader.Name.ToUpperInvariant() == "NAMESPACES")
                            {
                                namespaces = ParseNamespaces(reader, reader.Name);
                            }
                            break;
                        case System.Xml.XmlNodeType.Document:
                        default:
                            break;
                    }
                }
                return namespaces;
            }

            /// <summary>
            /// Collects one namespace per ITEM child until the matching end tag. Nested ITEMs
            /// inside ENTRIES are consumed by the deeper parsers, so they never reach this loop.
            /// </summary>
            private static List<ParsedNamespace> ParseNamespaces(XmlReader reader, string currentTag)
            {
                List<ParsedNamespace> namespaces = new List<ParsedNamespace>();
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case System.Xml.XmlNodeType.Element:
                            string nodeName = reader.Name.ToUpperInvariant();
                            if (nodeName == "ITEM")
                            {
                                // Items without a name come back as null and are dropped.
                                ParsedNamespace paragraph = ParseNamespace(reader, reader.Name);
                                if (paragraph != null)
                                {
                                    namespaces.Add(paragraph);
                                }
                            }
                            break;
                        case System.Xml.XmlNodeType.EndElement:
                            if (reader.Name.ToUpperInvariant() == currentTag.ToUpperInvariant())
                            {
                                return namespaces;
                            }
                            break;
                    }
                }
                return namespaces;
            }

            /// <summary>
            /// Reads one namespace ITEM. The NAME text sets the namespace name, and the ENTRIES
            /// content is handed to ParseEntries. The method returns at the first end tag matching
            /// currentTag, which is reached only after ENTRIES has consumed its inner ITEMs.
            /// </summary>
            private static ParsedNamespace ParseNamespace(XmlReader reader, string currentTag)
            {
                ParsedNamespace pns = new ParsedNamespace();
                string current = "";
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case System.Xml.XmlNodeType.Element:
                            current = reader.Name.ToUpperInvariant();
                            // An empty <ENTRIES/> produces no end element, so it is skipped.
                            // Otherwise ParseEntries would read past it looking for its end tag.
                            if (current == "ENTRIES" && !reader.IsEmptyElement)
                            {
                                ParseEntries(reader, ref pns._entryList, current);
                            }
                            break;
                        case System.Xml.XmlNodeType.Text:
                            if (current == "NAME")
                            {
                                pns._name = reader.Value;
                            }
                            break;
                        case System.Xml.XmlNodeType.EndElement:
                            if (reader.Name.ToUpperInvariant() == currentTag.ToUpperInvariant())
                            {
                                // A namespace with no or empty NAME is discarded by returning
                                // null.
                                if (string.IsNullOrEmpty(pns._name))
                                    return null;
                                else
                                    return pns;
                            }
                            break;
                    }
                }
                if (string.IsNullOrEmpty(pns._name))
                    return null;
                else
                    return pns;
            }

            /// <summary>
            /// Adds one entry for each ITEM up to the ENTRIES end tag. Each ITEM is read fully by
            /// ParseEntry before the loop continues.
            /// </summary>
            private static void ParseEntries(XmlReader reader, ref List<ParsedNamespace.Entry> entries, string currentTag)
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case System.Xml.XmlNodeType.Element:
                            string nodeName = reader.Name.ToUpperInvariant();
                            if (nodeName == "ITEM")
                            {
                                ParsedNamespace.Entry entry = new ParsedNamespace.Entry();
                                ParseEntry(reader, ref entry, nodeName);
                                entries.Add(entry);
                            }
                            break;
                        case System.Xml.XmlNodeType.EndElement:
                            if (reader.Name.ToUpperInvariant() == currentTag.ToUpperInvariant())
                            {
                                return;
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// Only NAME, VALUE and ARGS children are read; text under any other child is ignored.
            /// The text case reads whatever element was opened last, so VALUE text is taken as is,
            /// with its whitespace.
            /// </summary>
            private static void ParseEntry(XmlReader reader, ref ParsedNamespace.Entry entry, string currentTag)
            {
                string current = "";
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case System.Xml.XmlNodeType.Element:
                            current = reader.Name.ToUpperInvariant();
                            if (current == "ARGS")
                            {
                                // ARGS contains its own ITEM elements. ParseArgs reads up to the
                                // ARGS end tag, so those inner ITEM end tags do not end this entry
                                // early.
                                entry._index = ParseArgs(reader, current);
                            }
                            break;
                        case System.Xml.XmlNodeType.Text:
                            if (current == "NAME")
                            {
                                entry._name = reader.Value;
                            }
                            else if (current == "VALUE")
                            {
                                entry._value = reader.Value;
                            }
                            break;
                        case System.Xml.XmlNodeType.EndElement:
                            if (reader.Name.ToUpperInvariant() == currentTag.ToUpperInvariant())
                            {
                                return;
                            }
                            break;
                    }
                }
            }

            /// <summary>
            /// Joins the trimmed, non-empty ARG texts into a bracketed list. Example: " AAA ", ""
            /// and "BBB" give "[AAA,BBB]". When no usable args are found, null is returned.
            /// </summary>
            private static string ParseArgs(XmlReader reader, string currentTag)
            {
                string indexArgs = "";
                string current = "";
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case System.Xml.XmlNodeType.Element:
                            current = reader.Name.ToUpperInvariant();
                            break;
                        case System.Xml.XmlNodeType.Text:
                            if (current == "ARG")
                            {
                                string arg = reader.Value.Trim();
                                if (arg.Length > 0)
                                {
                                    if (indexArgs.Length > 0)
                                        indexArgs += ",";
                                    else
                                        indexArgs = "[";
                                    indexArgs += arg;
                                }
                            }
                            break;
                        case System.Xml.XmlNodeType.EndElement:
                            if (reader.Name.ToUpperInvariant() == currentTag.ToUpperInvariant())
                            {
                                if (indexArgs.Length > 0)
                                    return indexArgs + "]";
                                else
                                    return null;
                            }
                            break;
                    }
                }
                return indexArgs;
            }

            internal static string SkipBom(string xml)
            {
                // Null or empty input is returned unchanged.
                if (string.IsNullOrEmpty(xml))
                {
                    return xml;
                }
                // A leading U+FEFF character, the byte order mark, is removed.
                if (xml[0] == 0xFEFF)
                {
                    xml = xml.Substring(1);
                    // ignore UTF-32/UTF-16 LE and UTF-16 LE should only be the potetial BOM at this point
                }
                else if (xml.Length > 1 && xml[0] == 0xBBEF && xml[1] == 0xBF)
                {
                    // UTF-8 + skip BOM  >>>>>>UTF32/UTF-16 BE could also be potentially at this point, but as we don't support UTF-32 client ...
                    xml = xml.Substring(2);
                }
                return xml;
            }

            /// <summary>
            /// Looks only at the text up to the first "?&gt;". Without such a header the string is
            /// returned unchanged.
            /// </summary>
            internal static string AdaptEncodingToUtf16(string xml)
            {
                if (xml == null)
                    return xml;

                int endOfXmlHeader = xml.IndexOf("?>");
                if (endOfXmlHeader < 0)
                    return xml;

                string header = xml.Substring(0, endOfXmlHeader + 2);

                string convertedXml;
                int encodingIndex = header.IndexOf("encoding");
                if (encodingIndex < 0)
                {
                    // Example: <?xml version="1.0"?> becomes <?xml version="1.0"
                    // encoding="utf-16"?>.
                    convertedXml = xml.Substring(0, endOfXmlHeader) + " encoding=\"utf-16\"" + xml.Substring(endOfXmlHeader);
                }
                else
                {
                    // The value is taken as the text between the first two double quotes after
                    // "encoding". Example: encoding="utf-8" is replaced in full by
                    // encoding="utf-16".
                    int encodingStartQuote = header.IndexOf("\"", encodingIndex);
                    int encodingEndQuote = header.IndexOf("\"", encodingStartQuote + 1);
                    convertedXml = xml.Substring(0, encodingIndex) + "encoding=\"utf-16\"" + xml.Substring(encodingEndQuote + 1);
                }
                return convertedXml;
            }

            protected XmlImport()
            {
            }
        }

        public event EventHandler AsyncRefreshEvent;

        /// <summary>
        /// Raises AsyncRefreshEvent synchronously on the calling thread, and only when at least one
        /// handler is attached.
        /// </summary>
        public void AsyncRefresh()
        {
            using (new Footprint())
            {
                if (AsyncRefreshEvent != null)
                {
                    AsyncRefreshEvent(this, new EventArgs());
                }
            }
        }

    }
}
