/*
 * Holds one history row as public fields: record and URL identifiers, display data, app type,
 * timestamp, favicon and post body.
 */
using System.Diagnostics.CodeAnalysis;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.history
{
  public class HistoryItem
  {
    public long RecordId;
    public long UrlId;
    public string Url;
    public string Title;
    public CanvasAppType Type;

    public System.DateTime Timestamp;
    public string FavIconBase64;
    public string FavIconPath;
    public string PostBody;
    public string SystemInfo;
  }
}
