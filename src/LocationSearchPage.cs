/*
 * Lets the user pick a map location or a restaurant by typing a name, then hands the choice back
 * to the RestaurantsOnMapPage that opened it. Text changes, search button presses and segment
 * switches all call UpdateList. UpdateList fills the list either from a restaurant name search or
 * from place predictions, falling back to local location data, with a "Current location" row
 * always first. Tapping a row resolves it: restaurants open a detail page, place predictions are
 * looked up for coordinates, and other rows report their coordinates to the parent, or null for
 * the current location, before the page pops itself.
 */
using Android.Content;
using Android.Locations;
using Android.Webkit;
using HtmlAgilityPack;
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using static Jalnevo.DataHelper;
using static Jalnevo.PlacesHelper;
using static Jalnevo.PlacesHelper.Detail;
using static Jalnevo.PlacesHelper.Search;

namespace Jalnevo
{
    public class LocationSearchPage : ContentPage
    {
        /// <summary>
        /// Receives every location choice through OnLocationItemChanged, where null means the
        /// device's current location.
        /// </summary>
        RestaurantsOnMapPage m_prtpge;
        /// <summary>
        /// Bias point for place searches, set once from the UK centre constants in the constructor
        /// and not changed afterwards.
        /// </summary>
        DataHelper.Location m_loc;

        Button m_btnclose;
        SearchBar m_srchbr;
        ListView m_listview;
        SegmentedControl m_sgtype;
        const int MAX_SUMMARY_LEN = 85;
        const int TITLE_HEIGHT = 17;
        const int SUMMARY_HEIGHT = 14;
        const int ROW_HEIGHT = 55;

        public void Close()
        {
            // PopAsync is not awaited, so Close returns before the page has left the navigation
            // stack.
            Navigation.PopAsync();
        }

        private void OnUseCurrentLocationButtonClick(object sender, EventArgs args)
        {
            m_prtpge.OnLocationItemChanged(null);
            Close();
        }

        private void OnCloseButtonClick(object sender, EventArgs args)
        {
            Close();
        }

        public LocationSearchPage(RestaurantsOnMapPage prtpge)
        {
            m_prtpge = prtpge;
            m_loc = new DataHelper.Location(UK_CENTRE_LAT, UK_CENTRE_LNG);
            Title = "Name search";
            initControls();
        }

        private async Task<Search.RootObject> searchForPlacesAsync()
        {
            return await PlacesHelper.searchAsync(m_loc, m_srchbr.Text);
        }

