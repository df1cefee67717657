/*
 * Holds one history record as a plain mutable data object. The full constructor fills every field
 * except Migrate from its arguments, while the empty constructor leaves all fields at their
 * defaults.
 */
using System;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.runtime.implementation.history
{
  class HistoryEntry
  {
    public string NodeId;
    public string Url;
    public string Title;
    public CanvasAppType AppType;
    public bool Hidden;
    public bool Unbound;
    public int VisitCount;
    public string ProofSample;
    public string Postbody;
    public string SystemInfo;
    public string Param;
    public DateTime Timestamp;
    public bool Migrate;

    public HistoryEntry(
      string nodeId,
      string url,
      string title,
      CanvasAppType appType,
      bool hidden,
      bool unbound,
      int visitCount,
      string proofSample,
      string postbody,
      string systemInfo,
      string param,
      DateTime timestamp)
    {
      this.NodeId = nodeId;
      this.Url = url;
      this.Title = title;
      this.AppType = appType;
      this.Hidden = hidden;
      this.Unbound = unbound;
      this.VisitCount = visitCount;
      this.ProofSample = proofSample;
      this.Postbody = postbody;
      this.SystemInfo = systemInfo;
      this.Param = param;
      this.Timestamp = timestamp;
      // Migrate has no constructor parameter, so every entry built this way starts with it false.
      this.Migrate = false;
    }

    /// <summary>
    /// Leaves every field at its default: null strings, zero visit count, false flags and
    /// DateTime.MinValue.
    /// </summary>
    public HistoryEntry()
    {
    }
  }
}
