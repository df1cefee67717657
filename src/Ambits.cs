using com.sap.nw.nwbc.util.trace.ambit;


namespace com.sap.nw.nwbc.runtime.implementation
{
    /// <summary>
    /// Class defining all ambits for Trace/Log systems usage.
    /// </summary>
    public class Ambits
    {

         /// <summary>
        /// Ambit for runtime specific information.
        /// </summary>
        public class Runtime : Ambit
        {

            /// <summary>
            /// Constructor for ambit instance.
            /// </summary>
            public Runtime() {}
        }

        /// <summary>
        /// Ambit for configuration specific information.
        /// </summary>
        public class Configuration : Ambit
        {
        }

    }
}
