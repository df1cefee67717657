/*
 * Importer contract that takes a list of nodes as its source.
 */
using System.Collections.Generic;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    public interface IEasyAccessFavoritesImporter
    {
        void SetSource(List<Node> source);
    }
}
