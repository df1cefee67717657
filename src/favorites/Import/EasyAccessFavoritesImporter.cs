using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Import
{
    /// <summary>
    ///     Used for Easy access favorite imports
    /// </summary>
    internal class EasyAccessFavoritesImporter : IFavoritesImporter, IEasyAccessFavoritesImporter
    {
        /// <summary>
        ///     The source data, this is the list of <see cref="Node" />s retrieved from the
        ///     <see cref="ISapSystemApiConnection" />
        /// </summary>
        private List<Node> _source;

        /// <summary>
        ///     Imports the stored data into the parent object as configured by <see cref="SetSource" />
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public async Task<bool> Import(Folder parent)
        {
            // Any exception is logged and reported as false. Nodes already imported before the
            // failure stay in the parent folder, since nothing removes them.
            try
            {
                IFolder _parent = parent;
                // Without a prior SetSource call there is nothing to import, so the result is
                // false rather than true.
                if (_source != null)
                {
                    foreach (Node node in _source)
                    {
                        // Nodes are awaited one at a time, so folders and favorites are added in
                        // source order.
                        await ImportUtil.CreateEasyAccessFavorites(node, _parent);
                    }

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "EasyAccessFavImport");
                return false;
            }
        }

        /// <summary>
        ///     Initializes the source data
        /// </summary>
        /// <param name="source">
        ///     A list of <see cref="Node" />s, this is the easy access favorites
        ///     retrieved from the <see cref="ISapSystemApiConnection" />
        /// </param>
        public void SetSource(List<Node> source)
        {
            _source = source;
        }
    }
}
