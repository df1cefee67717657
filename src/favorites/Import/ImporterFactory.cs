using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.favorites.Import
{
    /// <summary>
    ///     Creates concrete instances of <see cref="IFavoritesImporter" />
    /// </summary>
    internal class ImporterFactory
    {
        /// <summary>
        ///     Creates a concrete instance of <see cref="IFavoritesImporter" /> based on the <see cref="ImportType" />
        /// </summary>
        /// <param name="type">The import type</param>
        /// <param name="path">
        ///     (Required for <see cref="ImportType.IE" />, <see cref="ImportType.Chrome" />,
        ///     <see cref="ImportType.File" />)
        /// </param>
        /// <returns></returns>
        internal IFavoritesImporter Create(ImportType type, string path)
        {
            // Types without a case fall through the switch and leave this null, so callers must
            // check the result.
            IFavoritesImporter importer = null;

            switch (type)
            {
                case ImportType.IE:
                    importer = new InternetExplorerFavoritesImporter(path);
                    break;
                case ImportType.Chrome:
                    importer = new ChromeFavoritesImporter(path);
                    break;
                case ImportType.File:
                    importer = new ExportFileImporter(path);
                    break;
                // EasyAccess takes no path; its data is supplied later through SetSource on
                // IEasyAccessFavoritesImporter.
                case ImportType.EasyAccess:
                    importer = new EasyAccessFavoritesImporter();
                    break;
            }

            return importer;
        }
    }
}
