/*
 * Imports favorites asynchronously into the given parent folder and reports success.
 */
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    public interface IFavoritesImporter
    {
        Task<bool> Import(Folder parent);
    }
}
