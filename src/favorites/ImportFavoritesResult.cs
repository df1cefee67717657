/*
 * Lists the results a favorites import can report: Success, Failed, or one of four more specific
 * outcomes.
 */
namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    public enum ImportFavoritesResult
    {
        Success,
        Failed,
        InvalidZipArchive,
        InvalidParentFolder,
        InvalidUser,
        NoFavoritesFound
    }
}
