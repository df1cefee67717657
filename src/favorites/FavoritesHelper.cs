using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using System.Xml.Serialization;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// Helper class for favorites.
    ///
    /// Purely static, no fields, no members.
    /// </summary>
    static class FavoritesHelper
    {
        /// <summary>
        /// Only the top-level loop resets padding to 0 for each folder. Items directly under root
        /// are written without indentation.
        /// </summary>
        internal static string DumpAllToString(IFolder root)
        {
            var result = "";

            foreach (var item in root.Items)
            {
                if (item.IsFolder)
                {
                    var padding = 0;

                    result += DumpFolder(item as IFolder, ref padding);
                }
                else
                {
                    result = result + item.Name + "\n";
                }
            }

            return result;
        }

        /// <summary>
        /// Padding is passed by ref and grows by 2 for every subfolder while it is dumped, so
        /// sibling subfolders are indented alike.
        /// </summary>
        internal static string DumpFolder(IFolder folder, ref int padding)
        {
            var result = "";

            var padstr = "";
            for (var i = 0; i < padding; i++)
            {
                // The indent is built from the padding value at entry. Nested folders that raise
                // padding do not change the indent of this folder's own items.
                padstr = padstr + " ";
            }

            result = result + padstr + "<" + folder.Name + ">\n";

            foreach (var item in folder.Items)
            {
                if (item.IsFolder)
                {
                    padding += 2;
                    result += DumpFolder(item as IFolder, ref padding);
                    padding -= 2;
                }
                else
                {
                    result = result + padstr + "  " + item.Name + "\n";
                }
            }

            return result;
        }
    }
}
