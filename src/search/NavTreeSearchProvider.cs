/*
 * Search provider for standard navigation items, with a translated display name and a single
 * NavTreeTypeAheadService in its Services.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.implementation;

namespace com.sap.nw.nwbc.runtime.implementation.search
{
  public class NavTreeSearchProvider : SearchProvider
  {
    public NavTreeSearchProvider(Connection connection) : base(connection)
    {
      string displayName = Translation.Get(NwbcTextID.SH_STANDARD_NAVIGATION_ITEMS);

      DisplayName = displayName;
      ThemedImageIconUrl = "ShellElements/GenericItem.png";

      var navTreeTypahead = new NavTreeTypeAheadService();

      Services.Add(navTreeTypahead);
    }

    public override string ImageUrl
    {
      get
      {
        // The getter always rebuilds the URL from the theme base plus the themed icon path, so a
        // set value is not returned here.
        return ThemeImage.GetThemeBase().OriginalString + ThemedImageIconUrl;
      }
      set
      {
        base.ImageUrl = value;
      }
    }
  }
}
