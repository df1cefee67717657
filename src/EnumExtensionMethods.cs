/*
 * Translates connection types between the remoting enum and the runtime enum, one extension method
 * per direction. Each maps the five members Abap, Abap_Without_Login, Portal_Without_Login, Portal
 * and Fiori to the member of the same name, so a round trip returns the starting value. Any other
 * value throws ArgumentException.
 */
using System;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation
{
    public static class EnumExtensionMethods
    {
        /// <summary>
        /// Well a converter method between two enums with different values ...
        /// </summary>
        /// <param name="remotingType">the type from the existing enum</param>
        /// <returns>the corresponding type in the new enum</returns>
        public static ConnectionType ToRuntimeConnectionType(this com.sap.nw.nwbc.remoting.implementation.ConnectionType remotingType)
        {
            // Members are matched by name, not by numeric value, so the two enums may give the
            // same kind different numbers. A value outside the five listed, such as a cast
            // integer, falls through to the throw.
            if (remotingType == com.sap.nw.nwbc.remoting.implementation.ConnectionType.Abap) return ConnectionType.Abap;
            if (remotingType == com.sap.nw.nwbc.remoting.implementation.ConnectionType.Abap_Without_Login) return ConnectionType.Abap_Without_Login;
            if (remotingType == com.sap.nw.nwbc.remoting.implementation.ConnectionType.Portal_Without_Login) return ConnectionType.Portal_Without_Login;
            if (remotingType == com.sap.nw.nwbc.remoting.implementation.ConnectionType.Portal) return ConnectionType.Portal;
            if (remotingType == com.sap.nw.nwbc.remoting.implementation.ConnectionType.Fiori) return ConnectionType.Fiori;
            throw new ArgumentException("unknown remotingType: " + remotingType);
        }

        public static com.sap.nw.nwbc.remoting.implementation.ConnectionType ToRemotingConnectionType(this ConnectionType runtimeType)
        {
            switch(runtimeType)
            {
                case ConnectionType.Abap:
                    return com.sap.nw.nwbc.remoting.implementation.ConnectionType.Abap;
                case ConnectionType.Abap_Without_Login:
                    return com.sap.nw.nwbc.remoting.implementation.ConnectionType.Abap_Without_Login;
                case ConnectionType.Portal_Without_Login:
                    return com.sap.nw.nwbc.remoting.implementation.ConnectionType.Portal_Without_Login;
                case ConnectionType.Portal:
                    return com.sap.nw.nwbc.remoting.implementation.ConnectionType.Portal;
                case ConnectionType.Fiori:
                    return com.sap.nw.nwbc.remoting.implementation.ConnectionType.Fiori;
                default:
                    // Any runtime value without a case ends up here, so a member added to either
                    // enum needs a matching case in both methods.
                    throw new ArgumentException("unknown runtimeType: " + runtimeType);
            }
        }
    }
}
