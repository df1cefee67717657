/*
 * Gathers the search providers shown in Quick Launch and keeps them in one shared list that is
 * guarded by its own lock. GetAll starts background tasks that load providers from configuration,
 * from the active backend's application tree and for desktop search. It also adds the Favorites,
 * navigation tree and transaction providers and the providers of secondary connections. Most
 * providers are mirrored as read-only landscape services, and Sort applies the per-connection
 * enabled state and order saved in settings. Remove bumps a revision counter, so that task results
 * still running from before a reset are thrown away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.search;
using com.sap.nw.nwbc.runtime.implementation.search;
using com.sap.nw.nwbc.search.implementation;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using System.Collections;

namespace com.sap.nw.nwbc.runtime.implementation.services
{
	/// <summary>
	/// Implements ISearchProviderService. Callers use GetAll or GetAllAsync to read the list and
	/// Reset or Remove to rebuild or clear it.
	/// </summary>
	public class SearchProviderService : ISearchProviderService
	{
		// NWBC-3490: Save Sort Order for Search
		private const string SORTPRIO_PREFIX = "SP_SortPrio_";
		/// <summary>
		/// Settings keys are built as prefix + DisplayName + "_" + GUID and stored per connection
		/// name. The same scheme is used for both the sort priority and the enabled state.
		/// </summary>
		private const string ISENABLED_PREFIX = "SP_IsEnabled_";
		/// <summary>
		/// Holds every provider found so far and is also the lock object for all changes to the
		/// list. GetAll returns a copy of this list, not the list itself.
		/// </summary>
		private readonly List<SearchProvider> _searchProviders = new List<SearchProvider>();

		/// <summary>
		/// Landscape services created by MixinBackendSearchProvider are recorded here so that
		/// RemoveMixedInSearchProviders can unregister exactly those services from the landscape.
		/// </summary>
		private List<LandscapeServiceSearchProvider> _mixedInServices = new List<LandscapeServiceSearchProvider>();

		/// <summary>
		/// Once set, GetAll and AddByConnection skip their one-time additions. Remove clears both
		/// flags so the additions can happen again after a reset.
		/// </summary>
		private bool _backendSearchProvidersAlreadyMixedIn;
		private bool _remoteSearchProvidersAlreadyMixedIn;
		/// <summary>
		/// Incremented by Remove. Each task continuation captures the value at start and drops its
		/// results if the value has changed since.
		/// </summary>
		private int _searchProvidersRevision;
		/// <summary>
		/// A null task means the step has not been started. Task.CompletedTask marks a step that
		/// does not apply, so GetAll does not try it again.
		/// </summary>
		private Task _getLocalSearchProvidersTask;
		private Task _getBackendSearchProvidersTask;
		private Task _createDesktopSearchProviderTask;

		/// <summary>
		/// Set by the desktop task's continuation. Sort uses it to recognise the desktop provider
		/// by reference.
		/// </summary>
		private SearchProvider _desktopSearchProvider;

		/// <summary>
		/// Remembers the secondary connection passed to the last AddByConnection call and the last
		/// provider enabled for it. A repeated call with the same connection returns the cached
		/// provider.
		/// </summary>
		private AbapSecondaryConnection _lastEnabledSubConnectionForSearch;
		private SearchProvider _lastEnabledSubConnectionSearchProvider;

		[Inject] internal IUiCallbackService UiCallback { get; set; }
		[Inject] internal IConnectionService ConnectionService { get; set; }
		[Inject] internal FederatedRuntime FederatedRuntime { get; set; }

		/// <summary>
		/// Expose the settings key prefixes so that other code can read or write the same sort and
		/// enabled entries that Sort uses.
		/// </summary>
		public string SortPrioPfx { get => SORTPRIO_PREFIX; }
		public string IsEnabledPfx { get => ISENABLED_PREFIX; }

		/// <summary>
		/// Registers a read-only landscape service that mirrors the provider. It is not saved, it
		/// is final, and it shares the provider's GUID, name and enabled state. The service is
		/// tracked in _mixedInServices.
		/// </summary>
		public void MixinBackendSearchProvider(SearchProvider searchProvider)
		{
			LandscapeServiceSearchProvider service = new LandscapeServiceSearchProvider();
			service.GUID = searchProvider.GUID;
			_mixedInServices.Add(service);

			service.Name = searchProvider.DisplayName;
			service.ToBeSaved = false;
			service.Final = true;
			service.IsReadOnly = true;
			service.IsEnabled = searchProvider.IsEnabled;

			// Marking the provider stops the backend task continuation from mixing it in a second
			// time.
			searchProvider.IsMixedIn = true;

			if (searchProvider is OpenSearchProvider)
			{
				// OpenSearch providers are shown as plain links to their description URL.
				service.Url = ((OpenSearchProvider)searchProvider).DescriptionUrl;
				service.Type = SearchCanvasAppType.ApplicationLink;
			}
			else
			{
				// not all providers have a URL (e.g. Favorites) see checks in ClassicCanvasSearchService NWBC-3228
				ClassicCanvasSearchService ser = searchProvider.Services.OfType<ClassicCanvasSearchService>().FirstOrDefault();
				// When the provider has no classic canvas service, the service keeps no URL and no
				// type.
				if (ser != null)
				{
					service.Url = ser.Url;
					// This maps each canvas type to its search type. GetCustom uses the reverse
					// mapping, so a custom service converted back keeps its canvas type.
					switch (ser.Type)
					{
						case CanvasAppType.STATIC_URL:
							service.Type = SearchCanvasAppType.ApplicationLink;
							break;
						case CanvasAppType.GUI:
							service.Type = SearchCanvasAppType.Transaction;
							break;
						case CanvasAppType.CLASSIC_URL:
							service.Type = SearchCanvasAppType.FavoriteItem;
							break;
						case CanvasAppType.TREE:
							service.Type = SearchCanvasAppType.Bookmark;
							break;
						case CanvasAppType.WEBDYNPRO:
							service.Type = SearchCanvasAppType.WebDynpro;
							break;
						case CanvasAppType.NATIVE:
							service.Type = SearchCanvasAppType.NativeGui;
							break;
						case CanvasAppType.RUNTIME:
							service.Type = SearchCanvasAppType.WorkCenterPage;
							break;
						case CanvasAppType.APPLICATION:
							service.Type = SearchCanvasAppType.Application;
							break;
						default:
							// unknown type - mixins for SolMan integration
							service.Type = SearchCanvasAppType.ApplicationLink;
							break;
					}
				}
			}

			// Registering the service makes the provider appear among the landscape's search
			// services.
			Landscape.Instance.AddService(service);
		}

		/// <summary>
		/// Clears everything and then starts a new collection in the background. Reset returns
		/// without waiting for it.
		/// </summary>
		public void Reset()
		{
			using (new Footprint())
			{
				Remove();

				// start task for receiving available search providers
				Task.Run(GetAllAsync);
			}
		}

		/// <summary>
		/// Clears the list under the lock and bumps the revision. After this, results from older
		/// task continuations are discarded.
		/// </summary>
		public void Remove()
		{
			using (new Footprint())
			{
				RemoveMixedInSearchProviders();

				lock (_searchProviders)
				{
					_searchProviders.Clear();
					_searchProvidersRevision++;
					// Setting the tasks to null lets the next GetAll start all three loads again.
					_getBackendSearchProvidersTask = null;
					_getLocalSearchProvidersTask = null;
					_createDesktopSearchProviderTask = null;
					_backendSearchProvidersAlreadyMixedIn = false;
					_remoteSearchProvidersAlreadyMixedIn = false;
				}
			}
		}

		/// <summary>
		/// Clears each provider's mixed-in flag and unregisters every tracked landscape service.
		/// Both steps happen under the list lock.
		/// </summary>
		private void RemoveMixedInSearchProviders()
		{
			lock (_searchProviders)
			{
				foreach (SearchProvider provider in _searchProviders)
				{
					if (provider.IsMixedIn)
					{
						provider.IsMixedIn = false;
					}
				}

				// The services are mixed in under the same lock.
				foreach (LandscapeServiceSearchProvider service in _mixedInServices)
				{
					Landscape.Instance.RemoveService(service);
				}

				_mixedInServices.Clear();
			}
		}

		/// <summary>
		/// Returns the first provider of the given type in list order, or the type's default value
		/// when there is none.
		/// </summary>
		public TSearchProvider TryGet<TSearchProvider>()
		{
			lock (_searchProviders)
			{
				return _searchProviders.OfType<TSearchProvider>().FirstOrDefault();
			}
		}

		/// <summary>
		/// Waits only for tasks that have already started. When all three are still null,
		/// GetAll(null) starts them and returns the list as it stands at that moment, before they
		/// finish.
		/// </summary>
		public async Task<List<SearchProvider>> GetAllAsync()
		{
			if (_getBackendSearchProvidersTask != null)
			{
				await _getBackendSearchProvidersTask;
			}

			if (_getLocalSearchProvidersTask != null)
			{
				await _getLocalSearchProvidersTask;
			}
			if (_createDesktopSearchProviderTask != null)
			{
				await _createDesktopSearchProviderTask;
			}

			return GetAll(null);
		}

		/// <summary>
		/// Builds or extends the shared list and returns a copy of it. Search must be enabled and
		/// the active connection must not be Mobile; otherwise the result is empty. The three tasks
		/// start once per revision, and the synchronous providers are added once per login.
		/// </summary>
		public List<SearchProvider> GetAll(Connection subCon)
		{
			using (Footprint footprint = new Footprint())
			{
				// This is null unless subCon is a secondary ABAP connection. AddByConnection then
				// runs with null.
				AbapSecondaryConnection asCon = subCon as AbapSecondaryConnection;

				List<SearchProvider> providers = new List<SearchProvider>();

				/* do not use IActiveRuntime service! (endless loop!!) within the Model interface
				 * We will set a LogOnState within the activeConnection.
				 * Values: Offline, Online */
				Connection activeConnection = ConnectionService.ActiveConnection;
				bool isLoggedIn = ConnectionService.IsLoggedIn(null);
				bool isCreativity = (activeConnection != null) && (activeConnection.Type == ConnectionType.Mobile);

				// nothing to do if search functionality is disabled
				if (!CfgSingleProperty.Get<bool>(CfgEnums.QuickLaunchSearchEnabled) || isCreativity)
				{
					return providers;
				}

				// The continuations below compare against this captured value to notice a Remove
				// that happened while they were running.
				int revision = _searchProvidersRevision;

				/* --- 1. Synchron initilisation --- */
				// start task for receiving local search categories from settings
				if (_getLocalSearchProvidersTask == null)
				{
					// Adds the providers from configuration that were loaded by GetCustom.
					// Providers without a saved priority (int.MaxValue) are numbered on from the
					// current count. Sort then runs with the captured connection.
					_getLocalSearchProvidersTask = GetCustom()
						.ContinueWith(previousTask =>
						{
							List<SearchProvider> searchProviders = previousTask.Result;
							if ((searchProviders != null) && (searchProviders.Count > 0))
							{
								// This is a quick check before taking the lock. It is repeated
								// under the lock because Remove can run in between.
								if (_searchProvidersRevision == revision)
								{
									int sortPrio = _searchProviders.Count;
									lock (_searchProviders)
									{
										// checked again under the lock that Remove() holds
										if (_searchProvidersRevision != revision)
										{
											return;
										}
										foreach (SearchProvider provider in searchProviders)
										{
											if (provider.SortPriority == int.MaxValue)
											{
												provider.SortPriority = sortPrio++;
											}
											_searchProviders.Add(provider);
										}
									}
									// calculate priorities
									Sort(activeConnection, _desktopSearchProvider);
								}
							}
						});
				}

				// start task for mixing in backend search categories
				if (_getBackendSearchProvidersTask == null)
				{
					// Only a logged-in NwbcConnection that is not a Hub is asked for its
					// application tree. In every other case the task is marked as completed.
					if ((activeConnection != null) &&
						(activeConnection.Type != ConnectionType.Hub) && (activeConnection is NwbcConnection) &&
						isLoggedIn)
					{
						_getBackendSearchProvidersTask = GetSearchProviders(activeConnection)
							.ContinueWith(previousTask =>
							{
								// A failed fetch gives no providers, so the stored task does not fault.
								List<SearchProvider> searchProviders = previousTask.Status == TaskStatus.RanToCompletion ? previousTask.Result : null;
								// A failed or cancelled fetch and an empty result are treated the
								// same way, and nothing is added.
								if ((searchProviders != null) && (searchProviders.Count > 0))
								{
									if (revision == _searchProvidersRevision)
									{
										int sortPriority = _searchProviders.Count;
										try
										{
											lock (_searchProviders)
											{
												// checked again under the lock that Remove() holds
												if (revision != _searchProvidersRevision)
												{
													return;
												}
												foreach (SearchProvider provider in searchProviders)
												{
													// A provider is mixed in only when not already
													// marked, so it is never registered twice as a
													// landscape service.
													if (!provider.IsMixedIn)
													{
														MixinBackendSearchProvider(provider);
													}
													if (provider.SortPriority == int.MaxValue)
													{
														provider.SortPriority = sortPriority++;
													}
													_searchProviders.Add(provider);
												}
											}
											// calculate priorities
											Sort(activeConnection, _desktopSearchProvider);
										}
										catch (Exception e)
										{
											// Errors while mixing in or sorting are logged with
											// the runtime's name and then swallowed, so the stored
											// task does not fault.
											Log<Ambits.Runtime>.LogException(e, "Failed to get search categories from runtime: " + activeConnection.Runtime.Name);
										}
									}
								}
							});
					}
					else
					{
						// fix NWBC-4237: "Search for Services" shows no content - search provider list from connection requested more than once
						_getBackendSearchProvidersTask = Task.CompletedTask;
					}
				}

				// start task for desktop search provider
				if (_createDesktopSearchProviderTask == null)
				{
					CfgProperty property = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.ShowDesktopSearchQuickLaunch);
					// The provider is offered when the setting can still be changed, or when it is
					// final and true. The actual enabled state comes from Sort.
					if (!property.IsReadOnly || (bool)property.Value)
					{
						if (DesktopSearch.IsEnabled)
						{
							string displayName = Translation.Get(NwbcTextID.SH_SEARCH_DESKTOP);
							// Builds a Windows Search "search-ms:" URL template with a {0}
							// placeholder, on the synthetic no-connection runtime.
							_createDesktopSearchProviderTask = SearchProvider.Create(SyntheticRuntime.NO_CONNECTION,
								"search-ms:{0}", false, CanvasAppType.STATIC_URL)
								.ContinueWith(previousTask =>
								{
									// This continuation does not check the revision. It appends
									// the provider at the current end of the list.
									_desktopSearchProvider = previousTask.Result;
									if (_desktopSearchProvider != null)
									{
										_desktopSearchProvider.DisplayName = displayName;
										lock (_searchProviders)
										{
											_desktopSearchProvider.SortPriority = _searchProviders.Count;
											_searchProviders.Add(_desktopSearchProvider);
										}
									}
								});
						}
						else
						{
							// fix NWBC-4166: "Reset Quick Launch" causes multiple "Desktop" entries in Quick Launch - desktop search provider gets added more than once
							_createDesktopSearchProviderTask = Task.CompletedTask;
						}
					}
					else
					{
						// fix NWBC-4166: "Reset Quick Launch" causes multiple "Desktop" entries in Quick Launch - desktop search provider gets added more than once
						_createDesktopSearchProviderTask = Task.CompletedTask;
					}
				}

				/* --- 2. Asynchron initilisation --- */
				// mixin search providers as connection-dependent service (this then happens once only at startup)
				if (!_backendSearchProvidersAlreadyMixedIn && isLoggedIn)
				{
					// Hub connections never get Favorites or navigation tree providers.
					bool isHub = (activeConnection != null) && (activeConnection.Type == ConnectionType.Hub);

					// add favorites search provider for BCS backend connections
					CfgProperty property = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.ShowFavoritesQuickLaunch);
					// Same rule as for desktop search: the provider is added unless the setting is
					// final and false.
					if (!property.IsReadOnly || (bool)property.Value)
					{
						if (!isHub && (activeConnection != null))
						{
							FavoritesSearchProvider favoritesSearchProvider = new FavoritesSearchProvider(activeConnection);
							MixinBackendSearchProvider(favoritesSearchProvider);
							lock (_searchProviders)
							{
								favoritesSearchProvider.SortPriority = _searchProviders.Count;
								_searchProviders.Add(favoritesSearchProvider);
							}
						}
					}

					// add the "bookmark service" search provider that replaces the tree, if it is configured
					property = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.EnableQuickLaunchServiceBCS);
					if (!property.IsReadOnly || (bool)property.Value)
					{
						if (!isHub && (activeConnection != null))
						{
							NavTreeSearchProvider searchProvider = new NavTreeSearchProvider(activeConnection);
							MixinBackendSearchProvider(searchProvider);
							lock (_searchProviders)
							{
								searchProvider.SortPriority = _searchProviders.Count;
								_searchProviders.Add(searchProvider);
							}
						}
					}

					// add transaction search provider by connection (server nodes)
					property = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.ShowServerApplicationsQuickLaunch);
					// The transaction provider is added only for a logged-in ABAP connection.
					if (!property.IsReadOnly || ((bool)property.Value && activeConnection != null))
					{
						if (isLoggedIn && activeConnection.Type == ConnectionType.ABAP)
						{
							TransactionSearchProvider searchProvider = new TransactionSearchProvider(activeConnection);
							MixinBackendSearchProvider(searchProvider);

							lock (_searchProviders)
							{
								searchProvider.SortPriority = _searchProviders.Count;
								_searchProviders.Add(searchProvider);
							}
						}
					}

					// only at this point the called methods foster the search providers within _searchProviders
					_backendSearchProvidersAlreadyMixedIn = true;
					// Sort applies the saved priorities and enabled states to the providers that
					// were just added and renumbers the whole list.
					Sort(activeConnection, _desktopSearchProvider);
				}

				// review if there are more search provider called "services" within the connections
				AddByConnection(asCon);

				// The copy is taken under the lock, so callers get a stable list while tasks keep
				// changing the shared one.
				lock (_searchProviders)
				{
					footprint.SetResult(_searchProviders.Count + " found.");

					if (_searchProviders.Count > 0)
					{
						Log.Verbose("FederatedRuntime found these search providers:");

						foreach (SearchProvider provider in _searchProviders)
						{
							providers.Add(provider);

							Log.Verbose(provider.DisplayName +
								" provider.IsEnabled:" + provider.IsEnabled.ToString() +
								" provider.IsHidden:" + provider.IsHidden.ToString());
						}
					}
				}

				return providers;
			}
		}

		/// <summary>
		/// Converts each configured landscape search service with a set URL into a provider,
		/// awaiting each creation one after another. Any exception is logged, and the providers
		/// converted so far are still returned.
		/// </summary>
		public async Task<List<SearchProvider>> GetCustom()
		{
			List<SearchProvider> providers = new List<SearchProvider>();

			try
			{
				/* --- 1. Synchron code --- */
				// extract custom search provider from NwbcConfig
				List<LandscapeServiceSearchProvider> customSearchProviders =
					Landscape.Instance.GetServices<LandscapeServiceSearchProvider>();

				// convert into Runtime.SearchProvider
				foreach (LandscapeServiceSearchProvider service in customSearchProviders)
				{
					string url = service.Url;
					// Services without a URL are skipped.
					if (url.IsSet())
					{
						string mnemonic = service.Mnemonic;
						SearchCanvasAppType type = service.Type;
						Connection connection = SyntheticRuntime.WEB_CONNECTION;
						Connection ac = ConnectionService.ActiveConnection;

						if (ac != null && ac.Url.IsSet())
						{
							try
							{
								if (new Uri(ac.Url).Authority == new Uri(url).Authority)
								{
									connection = ac;
								}
							}
							catch (Exception e)
							{
								Log<Ambits.Runtime>.Debug("Failed to compare URLs: ", ac.Url, " == ", url, " ==> ",
									e.Message);
							}
						}

						CanvasAppType canvasAppType;
						// Unknown search types fall back to STATIC_URL.
						switch (type)
						{
							case SearchCanvasAppType.ApplicationLink:
								canvasAppType = CanvasAppType.STATIC_URL;
								break;
							case SearchCanvasAppType.FavoriteItem:
								canvasAppType = CanvasAppType.CLASSIC_URL;
								break;
							case SearchCanvasAppType.WebDynpro:
								canvasAppType = CanvasAppType.WEBDYNPRO;
								break;
							case SearchCanvasAppType.WorkCenterPage:
								canvasAppType = CanvasAppType.RUNTIME;
								break;
							case SearchCanvasAppType.Transaction:
								canvasAppType = CanvasAppType.GUI;
								break;
							case SearchCanvasAppType.Application:
								canvasAppType = CanvasAppType.APPLICATION;
								break;
							case SearchCanvasAppType.NativeGui:
								canvasAppType = CanvasAppType.NATIVE;
								break;
							case SearchCanvasAppType.Bookmark:
								canvasAppType = CanvasAppType.TREE;
								break;
							default:
								// legacy behaviour
								canvasAppType = CanvasAppType.STATIC_URL;
								break;
						}

						// A null result from Create skips the service. The configured name,
						// mnemonic and GUID are copied onto the provider, which ties it back to
						// its settings keys.
						SearchProvider provider = await SearchProvider.Create(connection, url, true, canvasAppType);
						if (provider != null)
						{
							provider.DisplayName = service.Name;
							provider.Mnemonic = mnemonic;
							provider.GUID = service.GUID;
							providers.Add(provider);
						}
					}
				}
			}
			catch (Exception e)
			{
				Log<Ambits.Runtime>.LogException(e, "Failed to retrieve custom search providers from NwbcConfig");
			}

			return providers;
		}

		/// <summary>
		/// Orders providers by ascending SortPriority and breaks ties by DisplayName with
		/// CompareTo.
		/// </summary>
		internal class SearchProviderComparer : IComparer<SearchProvider>
		{
			public int Compare(SearchProvider x, SearchProvider y)
			{
				SearchProvider sp1 = x as SearchProvider;
				SearchProvider sp2 = y as SearchProvider;

				if ((sp1 != null) && (sp2 != null))
				{
					// The sign of the difference gives the order. For example, priorities 3 and 5
					// give -2, so the provider with priority 3 comes first.
					int sortPriority = sp1.SortPriority - sp2.SortPriority;
					if (sortPriority != 0)
					{
						return sortPriority;
					}
				}

				return x.DisplayName.CompareTo(y.DisplayName);
			}
		}

		/// <summary>
		/// Applies saved settings and then rewrites SortPriority as each provider's index in the
		/// sorted list. When connection is null, the active connection is used. With no connection
		/// at all, settings are skipped and only the sort and renumbering happen.
		/// </summary>
		private void Sort(Connection connection, SearchProvider desktopSearchProvider)
		{
			if (connection == null)
			{
				connection = ConnectionService.ActiveConnection;
			}

			// get enabled states
			CfgProperty searchFavorites = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.ShowFavoritesQuickLaunch);
			CfgProperty searchBookmarks = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.EnableQuickLaunchServiceBCS);
			CfgProperty searchDesktop = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.ShowDesktopSearchQuickLaunch);
			CfgProperty showServerApplications = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.ShowServerApplicationsQuickLaunch);

			lock (_searchProviders)
			{
				// set enable state of search providers
				foreach (SearchProvider provider in _searchProviders)
				{
					if (connection != null)
					{
						string connectionName = connection.Name;
						// Providers without a GUID fall back to their connection's name in the
						// settings key.
						string providerGuid = provider.GUID != null ? provider.GUID : provider.Connection.Name;

						// load sortprio
						int sortPriority = Settings.Fetch(SORTPRIO_PREFIX + provider.DisplayName + "_" + providerGuid, int.MaxValue, connectionName);
						// int.MaxValue is the default meaning that no priority is stored. A
						// provider with SortPriority -1 keeps that value.
						if (provider.SortPriority != -1 && sortPriority != int.MaxValue)
						{
							provider.SortPriority = sortPriority;
						}

						// The built-in providers take their default enabled state from their own
						// configuration setting. Any other provider defaults to enabled.
						if (provider is FavoritesSearchProvider)
						{
							provider.IsEnabled = Settings.Fetch(ISENABLED_PREFIX + provider.DisplayName + "_" + providerGuid, (bool)searchFavorites.Value, connectionName);
						}
						else if (provider is NavTreeSearchProvider)
						{
							provider.IsEnabled = Settings.Fetch(ISENABLED_PREFIX + provider.DisplayName + "_" + providerGuid, (bool)searchBookmarks.Value, connectionName);
						}
						else if (provider is TransactionSearchProvider)
						{
							provider.IsEnabled = Settings.Fetch(ISENABLED_PREFIX + provider.DisplayName + "_" + providerGuid, (bool)showServerApplications.Value, connectionName);

							if (provider.IsEnabled)
							{
								Log.Verbose("Search Provider: " + provider.DisplayName + " is enabled by admin setting or connection setting.");
							}
							else
							{
								Log.Verbose("Search Provider: " + provider.DisplayName + " is disabled by admin setting or connection setting.");
							}
						}
						else if (provider == desktopSearchProvider)
						{
							provider.IsEnabled = Settings.Fetch(ISENABLED_PREFIX + provider.DisplayName + "_" + providerGuid, (bool)searchDesktop.Value, connectionName);
						}
						else
						{
							provider.IsEnabled = Settings.Fetch(ISENABLED_PREFIX + provider.DisplayName + "_" + providerGuid, true, connectionName);
						}
					}
				}
				// sort providers
				_searchProviders.Sort(new SearchProviderComparer());

				// set rank of search providers = index in list of search providers
				int sortPrio = 0;
				// Renumbering gives consecutive values. For example, after sorting, priorities 4,
				// 9 and 9 become 0, 1 and 2.
				foreach (SearchProvider provider in _searchProviders)
				{
					provider.SortPriority = sortPrio++;
				}
			}
		}

		/// <summary>
		/// Adds transaction providers for the primary connection's secondary connections and
		/// enables only the one that belongs to the given connection. It returns that connection's
		/// enabled provider. When no provider is enabled in this call, it returns the previously
		/// cached one.
		/// </summary>
		public SearchProvider AddByConnection(AbapSecondaryConnection secondaryConnection)
		{
			List<Connection> subCons = RuntimeServices.Connections.PrimaryConnection?.SecondaryConnections;

			// Without secondary connections nothing is added, and null is returned.
			if (!subCons.IsAny())
			{
				return null;
			}
			// there was already handled a previous (first sub connection with search){
			if (_lastEnabledSubConnectionForSearch == secondaryConnection && secondaryConnection!=null)
			{
				// This is the short path for repeated calls with the same non-null connection. No
				// settings are re-applied.
				return _lastEnabledSubConnectionSearchProvider;
			}
			// The connection is remembered before any work is done, so a later call with the same
			// connection takes the short path.
			_lastEnabledSubConnectionForSearch = secondaryConnection;
			int sortPriority = _searchProviders.Count;

			// mixin search provider of sub-connections
			if (!_remoteSearchProvidersAlreadyMixedIn)
			{
				// NWBC-156 Show server applications in Quick Launch -> mix in all server connection transaction search
				// providers -> do this only ONCE at first sub connection with search provider!!
				foreach (Connection subCon in subCons)
				{
					// Only secondary backends that report a queried application service get a
					// transaction provider.
					if (subCon.Backend.GetSysParamValue(SystemInfoParamT.QUERIED_APP_SERVICE).IsSet())
					{
						TransactionSearchProvider searchProvider
							= new TransactionSearchProvider(subCon) { IsEnabled = true };

						lock (_searchProviders)
						{
							searchProvider.SortPriority = sortPriority++;
							_searchProviders.Add(searchProvider);
						}

						MixinBackendSearchProvider(searchProvider);
					}
				}

				// Sort(null, null) uses the active connection. The desktop provider is not
				// recognised here, so it takes the default enabled state in this pass.
				Sort(null,null);
				// only at this point the called methods foster the search provider within _searchProviders */
				_remoteSearchProvidersAlreadyMixedIn = true;
			}

			// are the search providers for the sub connections already mixed in?
			bool alreadyMixedIn = SearchProviderByRemoteConnectionAlreadyMixedIn(secondaryConnection);

			// A provider is added for the given connection only after the one-time pass, and only
			// when no provider with that exact connection object exists yet.
			bool subConnectionCanSupportSearch = (secondaryConnection != null) &&
				((Connection)secondaryConnection).Backend.GetSysParamValue(SystemInfoParamT.QUERIED_APP_SERVICE).IsSet();

			if (subConnectionCanSupportSearch && _remoteSearchProvidersAlreadyMixedIn && !alreadyMixedIn)
			{
				TransactionSearchProvider searchProvider
							= new TransactionSearchProvider((Connection)secondaryConnection) { IsEnabled = true };

				lock (_searchProviders)
				{
					searchProvider.SortPriority = sortPriority++;
					_searchProviders.Add(searchProvider);
				}
				MixinBackendSearchProvider(searchProvider);
				Sort(null, null);
			}
			// get enable state from settings, FALLBACK: FRUNTIREST-961:  use FEATURE_NWBC_SHOW_SERVER_APPS_QUICK_LAUNCH as default (only if the setting is not readonly)
			var connectionName = this.ConnectionService.ActiveConnection?.Name ;

			// Without an active connection, no enabled states are changed.
			if (connectionName!=null)
			{
				CfgProperty  showServerApplications = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.ShowServerApplicationsQuickLaunch);

				lock (_searchProviders)
				{
					foreach (SearchProvider s in _searchProviders)
					{
						// only remote sub connection search providers
						if(s.Connection is AbapSecondaryConnection)
						{
							// this sets the default value from the final config:NwbcConfiguration.ShowServerApplicationsQuickLaunch
							
							bool defaultValue = Settings.Fetch(ISENABLED_PREFIX + s.DisplayName + "_" + s.GUID,
								(bool)showServerApplications.Value, connectionName);

							// A stored false disables and hides the provider regardless of which
							// connection is current.
							if (!defaultValue)
							{
							Log.Verbose("Search provider: "+s.DisplayName+" is disabled in settings dialog, so deactivate provider!");
							s.IsEnabled = false;
							s.IsHidden = true;
							continue;
							}
							else
							{

								// determine of the searchprovider is enabled based on admin setting and current connection
								// initialize per search provider with false
								bool isEnabled = (s.Connection == secondaryConnection && s.Connection.Backend.GetSysParamValue(SystemInfoParamT.QUERIED_APP_SERVICE).IsSet());
								// Only the provider of the passed connection can be enabled, and
								// only if its backend supports the search. All other
								// secondary-connection providers become hidden.
								if (!isEnabled)
								{
									Log.Verbose("SearchProvider " + s.DisplayName + " will be disabled due to the following reasons:\n ");
									if (s.Connection != secondaryConnection)
									{
										Log.Verbose("provider.Connection != secondaryConnection =>");
										Log.Verbose("provider.Connection => " + s.Connection);
										Log.Verbose("secondaryConnection => " +secondaryConnection);
									}
									if (!s.Connection.Backend.GetSysParamValue(SystemInfoParamT.QUERIED_APP_SERVICE).IsSet()) {
									 	Log.Verbose("Provider.Connection GET_QUERIED_APP_SERVICE is not set.");
										if (!s.Connection.Backend.IsSystemInfoLoaded)
											Log.Verbose("Provider.Connection.SystemInfo is still null.");
									}

								}
								// A final admin setting overrides the per-connection result in
								// both directions.
								if (showServerApplications.IsReadOnly)
								{
									isEnabled = (bool)showServerApplications.Value;
									Log.Verbose("Search provider: " + s.DisplayName + " is disabled via final admin setting ShowServerApplicationsQuickLaunch" );
								}
								s.IsEnabled = isEnabled;
								s.IsHidden = !isEnabled;

								// FALBACK:
								// make a local copy of the enabled provider for comparison in GetAll() if provider-Search is changing in the Settings-Dialog
								// check NWBC-3328: 04. re-open Settings dialogue and change back the Jump-Search back to visible and save, the same Error
								// is called as in validation phase no. 03 -> if (!alreadyMixedIn && isLoggedIn).
								// If this happens systemInfo is null and we get no _queriedAbapSearchOptions and no provider will be returned!
								if (isEnabled)
									_lastEnabledSubConnectionSearchProvider=s;
							}
						}
					}
				}
			}
			// This may be null when no provider has been enabled yet.
			return _lastEnabledSubConnectionSearchProvider;
		}

		/// <summary>
		/// Matches by reference, so an equal but distinct connection object does not count as mixed
		/// in.
		/// </summary>
		private bool SearchProviderByRemoteConnectionAlreadyMixedIn(AbapSecondaryConnection connection)
		{
			bool mixedIn;
			lock (_searchProviders)
			{
				mixedIn = _searchProviders.Any(searchProvider => ReferenceEquals(searchProvider.Connection, connection));
			}

			return mixedIn;
		}

		/// <summary>
		/// Turns the visible, enabled nodes of the backend's application tree into providers. When
		/// the backend has no root, the result is empty.
		/// </summary>
		private async Task<List<SearchProvider>> GetSearchProviders(Connection connection)
		{
			List<SearchProvider> result = new List<SearchProvider>();

			if (connection.Backend.Root != null)
			{
				ICollection<Node> nodes = await connection.Backend.GetTree(BackendTreeType.Applications);
				if (nodes != null)
				{
					foreach (Node node in nodes)
					{
						if (!node.IsHidden && !node.IsDisabled) // NWBC-1318
						{
							// "%7b0%7d" is the percent-encoded form of "{0}". Decoding it restores
							// the placeholder in the URL template.
							string descriptionUrl = node.Url.Replace("%7b0%7d", "{0}");

							// Nodes for which Create returns null are skipped. The node's display
							// name labels the provider.
							SearchProvider provider = await SearchProvider.Create(node.Connection, descriptionUrl, true, node.CanvAppType);
							if (provider != null)
							{
								provider.DisplayName = node.DisplayName;
								result.Add(provider);
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Creates a provider for a page's OpenSearch URL on a background task. It is stored on the
		/// session, not in the shared list, so GetAll does not return it.
		/// </summary>
		public void DynamicSearchProviderAdded(Session session, string openSearchUrl)
		{
			// fix NWBC-4155: Launchpad crashes because of missing browser
			Task.Run(async () =>
			{
				if (CfgSingleProperty.Get<bool>(CfgEnums.QuickLaunchSearchEnabled))
				{
					DynamicOpenSearchProvider searchProvider = await DynamicOpenSearchProvider.Create(openSearchUrl, session.Node.Connection);
					if (searchProvider != null)
					{
						session.DynamicSearchProvider = searchProvider;
						Log.Debug("Added dynamic search provider '", searchProvider.DisplayName, "' for current page:", openSearchUrl);

						if (CfgSingleProperty.Get<bool>(CfgEnums.ShowQuickLaunchDynamicProvSuggestion))
						{
							String title = Translation.Get(NwbcTextID.SH_ANNOUNCE_DYNAMIC_SEARCHPROV_TIT);
							String message = Translation.Get(NwbcTextID.SH_ANNOUNCE_DYNAMIC_SEARCHPROV_MSG, searchProvider.DisplayName);
							// The handler passed to the balloon turns the suggestion setting off.
							EventHandler del = delegate (Object e, EventArgs p)
							{
								CfgSingleProperty.Set(CfgEnums.ShowQuickLaunchDynamicProvSuggestion, false, true);
							};
							NwbcTrayIcon.INSTANCE.ShowBalloon(System.Windows.Forms.ToolTipIcon.Info, title, message, del);
						}
					}
				}
			});
		}
	}
}
