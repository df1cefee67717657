/*
 * Holds one favorite's data as plain properties; the parser in this document fills them from a
 * Favorite element's attributes and sets IsUsed, which only the assembly can set.
 */
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    public class Favorite : IFavorite
    {
        public string Uuid { get; internal set; }
        public string Name { get; set; }
        public string NodeId { get; set; }
        public CanvasAppType CanvasAppType { get; set; }
        public string Url { get; set; }
        public ConnectionType Type { get; set; }
        public bool IsUsed { get; internal set; }
        public bool IsSystemFavorite { get; set; } = false;
    }
}
