using com.sap.nw.nwbc.util.trace.ambit;
/// <summary>
/// Declaration of general trace ambits.
/// </summary>
namespace com.sap.nw.nwbc.runtime.implementation.datacontext.core
{
    /// <summary>
    /// Marker type holding ambit classes for trace filtering; the nested class carries no state and
    /// is identified by its type alone.
    /// </summary>
    static class Ambits
    {
        /// <summary>
        /// Ambit for all calls to Window.external from javascript.
        /// </summary>
        public class WindowExternal : Ambit
        {

            /// <summary>
            /// Create an Ambit for all calls to Window.external from javascript.
            /// </summary>
            public WindowExternal()
            {
        }
        }
    }
}
