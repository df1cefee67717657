/*
 * Synthetic root node with no connection whose children are the merged navigation trees of every
 * active connection in FederatedRuntime.INSTANCE. A connection that throws while returning its
 * tree is logged and skipped, so one failing connection never hides the others.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Node = com.sap.nw.nwbc.model.api.runtime.Node;

namespace com.sap.nw.nwbc.runtime.implementation
{
  internal class VirtualRoot : MutableNode
  {
    private const string VIRTUAL_ROOT_ID = "__VIRTUAL_ROOT__";

    /// <summary>
    /// All instances share the same fixed ID and the NO_CONNECTION placeholder.
    /// </summary>
    public VirtualRoot() : base(SyntheticRuntime.NO_CONNECTION, VIRTUAL_ROOT_ID)
    {
      // The display name, canvas type and URL are set through the IMutableNode2 view of the node.
      IMutableNode2 self = this;
      self.DisplayName = "$VirtualRoot$";
      self.CanvAppType = CanvasAppType.NO_CANVAS;
      self.Url = "";
    }

    /// <summary>
    /// Returns true at the first connection with a non-empty tree and does not query the rest;
    /// errors count as having no children.
    /// </summary>
    public override async Task<bool> HasChildren()
    {
      foreach (Connection activeConnection in FederatedRuntime.INSTANCE.ActiveConnections)
      {
        try
        {
          ICollection<Node> navigationNodes = await activeConnection.GetNavigationTree();

          if (navigationNodes != null && navigationNodes.Count > 0)
          {
            return true;
          }
        }
        catch (Exception e)
        {
          Log.LogException(e, "Failed to get navigation tree from connection: " + activeConnection.Name);
        }
      }

      return false;
    }

    /// <summary>
    /// Trees are appended in connection order; null trees are skipped, so the result is empty
    /// rather than null when nothing loads.
    /// </summary>
    public override async Task<IList<Node>> GetChildren()
    {
      var children = new List<Node>();

      foreach (Connection activeConnection in FederatedRuntime.INSTANCE.ActiveConnections)
      {
        try
        {
          ICollection<Node> navTree = await activeConnection.GetNavigationTree();

          if (navTree != null)
          {
            children.AddRange(navTree);
          }
        }
        catch (Exception e)
        {
          Log.LogException(e, "Failed to get navigation tree from connection: " + activeConnection.Name);
        }
      }

      return children;
    }
  }
}
