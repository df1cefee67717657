using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.runtime;


namespace com.sap.nw.nwbc.runtime.implementation
{
    /// <summary>
    /// This object holds all data needed to start a ITab instance (@see ITab).
    /// </summary>
    public class StartupInfo : IStartupInfo
    {
        /// <summary>
        /// The node provided by the navigation framework (@see NavigationService)
        /// </summary>
        public Node Node
        {
            get;
            set;
        }

        /// <summary>
        /// The start URL of the ITab.
        /// Usually a URL is determined from the node @see StartupInfo#node.
        /// </summary>
        public string StartURL
        {
            get;
            set;
        }

        /// <summary>
        /// Clear state - to be used after used in 1 of these methods:
        /// - IExtensionTabHost.OpenTab([...])
        /// - ITab.Clone([...])
        /// This will only clear custom persisted properties. For all
        /// common properties use startinfior.MemberwiseClone()
        /// </summary>
        public void Clear()
        {
            // Clears StartURL, Node and EsidInherited only; StartURLWithEsid keeps its value.
            this.StartURL = null;
            this.Node = null;
            this.EsidInherited = false;
            this.Node = null;
        }

        /// <summary>
        /// Provide clone implementation on API level
        /// </summary>
        /// <returns>a shallow copy of this object</returns>
        public object Clone()
        {
            // MemberwiseClone copies field values only, so the clone shares the same Node instance
            // with this object.
            StartupInfo clone = (StartupInfo)this.MemberwiseClone();

            return clone;
        }

        /// <summary>
        /// URL called at startup. If empty standard startup is used for STARTURL.
        /// </summary>
        public string StartURLWithEsid { get; set; }

        /// <summary>
        /// Flag indicating that esid is already assigned to StartURL or StartURLWithEsid.
        /// </summary>
        public bool EsidInherited { get; set; }
    }
}
