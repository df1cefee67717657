/*
 * Search provider for favorites and recents, with a translated display name and a single
 * FavoritesTypeAheadService in its Services.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.implementation;

namespace com.sap.nw.nwbc.runtime.implementation.search
{
  public class FavoritesSearchProvider : SearchProvider
  {
    public FavoritesSearchProvider(Connection connection) : base(connection)
    {
      string displayName = Translation.Get(NwbcTextID.SH_FAVORITES_AND_RECENTS);

      DisplayName = displayName;
      ThemedImageIconUrl = "ShellElements/RatingIndicatorDeepGrayOutline_16px.png";

      var favoritesTypeahead = new FavoritesTypeAheadService();

      Services.Add(favoritesTypeahead);
    }

    public override string ImageUrl
    {
      get
      {
        // The getter always rebuilds the URL from the theme base plus ThemedImageIconUrl, so a
        // value passed to the setter is not read back here.
        return ThemeImage.GetThemeBase().OriginalString + ThemedImageIconUrl;
      }
      set
      {
        base.ImageUrl = value;
      }
    }
  }
}
