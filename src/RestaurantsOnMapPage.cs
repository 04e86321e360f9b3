/*
 * Shows restaurants on a map and in a list, with a slide-out menu of sort and filter controls. The
 * menu page only holds control state; the detail page reads it through buildFilter and
 * buildFilterDescription each time it reloads with updatePlaces. PlacesLocation receives Android
 * location fixes and, on the first fix or when forced, moves the map and reloads. A reload is
 * started by closing the menu, tapping Refresh on a tablet, scrolling to the last loaded row,
 * panning the full-screen map or choosing a location. The detail page and the listener share
 * Location, lastCurrentLocation and m_trackCurrentLocation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Android.Gms.Common;
using Android.Locations;
using Android.OS;
using Android.App;
using Android.Content;
using Xamarin.Forms.Platform.Android;

namespace Jalnevo
{
    /// <summary>
    /// Owns the menu and detail halves and passes location choices to them. The detail page sits
    /// inside a NavigationPage so that it can push the restaurant and location search pages.
    /// </summary>
    public class RestaurantsOnMapPage : MasterDetailPage
    {
        const int TITLE_HEIGHT = 17;
        const int SUMMARY_HEIGHT = 14;
        const int RATING_HEIGHT = 14;
        const int IMG_WIDTH = 92;
        const int IMG_HEIGHT = 62;
        /// <summary>
        /// Row height given to the results ListView.
        /// </summary>
        const int ROW_HEIGHT = 195;
        /// <summary>
        /// Map row height on phones and other non-tablet idioms, chosen through
        /// PlacesDetailPage.MapHeight.
        /// </summary>
        const int MAP_HEIGHT = 175;
        /// <summary>
        /// Map row height used when Device.Idiom is Tablet.
        /// </summary>
        const int MAP_TABLET_HEIGHT = 260;

        /// <summary>
        /// The two halves reach each other through this page: the detail page reads m_pmp for the
        /// filter, and the menu's Refresh handler calls m_pdp directly.
        /// </summary>
        readonly PlacesMenuPage m_pmp;
        PlacesDetailPage m_pdp;

        public RestaurantsOnMapPage()
        {
            Title = "Search";
            IconImageSource = "ic_location_on.png";
            // The menu must be built before the detail page, because the PlacesDetailPage
            // constructor calls m_pge.m_pmp.buildFilterDescription().
            m_pmp = new PlacesMenuPage(this);
            Master = m_pmp;
            m_pdp = new PlacesDetailPage(this);
            Detail = new NavigationPage(m_pdp);
            IsPresented = false;
            // The event fires on every change of IsPresented; opening the menu does nothing and
            // only closing it reloads.
            IsPresentedChanged += async delegate (Object sender, EventArgs e)
            {
                if (!IsPresented)
                {
                    // When the menu is hidden, we must reload the restaurants in case the user has changed the filter/sort order
                    m_pdp.updatePlaces();
                }
            };
        }

        /// <summary>
        /// Keeps the text before the first comma. For example "Market Street, Town" gives "Market
        /// Street", and a name with no comma comes back unchanged.
        /// </summary>
        string shortenLocationName(string loc)
        {
            int n = loc.IndexOf(",");
            if (n != -1)
            {
                loc = loc.Substring(0, n);
            }
            return loc;
        }

        /// <summary>
        /// A null item means a return to the device's own location. The filter is reset, with the
        /// club switch off, before the detail page reloads, so that the new search runs with
        /// default settings.
        /// </summary>
        public void OnLocationItemChanged(DataHelper.SearchItem li)
        {
            if (li != null)
            {
                m_pdp.Title = "Near " + shortenLocationName(li.Name);
            }
            else
            {
                m_pdp.Title = "Current Location";
            }
            m_pmp.resetFilter(false);
            m_pdp.OnLocationItemChanged(li);
        }

        /// <summary>
        /// Returns to the device location with only the club switch on. The reload happens only if
        /// a device fix has been recorded, because PlacesLocation ignores a null location.
        /// </summary>
        public void filterByClubOffers()
        {
            m_pdp.Title = "Current Location";
            m_pmp.resetFilter(true);
            m_pdp.OnLocationItemChanged(null);
        }

        /// <summary>
        /// Holds the filter and sort controls. Nothing here searches by itself: the detail page
        /// reads these controls when it reloads, and Refresh only closes the menu or, on tablets,
        /// calls updatePlaces.
        /// </summary>
        private class PlacesMenuPage : ContentPage
        {
            RestaurantsOnMapPage m_pge;
            Switch m_cluboffers;
            Picker m_pkorder;
            Picker m_pkradius;
            Picker m_pkprice;
            Picker m_pkfood;
            Picker m_pkservice;
            Picker m_pkambience;
            Picker m_pkcuisine;

            public PlacesMenuPage(RestaurantsOnMapPage pge)
            {
                m_pge = pge;

                Title = "Filter";
                IconImageSource = "ic_tune.png";
                BackgroundColor = Color.FromHex("E0E0E0");

                StackLayout stk = new StackLayout
                {
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                };

                var label = new ContentView
                {
                    Padding = new Thickness(10, 36, 0, 5),
                    Content = new Label
                    {
                        TextColor = Color.FromHex("AAAAAA"),
                        Text = "Filter",
                    },
                };
                // Uses the micro font size on iOS and the medium size on Android. Other platforms
                // keep the default size.
                Device.OnPlatform(
                    iOS: () => ((Label)label.Content).Font = Font.SystemFontOfSize(NamedSize.Micro),
                    Android: () => ((Label)label.Content).Font = Font.SystemFontOfSize(NamedSize.Medium));

                // When this switch is on, buildFilter sets ClubOffers and the description adds
                // "Club Partners".
                m_cluboffers = new Switch
                {
                    WidthRequest = 100,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0, 8, 10, 0),
                };
                // Each picker starts at index 0. isFilterOn, buildFilter and
                // buildFilterDescription all read index 0 as "not set".
                m_pkorder = buildSortPicker();
                m_pkradius = buildRadiusPicker();
                m_pkprice = buildPricePicker();
                m_pkfood = build5to1Picker("Food");
                m_pkservice = build5to1Picker("Service");
                m_pkambience = build5to1Picker("Ambience");
                m_pkcuisine = buildCuisinePicker();

                Button btse = new Button
                {
                    Text = "Refresh",
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                };
                // Tapping the button closes the menu, and the IsPresentedChanged handler then
                // reloads the detail page.
                btse.Clicked += OnRefreshClicked;

                TableView tv = new TableView
                {
                    Intent = TableIntent.Form,
                    Root = new TableRoot("Filter") {
                        new TableSection("Platinum Club") {
                            // The club row differs from the other rows: it has a wider label, a
                            // taller control and an image after the switch.
                            buildClubCell("Partners", m_cluboffers),
                        },
                        new TableSection("Options") {
                            buildViewCell("Order by", m_pkorder),
                            buildViewCell("Limit radius", m_pkradius),
                        },
                        new TableSection("Filter") {
                            buildViewCell("Max Price", m_pkprice),
                            buildViewCell("Food", m_pkfood),
                            buildViewCell("Service", m_pkservice),
                            buildViewCell("Ambience", m_pkambience),
                            buildViewCell("Cuisine", m_pkcuisine),
                            new ViewCell { View = btse },
                        },
                    },
                };
                stk.Children.Add(tv);

                Content = stk;
            }
            /// <summary>
            /// Setting IsPresented to false raises IsPresentedChanged when the menu was open, and
            /// that handler reloads. On tablets the detail page is also reloaded directly.
            /// </summary>
            async void OnRefreshClicked(object sender, EventArgs e)
            {
                m_pge.IsPresented = false;
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    m_pge.m_pdp.updatePlaces();
                }
            }
            /// <summary>
            /// The items follow VERBOSE_SORT in order, and buildFilter casts the selected index
            /// straight to DataHelper.SORTBY. The array order must therefore match the enum order.
            /// </summary>
            Picker buildSortPicker()
            {
                Picker pk = new Picker
                {
                    Title = "Sort",
                    WidthRequest = 100,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                foreach (string s in DataHelper.VERBOSE_SORT)
                {
                    pk.Items.Add(s);
                }
                pk.SelectedIndex = 0;
                return pk;
            }
            /// <summary>
            /// The selected index is used both in RADIUS_RANGE (buildFilter) and in VERBOSE_RADIUS
            /// (description), so the two arrays must line up. Index 0 is left out of the
            /// description.
            /// </summary>
            Picker buildRadiusPicker()
            {
                Picker pk = new Picker
                {
                    Title = "All within",
                    WidthRequest = 100,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                foreach (string s in DataHelper.VERBOSE_RADIUS)
                {
                    pk.Items.Add(s);
                }
                pk.SelectedIndex = 0;
                return pk;
            }
            /// <summary>
            /// The picker has six entries. Indexes 1 to 4 set MaxPrice from PRICE_RANGE[index-1],
            /// and index 5 sets MinPrice from PRICE_RANGE[4]. For example, "£££" at index 3 gives
            /// MaxPrice = PRICE_RANGE[2].
            /// </summary>
            Picker buildPricePicker()
            {
                Picker pk = new Picker
                {
                    Title = "Price",
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                pk.Items.Add("No Max");
                pk.Items.Add("£ (under £45)");
                pk.Items.Add("££ (under £60)");
                pk.Items.Add("£££ (under £75)");
                pk.Items.Add("££££ (under £100)");
                pk.Items.Add("£££££ (Over £100)");
                pk.SelectedIndex = 0;
                return pk;
            }
            /// <summary>
            /// The entries run from high to low. buildFilter turns an index i above 0 into the
            /// minimum 5-(i-1). For example, "3 (Good)" at index 3 gives 5-2 = 3, and "Any" at
            /// index 0 sets no minimum.
            /// </summary>
            Picker build5to1Picker(string tle)
            {
                Picker pk = new Picker
                {
                    Title = tle,
                    WidthRequest = 100,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                pk.Items.Add("Any");
                pk.Items.Add("5 (Exceptional)");
                pk.Items.Add("4 (Very Good)");
                pk.Items.Add("3 (Good)");
                pk.Items.Add("2 (Average)");
                pk.Items.Add("1 (Poor)");
                pk.SelectedIndex = 0;
                return pk;
            }
            /// <summary>
            /// Called from OnAppearing. It fills the picker only while it is still empty, so a
            /// failed or empty first load in buildCuisinePicker is retried each time the page
            /// appears. It uses the same "Any"-first layout, and an exception again leaves the
            /// picker as it was.
            /// </summary>
            public void rebuildCuisinePicker()
            {
                try
                {
                    if (m_pkcuisine.Items.Count == 0)
                    {
                        List<DataHelper.Cuisine> cs = DataHelper.allCuisines();
                        if (cs.Count > 0)
                        {
                            m_pkcuisine.Items.Add("Any");
                            foreach (DataHelper.Cuisine c in cs)
                            {
                                m_pkcuisine.Items.Add(c.Name);
                            }
                            m_pkcuisine.SelectedIndex = 0;
                        }
                    }
                } catch (Exception)
                {
                }
            }
            /// <summary>
            /// If allCuisines() throws or returns nothing, the picker is left with no items and
            /// SelectedIndex -1.
            /// </summary>
            Picker buildCuisinePicker()
            {
                Picker pk = new Picker
                {
                    Title = "Cuisine",
                    WidthRequest = 100,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                try
                {
                    List<DataHelper.Cuisine> cs = DataHelper.allCuisines();
                    if (cs.Count > 0)
                    {
                        // "Any" takes index 0 and moves every cuisine up by one. buildFilter and
                        // buildFilterDescription undo this with index-1.
                        pk.Items.Add("Any");
                        foreach (DataHelper.Cuisine c in cs)
                        {
                            pk.Items.Add(c.Name);
                        }
                        pk.SelectedIndex = 0;
                    }
                }
                catch (Exception)
                {
                }
                return pk;
            }
            /// <summary>
            /// Lays the label, 120 wide, next to the control. It also sets the passed control's own
            /// HeightRequest to 45.
            /// </summary>
            ViewCell buildViewCell(string txt, View ctl)
            {
                Label lb = new Label
                {
                    WidthRequest = 120,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Text = txt,
                    Margin = new Thickness(10, 0),
                };
                ctl.HeightRequest = 45;
                ViewCell vc = new ViewCell
                {
                    View = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            lb,
                            ctl
                        }
                    }
                };
                return vc;
            }
            /// <summary>
            /// Same layout as buildViewCell, but with a 140-wide label, a 50-high control and a
            /// fixed image after the control.
            /// </summary>
            ViewCell buildClubCell(string txt, View ctl)
            {
                Image im = new Image
                {
                    Source = ImageSource.FromFile("club_app.png"),
                    Margin = new Thickness(0, 5, 10, 5),
                };
                Label lb = new Label
                {
                    WidthRequest = 140,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Text = txt,
                    Margin = new Thickness(10, 0),
                };
                ctl.HeightRequest = 50;
                ViewCell vc = new ViewCell
                {
                    View = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            lb,
                            ctl,
                            im,
                        }
                    }
                };
                return vc;
            }
            /// <summary>
            /// True when the club switch is on or any of the five filter pickers is past index 0.
            /// The sort and radius pickers do not count.
            /// </summary>
            public bool isFilterOn()
            {
                bool b = false;
                // An empty cuisine picker (SelectedIndex -1, when no cuisines were loaded) counts as
                // no cuisine filter, as in buildFilter.
                if ((m_cluboffers.IsToggled) || (m_pkprice.SelectedIndex > 0) || (m_pkfood.SelectedIndex > 0) ||
                    (m_pkservice.SelectedIndex > 0) || (m_pkambience.SelectedIndex > 0) || (m_pkcuisine.SelectedIndex > 0))
                {
                    b = true;
                }
                return b;
            }
            /// <summary>
            /// The detail page loads more rows on scroll only while the sort and the radius are
            /// both at index 0. OnItemAppearing checks this before each page.
            /// </summary>
            public bool canPage()
            {
                return (m_pkorder.SelectedIndex == 0) && (m_pkradius.SelectedIndex == 0);
            }
            /// <summary>
            /// Puts every picker back to index 0 and sets the club switch to the argument. The
            /// outer page calls this before each location change.
            /// </summary>
            public void resetFilter(bool cluboffersonly)
            {
                m_cluboffers.IsToggled = cluboffersonly;
                m_pkorder.SelectedIndex = 0;
                m_pkradius.SelectedIndex = 0;
                m_pkprice.SelectedIndex = 0;
                m_pkfood.SelectedIndex = 0;
                m_pkservice.SelectedIndex = 0;
                m_pkambience.SelectedIndex = 0;
                m_pkcuisine.SelectedIndex = 0;
            }
            /// <summary>
            /// Builds the text of the label above the map. For example, sort 0, price 2 and food 1
            /// give "Sorted by " + VERBOSE_SORT[0] + " Filtered by Price (" +
            /// VERBOSE_PRICE_FILTER[1] + ") " + " Food (" + VERBOSE_RATING_FILTER[0] + ") ". The
            /// filter arrays are read at index-1 because they have no "Any" entry. The sort and
            /// radius arrays take the index as it is.
            /// </summary>
            public string buildFilterDescription()
            {
                string desc;
                desc = "Sorted by " + DataHelper.VERBOSE_SORT[m_pkorder.SelectedIndex];
                if (m_pkradius.SelectedIndex > 0)
                {
                    desc += " Within (" + DataHelper.VERBOSE_RADIUS[m_pkradius.SelectedIndex] + ") ";
                }
                if (isFilterOn())
                    {
                    desc += " Filtered by ";
                    if (m_cluboffers.IsToggled)
                    {
                        desc += "Club Partners";
                    }
                    if (m_pkprice.SelectedIndex > 0)
                    {
                        desc += "Price (" + DataHelper.VERBOSE_PRICE_FILTER[m_pkprice.SelectedIndex - 1] + ") ";
                    }
                    if (m_pkfood.SelectedIndex > 0)
                    {
                        desc += " Food (" + DataHelper.VERBOSE_RATING_FILTER[m_pkfood.SelectedIndex - 1] + ") ";
                    }
                    if (m_pkservice.SelectedIndex > 0)
                    {
                        desc += "Service (" + DataHelper.VERBOSE_RATING_FILTER[m_pkservice.SelectedIndex - 1] + ") ";
                    }
                    if (m_pkambience.SelectedIndex > 0)
                    {
                        desc += "Ambience (" + DataHelper.VERBOSE_RATING_FILTER[m_pkambience.SelectedIndex - 1] + ") ";
                    }
                    if (m_pkcuisine.SelectedIndex > 0)
                    {
                        List<DataHelper.Cuisine> cs = DataHelper.allCuisines();
                        // Same offset as buildFilter: picker index 1 is the first entry of
                        // allCuisines().
                        desc += "Cuisine (" + cs[m_pkcuisine.SelectedIndex - 1].Name + ") ";
                    }
                }
                return desc;
            }
            /// <summary>
            /// Turns the control state into a DataHelper.Filter. When a map span is passed, which
            /// happens when the full-screen map is panned, the span bounds the search. The sort and
            /// radius pickers are then forced back to index 0, and this changes what the menu
            /// shows.
            /// </summary>
            public DataHelper.Filter buildFilter(MapSpan ms)
            {
                DataHelper.Filter fl = new DataHelper.Filter();
                if (ms != null)
                {
                    fl.MapSpan = ms;
                    m_pkorder.SelectedIndex = 0;
                    m_pkradius.SelectedIndex = 0;
                }
                fl.ClubOffers = m_cluboffers.IsToggled;
                fl.SortBy = (DataHelper.SORTBY)m_pkorder.SelectedIndex;
                // The radius index is used without an offset, so index 0 also reads
                // RADIUS_RANGE[0].
                fl.Radius = DataHelper.RADIUS_RANGE[m_pkradius.SelectedIndex];
                if (m_pkprice.SelectedIndex > 0)
                { 
                    // Index 5 is the "Over" entry, so its price becomes a minimum and not a
                    // maximum.
                    if (m_pkprice.SelectedIndex < 5)
                    {
                        fl.MaxPrice = DataHelper.PRICE_RANGE[m_pkprice.SelectedIndex-1];
                    } else
                    {
                        fl.MinPrice = DataHelper.PRICE_RANGE[m_pkprice.SelectedIndex - 1];
                    }
                }
                if (m_pkfood.SelectedIndex > 0)
                {
                    // For example, food index 2, "4 (Very Good)", gives MinFood = 5 - 1 = 4.
                    fl.MinFood = 5 - (m_pkfood.SelectedIndex-1);
                }
                if (m_pkservice.SelectedIndex > 0)
                {
                    fl.MinService = 5 - (m_pkservice.SelectedIndex-1);
                }
                if (m_pkambience.SelectedIndex > 0)
                {
                    fl.MinAmbience = 5 - (m_pkambience.SelectedIndex-1);
                }
                if (m_pkcuisine.SelectedIndex > 0)
                {
                    // The cuisine picker holds "Any" followed by allCuisines() in order, so index-1
                    // selects the matching cuisine. This relies on allCuisines() returning the same
                    // list, in the same order, as when the picker was filled.
                    List<DataHelper.Cuisine> cs = DataHelper.allCuisines();
                    fl.CuisineId = cs[m_pkcuisine.SelectedIndex-1].Id;
                }
                return fl;
            }
        }

        /// <summary>
        /// Android location listener for the detail page. It derives from Java.Lang.Object because
        /// Xamarin.Android needs this to pass a C# object as a Java listener. It records each
        /// device fix and, when asked, moves the map and reloads.
        /// </summary>
        public class PlacesLocation : Java.Lang.Object, Android.Locations.ILocationListener
        {
            /// <summary>
            /// m_locmgr stays null until permission is granted and a provider is found;
            /// m_locprovider is the name of the provider that was chosen.
            /// </summary>
            PlacesDetailPage m_pg;
            LocationManager m_locmgr;
            String m_locprovider;
            public PlacesLocation(PlacesDetailPage pg)
            {
                m_pg = pg;
            }

            /// <summary>
            /// Runs the setup while m_locmgr is still null: it is kept only once permission is
            /// granted and a provider is chosen. After that, later calls only request again the
            /// updates that stopLocationUpdates removed.
            /// </summary>
            public async Task initLocationServiceAsync()
            {
                String loc_provider = null;
                try
                {
                    if (m_locmgr == null)
                    {
                        // Checks first, and asks only when permission is not yet granted. The
                        // explanation alert comes before the system request when the plugin says a
                        // rationale should be shown.
                        var status = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Location);
                        if (status != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                        {
                            if (await Plugin.Permissions.CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Plugin.Permissions.Abstractions.Permission.Location))
                            {
                                await m_pg.DisplayAlert("Need location", "We're unable to find your current location. Please check your Location services is enabled in Settings.", "Close");
                            }
                            var results = await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(new[] { Plugin.Permissions.Abstractions.Permission.Location });
                            // If the result has no Location entry, status keeps its earlier value
                            // that is not Granted, and the denial alert below is shown.
                            if (results.ContainsKey(Plugin.Permissions.Abstractions.Permission.Location))
                            {
                                status = results[Plugin.Permissions.Abstractions.Permission.Location];
                            }
                        }
                        if (status == Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                        {
                            m_locmgr = (LocationManager)Android.App.Application.Context.GetSystemService(Context.LocationService);
                            Criteria criteriaForLocationService = new Criteria
                            {
                                Accuracy = Accuracy.Fine
                            };
                            // Picks the first enabled fine-accuracy provider that already has a
                            // cached fix, else the first enabled one, whose updates bring the fix.
                            foreach (string sprovider in m_locmgr.GetProviders(criteriaForLocationService, true))
                            {
                                if (loc_provider == null)
                                {
                                    loc_provider = sprovider;
                                }
                                if (m_locmgr.GetLastKnownLocation(sprovider) != null)
                                {
                                    loc_provider = sprovider;
                                    break;
                                }
                            }
                            if (loc_provider != null)
                            {
                                // A minimum time and distance of 0 ask for every change the
                                // provider reports.
                                m_locmgr.RequestLocationUpdates(loc_provider, 0, 0, this);
                                m_locprovider = loc_provider;
                                var lastknwnloc = m_locmgr.GetLastKnownLocation(loc_provider);
                                // Tracking is turned on and the user dot is shown before the first
                                // fix is handled. This lets the Android overload below pass the
                                // fix on to the map.
                                m_pg.m_trackCurrentLocation = true;
                                m_pg.m_map.IsShowingUser = true;
                                // A cached fix whose latitude or longitude is exactly 0 is treated
                                // as missing.
                                if ((lastknwnloc != null) && (lastknwnloc.Latitude != 0) && (lastknwnloc.Longitude != 0))
                                {
                                    OnLocationChanged(lastknwnloc);
                                } else
                                {
                                    await m_pg.DisplayAlert("Current location", "We're unable to find your current location.", "Close");
                                }
                            }
                            else
                            {
                                // Clearing the manager makes the next call run the whole setup
                                // again.
                                m_locmgr = null;
                                await m_pg.DisplayAlert("Need location", "We may be unable to find your current location. Please check your Location services are enabled in Settings.", "Close");
                            }
                        }
                        else
                        {
                            // Permission was not granted, so m_locmgr stays null and setup runs
                            // again the next time the page appears.
                            await m_pg.DisplayAlert("Oops!!", "We're unable to work out your current location. Please check your Location services is enabled in Settings.", "Close");
                        }
                    }
                    else if (m_locprovider != null)
                    {
                        // The updates stopped while the page was away start again.
                        m_locmgr.RequestLocationUpdates(m_locprovider, 0, 0, this);
                    }
                }
                catch (Exception e)
                {
                    // Any exception during setup, including one from the permission plugin, ends
                    // here with its message shown.
                    await m_pg.DisplayAlert("Oops!!", "We're unable to work out your current location (" + e.Message + "). Please check your Location services is enabled in Settings.", "Close");
                }
            }

            /// <summary>
            /// Stops the updates while the page is away; initLocationServiceAsync starts them again.
            /// </summary>
            public void stopLocationUpdates()
            {
                // Does nothing before setup has set up a manager.
                m_locmgr?.RemoveUpdates(this);
            }

            /// <summary>
            /// Each device fix is stored as lastCurrentLocation. It moves the search centre only
            /// while the page tracks the device and no place has been chosen.
            /// </summary>
            public void OnLocationChanged(Android.Locations.Location lc)
            {
                m_pg.lastCurrentLocation = new DataHelper.Location(lc.Latitude, lc.Longitude);
                if (m_pg.m_trackCurrentLocation)
                {
                    OnLocationChanged(m_pg.lastCurrentLocation);
                }
            }
            /// <summary>
            /// Location is replaced on every non-null call. The map moves and a reload runs only
            /// when forced or when no location was set before. For example, the first fix recentres
            /// and searches, and later fixes change Location without reloading. A null location is
            /// ignored even when forced.
            /// </summary>
            public void OnLocationChanged(DataHelper.Location li, bool force=false)
            {
                bool upd = force || m_pg.Location == null;
                if (li != null)
                {
                    m_pg.Location = li;
                    if (upd)
                    {
                        // Centres the map on the location with a radius of 0.3 miles, then runs a
                        // fresh search from page 0.
                        m_pg.m_map.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(li.Latitude, li.Longitude), Distance.FromMiles(0.3)));
                        m_pg.updatePlaces();
                    }
                }
            }

            /// <summary>
            /// These three callbacks are required by ILocationListener and are left empty, so
            /// provider changes are not handled.
            /// </summary>
            public void OnProviderDisabled(string provider)
            {
            }

            public void OnProviderEnabled(string provider)
            {
            }

            public void OnStatusChanged(string provider, [Android.Runtime.GeneratedEnum] Availability status, Bundle extras)
            {
            }
        }

        /// <summary>
        /// Shows the filter description, a map with a zoom button, and a paged results list. It
        /// reloads through updatePlaces using the menu's filter, and starts or stops the
        /// PlacesLocation listener as the page appears or disappears.
        /// </summary>
        public class PlacesDetailPage : ContentPage
        {
            RestaurantsOnMapPage m_pge;
            Label m_lbfilter;
            /// <summary>
            /// Public so that PlacesLocation can move the map and show the user dot.
            /// </summary>
            public HardenMap m_map;
            Grid m_grd;
            ListView m_listview;
            bool m_mapfullscreenmode;
            /// <summary>
            /// The last restaurant tapped in the list. OnItemTapped compares against it to tell a
            /// first tap from a second tap.
            /// </summary>
            DataHelper.Restaurant m_lastrst;
            /// <summary>
            /// The last map span searched in full-screen mode, used to skip repeated VisibleRegion
            /// notifications for the same span.
            /// </summary>
            MapSpan m_lastms;
            List<DataHelper.Restaurant> m_rsts;
            const int REST_PAGESIZE = 40;
            bool m_loadingdata = false;
            /// <summary>
            /// Total number of matches given by the search. OnItemAppearing compares it with
            /// m_rsts.Count to decide whether another page exists.
            /// </summary>
            int m_totalrestcount = 0;
            /// <summary>
            /// Index of the last page loaded. It is reset to 0 by a fresh search and increased by
            /// OnItemAppearing.
            /// </summary>
            int m_npage = 0;
            PlacesLocation m_pl;
            /// <summary>
            /// True while device fixes should drive Location, and false after the user picks a
            /// place.
            /// </summary>
            public bool m_trackCurrentLocation = true;
            /// <summary>
            /// The newest device fix, or null until the first one arrives.
            /// </summary>
            public DataHelper.Location lastCurrentLocation { get; set; }
            /// <summary>
            /// Centre passed to the restaurant search, taken from a device fix, a chosen place or
            /// the full-screen map centre.
            /// </summary>
            public DataHelper.Location Location { get; set; }
            int MapHeight
            {
                get
                {
                    return Device.Idiom == TargetIdiom.Tablet ? MAP_TABLET_HEIGHT : MAP_HEIGHT;
                }
            }
            /// <summary>
            /// Acts only when the value changes. Full-screen replaces map row 0 with the current
            /// height of the page content and hides the list. Leaving full-screen puts back
            /// MapHeight and shows the list. While full-screen, panning the map triggers searches
            /// in OnMapPropertyChanged.
            /// </summary>
            public bool MapFullScreenMode
            {
                get
                {
                    return m_mapfullscreenmode;
                }
                set
                {
                    if (m_mapfullscreenmode != value)
                    {
                        if (!value)
                        {
                            m_grd.RowDefinitions[0] = new RowDefinition { Height = new GridLength(MapHeight) };
                            m_listview.IsVisible = true;
                        }
                        else
                        {
                            m_grd.RowDefinitions[0] = new RowDefinition { Height = new GridLength(Content.Height) };
                            m_listview.IsVisible = false;
                        }
                        m_mapfullscreenmode = value;
                    }
                }
            }
            /// <summary>
            /// A chosen place becomes the search centre and stops device tracking. Null returns to
            /// the last device fix and resumes tracking. The forced call then recentres and
            /// reloads, as long as the new Location is not null.
            /// </summary>
            public void OnLocationItemChanged(DataHelper.SearchItem li)
            {
                if (li != null)
                {
                    Location = new DataHelper.Location(li.Latitude, li.Longitude);
                    m_trackCurrentLocation = false;
                } else
                {
                    Location = lastCurrentLocation;
                    m_trackCurrentLocation = true;
                }
                m_pl.OnLocationChanged(Location, true);
            }
            async Task initMap()
            {
                await m_pl.initLocationServiceAsync();
            }
            /// <summary>
            /// npage 0 starts a fresh search. Page k refetches the first (k+1)*40 results, e.g.
            /// page 2 asks for 120 and scrolls to item 80, the first one of the new page.
            /// m_loadingdata drops re-entrant calls, and a failure leaves the old list in place and
            /// says so.
            /// </summary>
            public void updatePlaces(int npage=0, MapSpan ms = null)
            {
                if (!m_loadingdata)
                {
                    try
                    {
                        m_loadingdata = true;
                        // n is the index of the first item of the requested page. For example,
                        // page 1 gives 40.
                        int n = npage * REST_PAGESIZE;
                        if (npage == 0)
                        {
                            m_npage = 0;
                        }

                        // The filter is built before the description because buildFilter can reset
                        // the sort and radius pickers when a span is given. This order keeps the
                        // label in step with the search.
                        DataHelper.Filter fl = m_pge.m_pmp.buildFilter(ms);
                        m_lbfilter.Text = m_pge.m_pmp.buildFilterDescription();
                        m_rsts = DataHelper.searchRestaurantsNearLocation(Location, fl, out m_totalrestcount, (npage + 1) * REST_PAGESIZE);
                        // The whole list is replaced each time; earlier pages are fetched again
                        // and not appended.
                        m_listview.ItemsSource = m_rsts;
                        // Scrolls only when the result reaches the new page. For example, an empty
                        // first page with n = 0 does not scroll.
                        if ((m_rsts != null) && (m_rsts.Count > n))
                        {
                            DataHelper.Restaurant nrs = m_rsts[n];
                            m_listview.ScrollTo(nrs, ScrollToPosition.MakeVisible, false);
                        }
                        // A search by map span leaves the map where the user panned it. Other
                        // searches recentre on the first result.
                        showPins(ms == null);
                    }
                    catch (Exception)
                    {
                        DisplayAlert("Error", "Oops. We're having problems accessing the place information.", "Ok");
                    }
                    finally
                    {
                        m_loadingdata = false;
                    }
                }
            }
            /// <summary>
            /// Rebuilds all pins from m_rsts. Each label is the name, then " with Club offer" for
            /// club restaurants, then " - " and the price range text. With recentre set, the map
            /// centres on the first result with a radius of 0.3 miles.
            /// </summary>
            void showPins(bool recentre=true)
            {
                m_map.Pins.Clear();
                if ((m_rsts != null) && (m_rsts.Count > 0))
                {
                    if (recentre)
                    {
                        m_map.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(m_rsts[0].Latitude, m_rsts[0].Longitude), Distance.FromMiles(0.3)));
                    }
                    foreach (DataHelper.Restaurant rst in m_rsts)
                    {
                        var pin = new HardenMap.Pin
                        {
                            Type = PinType.Generic,
                            Position = new Position(rst.Latitude, rst.Longitude),
                            Label = rst.Name,
                            Address = rst.Address,
                        };
                        if (rst.HasClubOffer)
                        {
                            pin.Label += " with Club offer";
                            // Club restaurants use the HardenPinType.ClubOffer pin type; the
                            // others keep the default type.
                            pin.PinType = HardenMap.Pin.HardenPinType.ClubOffer;
                        }
                        pin.Label += " - " + DataHelper.getPriceRange(rst.Price);
                        pin.Restaurant = rst;
                        m_map.Pins.Add(pin);
                    }
                }
            }
            /// <summary>
            /// Loads the next page when the row that appears is the last one loaded, more matches
            /// exist, no load is running and canPage allows it. Rows are matched by Id. For
            /// example, with 40 of 100 loaded, the 40th row appearing asks for page 1, which
            /// fetches 80 and scrolls to item 40.
            /// </summary>
            void OnItemAppearing(object sender, ItemVisibilityEventArgs e)
            {
                if (m_pge.m_pmp.canPage())
                {
                    if ((!m_loadingdata) && (m_totalrestcount > m_rsts.Count) && (((DataHelper.Restaurant)e.Item).Id == m_rsts[m_rsts.Count - 1].Id))
                    {
                        try
                        {
                            // The network activity indicator is pushed before the load and popped
                            // in finally, so it is cleared even if the load throws.
                            AppHelper.pushNetworkActivity("loading...", true);
                            updatePlaces(++m_npage);
                        }
                        finally
                        {
                            AppHelper.popNetworkActivity(true);
                        }
                    }
                }
            }
            /// <summary>
            /// The first tap on a restaurant shows it alone on the map. Tapping the same restaurant
            /// again, or its pin's info window (see HardenMapRenderer), opens its detail page.
            /// SelectedItem is cleared so the row does not stay highlighted.
            /// </summary>
            async void OnItemTapped(object sender, ItemTappedEventArgs e)
            {
                try
                {
                    DataHelper.Restaurant rst = (DataHelper.Restaurant)e.Item;
                    ((ListView)sender).SelectedItem = null;
                    // Reference comparison. The pin built here matches the pins from showPins, but
                    // it replaces all of them so that only this restaurant is shown.
                    if (m_lastrst != rst)
                    {
                        HardenMap.Pin pin = new HardenMap.Pin()
                        {
                            Type = PinType.Generic,
                            Position = new Position(rst.Latitude, rst.Longitude),
                            Label = rst.Name,
                            Address = rst.Address,
                        };
                        if (rst.HasClubOffer)
                        {
                            pin.Label += " with Club offer";
                            pin.PinType = HardenMap.Pin.HardenPinType.ClubOffer;
                        }
                        pin.Label += " - " + DataHelper.getPriceRange(rst.Price);
                        pin.Restaurant = rst;
                        m_map.Pins.Clear();
                        m_map.Pins.Add(pin);
                        m_map.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(rst.Latitude, rst.Longitude), Distance.FromMiles(0.3)));
                        m_lastrst = rst;
                    }
                    else
                    {
                        // Second tap on the same restaurant: its detail page is pushed onto the
                        // NavigationPage that wraps this page.
                        await Navigation.PushAsync(new RestaurantDetailPage(rst));
                    }
                }
                catch (Exception) {
                    await DisplayAlert("Error", "Oops. We're having problems accessing the place information.", "Ok");
                }
            }
            public async Task showLocationSearchPage()
            {
                // The search page receives the outer page rather than this one.
                await Navigation.PushAsync(new LocationSearchPage(m_pge));
            }
            /// <summary>
            /// Acts only in full-screen mode on VisibleRegion changes. The span's centre becomes
            /// Location, and a fresh search bounded by the span runs. A span equal to the last one
            /// searched is skipped.
            /// </summary>
            public void OnMapPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (MapFullScreenMode && e.PropertyName == "VisibleRegion")
                {
                    MapSpan ms = m_map.VisibleRegion;
                    if (!ms.Equals(m_lastms))
                    {
                        Location = new DataHelper.Location(ms.Center.Latitude, ms.Center.Longitude);
                        updatePlaces(0, ms);
                        m_lastms = ms;
                    }
                }
            }
            public PlacesDetailPage(RestaurantsOnMapPage pge)
            {
                m_pge = pge;
                Title = "Search";
                IconImageSource = "ic_location_on.png";

                // Fixed starting centre for the map, used until a location is known.
                Position position = new Position(50.82299, -0.118725);

                m_lbfilter = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    FontAttributes = FontAttributes.Italic,
                    VerticalOptions = LayoutOptions.Fill,
                    TextColor = JalnevoHelper.VeryDarkGrey,
                    Margin = new Thickness(13, 4, 0, 4),
                    Text = m_pge.m_pmp.buildFilterDescription(),
                };

                m_map = new HardenMap(MapSpan.FromCenterAndRadius(position, Distance.FromMiles(0.3)))
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };
                m_map.PropertyChanged += OnMapPropertyChanged;

                // Reads the permission check's Result synchronously. The user dot is shown at once
                // if permission is already granted; otherwise initLocationServiceAsync turns it on
                // later.
                if ((Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Location)).Result == Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                {
                    m_map.IsShowingUser = true;
                }

                // Each RestaurantCell property is bound to the property of the same name on the
                // restaurant items in ItemsSource.
                var dataTemplate = new DataTemplate(typeof(RestaurantCell));
                dataTemplate.SetBinding(RestaurantCell.PriceProperty, "Price");
                dataTemplate.SetBinding(RestaurantCell.FoodProperty, "Food");
                dataTemplate.SetBinding(RestaurantCell.ServiceProperty, "Service");
                dataTemplate.SetBinding(RestaurantCell.AmbienceProperty, "Ambience");
                dataTemplate.SetBinding(RestaurantCell.AddressProperty, "Address");
                dataTemplate.SetBinding(RestaurantCell.PostcodeProperty, "Postcode");
                dataTemplate.SetBinding(RestaurantCell.CuisineProperty, "Cuisine");
                dataTemplate.SetBinding(RestaurantCell.LocationProperty, "Location");
                dataTemplate.SetBinding(RestaurantCell.StraplineProperty, "Strapline");
                dataTemplate.SetBinding(RestaurantCell.YearProperty, "Year");
                dataTemplate.SetBinding(RestaurantCell.NameProperty, "Name");
                dataTemplate.SetBinding(RestaurantCell.ImageProperty, "Image");
                dataTemplate.SetBinding(RestaurantCell.HasClubOfferProperty, "HasClubOffer");
                dataTemplate.SetBinding(RestaurantCell.IsAdvertiserProperty, "IsAdvertiser");
                Button btnzoom = new Button
                {
                    Image = "ic_zoom_out_map.png",
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                btnzoom.Clicked += OnZoomButtonPressed;
                // The map and the zoom button share row 0 and column 0. The button's End and Start
                // options place it over the map's top-right corner.
                m_grd = new Grid
                {
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = MapHeight,
                };
                m_grd.RowDefinitions.Add(new RowDefinition { Height = new GridLength(MapHeight) });
                m_grd.Children.Add(m_map);
                m_grd.Children.Add(btnzoom);
                m_listview = new ListView
                {
                    RowHeight = ROW_HEIGHT,
                    HasUnevenRows = true,
                    BackgroundColor = JalnevoHelper.LightGrey,
                    ItemTemplate = dataTemplate,
                };
                m_listview.ItemTapped += OnItemTapped;
                m_listview.ItemAppearing += OnItemAppearing;
                // The filter label sits above the map grid, and the results list sits below the
                // map grid.
                StackLayout sk = new StackLayout
                {
                    Spacing = 0,
                    Padding = 0,
                    VerticalOptions = LayoutOptions.Fill,
                    Children =
                    {
                        m_lbfilter,
                        m_grd ,
                        m_listview,
                    }
                };
                Content = sk;
                ToolbarItems.Add(new ToolbarItem("Location", "ic_search", async () => await showLocationSearchPage(), ToolbarItemOrder.Default, 0));
                // The listener is created last, and it holds this page to reach its map and
                // location fields.
                m_pl = new PlacesLocation(this);
            }
            void OnZoomButtonPressed(object sender, EventArgs e)
            {
                // Full-screen map mode can be toggled only when hasFullAccess is true; otherwise
                // the subscription alert is shown.
                if (JalnevoHelper.hasFullAccess())
                {
                    MapFullScreenMode = !MapFullScreenMode;
                }
                else
                {
                    DisplayAlert("Free version", "Subscribe to unlock the map zoom feature.", "Close");
                }
            }
            /// <summary>
            /// Starts or resumes location updates each time the page appears. Without full access
            /// it dims and disables the list. The subscription prompt appears only when the tabbed
            /// page three parents up (navigation page, then outer page, then tabs) has this page's
            /// tab selected. If that parent is not a TabbedPage, the cast throws and the catch
            /// shows the setup alert. The cuisine picker is then retried.
            /// </summary>
            protected async override void OnAppearing()
            {
                try
                {
                    bool fullact = JalnevoHelper.hasFullAccess();
                    base.OnAppearing();
                    initMap();
                    m_listview.IsEnabled = fullact;
                    m_listview.Opacity = fullact ? 1 : 0.25;
                    if ((!fullact) && (((TabbedPage)Parent.Parent.Parent).CurrentPage is RestaurantsOnMapPage))
                    {
                        string msg = "You have not paid to subscribe to this App, so the Search tab is greyed out and inactive. If you are due a survey edition of the app, please follow the instructions at www.foodguide.example/app. If you encounter any problems with your subscription, please email support@foodguide.example.";
                        if (await DisplayAlert("Limited version", msg, "Subscribe", "Close"))
                        {
                            await Navigation.PushModalAsync(new SubscriptionPurchasePage(true));
                        }
                    }
                    m_pge.m_pmp.rebuildCuisinePicker();
                    AppHelper.trackPageView("Search");
                }
                catch (Exception ex)
                {
                    await DisplayAlert("App setup", "There was an issue setting up the app (" + ex.Message + "). If this persists, please email us the details of the issue to support@foodguide.example", "Subscribe", "Close");
                }
            }
            /// <summary>
            /// Stops location updates while the page is hidden. The else branch of
            /// initLocationServiceAsync requests them again on the next appearance.
            /// </summary>
            protected override void OnDisappearing()
            {
                base.OnDisappearing();
                m_pl.stopLocationUpdates();
            }
        }
    }
}