        /// <summary>
        /// Only one group is ever built, so the list shows grouped[0] directly. The return value is
        /// the raw place search result. It is null in restaurant mode, for empty text, or when the
        /// place search threw.
        /// </summary>
        public async Task<Search.RootObject> UpdateList()
        {
            ObservableCollection<GroupedSearchItem> grouped = new ObservableCollection<GroupedSearchItem>();

            Search.RootObject placessearch = null;
            // Snapshot of the query, compared after the awaits to spot text typed while this
            // search was running.
            string srchtext = m_srchbr.Text;

            try
            {
                // Segment 1 is "Restaurant name", following the order options are added in
                // initControls.
                if (m_sgtype.SelectedSegment == 1)
                {
                    // restaurants
                    if (!string.IsNullOrEmpty(m_srchbr.Text) && m_srchbr.Text.Length >= 2)
                    {
                        var restaurants = DataHelper.searchRestaurants(m_srchbr.Text);
                        if(restaurants != null && restaurants.Count > 0)
                        {
                            GroupedSearchItem header = new GroupedSearchItem { LongName = "Restaurants", ShortName = "R" };
                            foreach (var rst in restaurants)
                            {
                                var item = new SearchItem();
                                item.Name = WebUtility.HtmlDecode(rst.Name);
                                item.Detail = rst.Address + ", " + rst.Postcode + ", " + rst.Location;
                                item.Latitude = rst.Latitude;
                                item.Longitude = rst.Longitude;
                                item.RestId = rst.Id;
                                header.Add(item);
                            }
                            grouped.Add(header);
                        }
                    }
                }
                else
                {
                    // Built even for empty text, so an empty query in location mode shows only the
                    // "Current location" row.
                    GroupedSearchItem locationHeader = new GroupedSearchItem { LongName = "Locations", ShortName = "L" };
                    if (!string.IsNullOrEmpty(m_srchbr.Text))
                    {
                        // search for the place
                        try
                        {
                            // A failure here is swallowed and leaves the group empty, which sends
                            // the search to the local fallback below.
                            placessearch = await PlacesHelper.searchAsync(m_loc, m_srchbr.Text);
                            if (placessearch != null && placessearch.status == "OK" && placessearch.predictions != null && placessearch.predictions.Count > 0)
                            {
                                foreach (var prediction in placessearch.predictions)
                                {
                                    var item = new SearchItem();
                                    item.Name = prediction.description;
                                    item.PlaceId = prediction.place_id;
                                    locationHeader.Add(item);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        // Local locations are used only when the place search yielded no
                        // predictions.
                        if (locationHeader.Count == 0)
                        {
                            var locitems = DataHelper.searchLocations(m_srchbr.Text);
                            if (locitems != null && locitems.Count > 0)
                            {

                                foreach (var loc in locitems)
                                {
                                    var item = new SearchItem();
                                    item.Name = loc.Name;
                                    // LocationType is used as an index into the verbose type names
                                    // shown as the row's detail.
                                    item.Detail = DataHelper.LOCATIONITEMTYPEVERBOSE[loc.LocationType];
                                    item.Latitude = loc.Latitude;
                                    item.Longitude = loc.Longitude;
                                    locationHeader.Add(item);
                                }
                            }
                        }
                    }

                    // add current location first
                    SearchItem currentlocitem = new SearchItem { Name = "Current location" };
                    // Inserted at index 0 after the results so it always leads. It has no
                    // restaurant id, place id or coordinates, which is how OnItemTapped recognises
                    // it.
                    locationHeader.Insert(0, currentlocitem);
                    grouped.Add(locationHeader);

                }
            }
            catch (Exception ex)
            {
            }
            // a later search has been typed meanwhile: its results stand
            if (srchtext != m_srchbr.Text)
                return placessearch;
            m_listview.ItemsSource = (grouped.Count == 0) ? null : grouped[0];
            // The template is rebuilt here to bind Detail as well; initControls binds only Name.
            m_listview.ItemTemplate = new DataTemplate(typeof(TextCell));
            m_listview.ItemTemplate.SetBinding(TextCell.TextProperty, "Name");
            m_listview.ItemTemplate.SetBinding(TextCell.DetailProperty, "Detail");
            return placessearch;
        }

        private async void OnSearchBarButtonPressed(object sender, EventArgs args)
        {
            await UpdateList();
        }

        /// <summary>
        /// Fires on every keystroke, so several UpdateList calls can overlap. The text check at the
        /// end keeps a stale one from overwriting the list.
        /// </summary>
        private async void OnTextChange(object sender, TextChangedEventArgs textChangedEventArgs)
        {
            await UpdateList();
        }

        /// <summary>
        /// The checks run in a fixed order: restaurant id, then place id, then coordinates, then
        /// current location. A prediction row has a place id but zero coordinates, so it takes the
        /// details lookup.
        /// </summary>
        private async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            try {
                // assume have not already asked for a place
                SearchItem itm = (SearchItem)e.Item;
                // Opens the restaurant and returns without Close, so this page stays beneath the
                // detail page.
                if (itm.RestId != 0)
                {
                    var r = DataHelper.RestaurantById(itm.RestId);
                    await Navigation.PushAsync(new RestaurantDetailPage(r));
                    return;
                }
                else if (!string.IsNullOrEmpty(itm.PlaceId))
                {
                    // get the place's latlong
                    var result = await PlacesHelper.detailAsync(itm.PlaceId);
                    try
                    {
                        // A null anywhere along this path throws into the inner catch, which
                        // alerts and leaves the page open without notifying the parent.
                        itm.Latitude = result.result.geometry.location.lat;
                        itm.Longitude = result.result.geometry.location.lng;
                        Logger.writeLog("LocationSearch nme=" + itm.Name + " pl=" + itm.PlaceId + " lat=" + itm.Latitude.ToString()  + " lng=" +itm.Longitude.ToString());
                        m_prtpge.OnLocationItemChanged(itm);
                    }
                    catch (Exception ex)
                    {
                        await DisplayAlert("Error", "Oops. We're having problems accessing the place's location.", "Ok");
                        return;
                    }
                }
                else if (itm.Latitude != 0 || itm.Longitude != 0)
                {
                    m_prtpge.OnLocationItemChanged(itm);
                }
                else
                {
                    // must be the current location chosen
                    m_prtpge.OnLocationItemChanged(null);
                }
                // Reached only after the parent has been told the choice.
                Close();
            }
            catch (Exception ex)
            {
                // Catches failures of the details request, the restaurant lookup or the push, so a
                // tap never crashes the page.
                await DisplayAlert("Error", "Oops. We're having problems accessing the place details. Please try again later.", "Ok");
            }
        }

        public async void OnSegment_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Segment 0 searches locations and segment 1 searches restaurants. The list is
            // refreshed so the same text is searched in the new mode.
            m_srchbr.Placeholder = (m_sgtype.SelectedSegment == 0) ? "Search locations" : "Search restaurants";
            m_srchbr.Focus();
            await UpdateList();
        }
        private void initControls()
        {
            m_btnclose = new Button { Text = "Close" };
            m_btnclose.Clicked += OnCloseButtonClick;

            m_sgtype = new SegmentedControl
            {
                Margin = new Thickness(10, 0, 10, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 30
            };
            m_sgtype.Children.Add(new SegmentedControlOption { Text = "Location" });
            m_sgtype.Children.Add(new SegmentedControlOption { Text = "Restaurant name" });
            // Segment indices follow the order the options are added: 0 is Location and 1 is
            // Restaurant name.
            m_sgtype.ValueChanged += OnSegment_ValueChanged; ;
            m_srchbr = new SearchBar { Placeholder = "Search locations"};
            m_srchbr.SearchButtonPressed += OnSearchBarButtonPressed;
            m_srchbr.TextChanged += OnTextChange;
            m_listview = new ListView
            {
                RowHeight = ROW_HEIGHT,
                ItemTemplate = new DataTemplate(typeof(TextCell))
            };
            m_listview.ItemTemplate.SetBinding(TextCell.TextProperty, "Name");
            m_listview.ItemTapped += OnItemTapped;

            StackLayout sl = new StackLayout
            {
                Padding = 2,
                VerticalOptions = LayoutOptions.Fill,
                Children = { m_srchbr, m_sgtype, m_listview }
            };

            // Build the page.
            Content = sl;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Focuses the search bar on every appearance so the user can start typing at once.
            m_srchbr.Focus();
            AppHelper.trackPageView("Location Search");
        }
    }
}
