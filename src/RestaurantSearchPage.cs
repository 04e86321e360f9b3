/*
 * Shows restaurants that match the search bar text and opens a diary entry page for the one the
 * user taps. The constructor builds the controls before the first list fill, because
 * updateListAsync reads m_srchbr and writes m_listview. Each text change or search button press
 * rebuilds the whole list from scratch. A "Restaurant not listed" row is put at the top, and
 * tapping it opens the new-restaurant page instead. The MyClubPage given to the constructor is
 * handed on to whichever diary page opens.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using System.Net;

using static Jalnevo.DataHelper;

namespace Jalnevo
{
    public class RestaurantSearchPage : ContentPage
    {
        /// <summary>
        /// Held only so it can be passed on to DiaryDetailPage or DiaryNewRestaurantPage.
        /// </summary>
        MyClubPage m_prtpge;
        Button m_btnclose;
        SearchBar m_srchbr;
        ListView m_listview;

        const int MAX_SUMMARY_LEN = 85;
        const int TITLE_HEIGHT = 17;
        const int SUMMARY_HEIGHT = 14;
        const int ROW_HEIGHT = 55;

        public void Close()
        {
            Navigation.PopAsync();
        }

        private void OnCloseButtonClick(object sender, EventArgs args)
        {
            Close();
        }

        public RestaurantSearchPage(MyClubPage prtpge)
        {
            this.m_prtpge = prtpge;

            Title = "Add Diary Entry";
            initControls();

            // A constructor cannot await, so the first fill runs without waiting; with the search
            // text still empty it lists only the "Restaurant not listed" row.
            updateListAsync();
        }

        public async System.Threading.Tasks.Task<PlacesHelper.Search.RootObject> updateListAsync()
        {
            ObservableCollection<DataHelper.GroupedSearchItem> lstcont = new ObservableCollection<DataHelper.GroupedSearchItem>();

            PlacesHelper.Search.RootObject jsonobj = null;
            try
            {
                // Add restaurant search results
                DataHelper.GroupedSearchItem restsi = new DataHelper.GroupedSearchItem();
                restsi.LongName = "Restaurants";
                restsi.ShortName = "R";
                // Searching needs at least two characters: "a" leaves only the top row, while "ab"
                // calls searchRestaurants.
                if (!string.IsNullOrEmpty(m_srchbr.Text) && m_srchbr.Text.Length >= 2)
                {
                    System.Collections.Generic.List<DataHelper.Restaurant> resses = DataHelper.searchRestaurants(m_srchbr.Text);
                    if (resses != null)
                    {
                        foreach (DataHelper.Restaurant res in resses)
                        {
                            DataHelper.SearchItem restssi = new DataHelper.SearchItem() { Name = WebUtility.HtmlDecode(res.Name) };
                            // For example, address "1 High St", postcode "AB1 2CD" and location
                            // "Town" give "1 High St, AB1 2CD, Town".
                            restssi.Detail = res.Address + ", " + res.Postcode + ", " + res.Location;
                            restssi.Latitude = res.Latitude;
                            restssi.Longitude = res.Longitude;
                            restssi.RestId = res.Id;
                            restsi.Add(restssi);
                        }
                    }
                }
                // This row leaves RestId unset, and OnItemTapped sends any item whose RestId is 0
                // to DiaryNewRestaurantPage.
                DataHelper.SearchItem allssi = new DataHelper.SearchItem() { Name = "Restaurant not listed" };
                // Inserted at index 0 so it stays the first row above the search results.
                restsi.Insert(0, allssi);
                lstcont.Add(restsi);
            }
            catch (Exception)
            {
            }
            // Only the single group is bound, so its items show as a flat list; if an exception
            // stopped the group being added, lstcont is empty and the list is cleared.
            m_listview.ItemsSource = lstcont.Count == 0 ? null : lstcont[0];
            // This replaces the template set in initControls, which binds only Name, so from the
            // first refresh on each row also shows its Detail line.
            m_listview.ItemTemplate = new DataTemplate(typeof(TextCell));
            m_listview.ItemTemplate.SetBinding(TextCell.TextProperty, "Name");
            m_listview.ItemTemplate.SetBinding(TextCell.DetailProperty, "Detail");

            return jsonobj;
        }

        private async void OnSearchBarButtonPressed(object sender, EventArgs args)
        {
            await updateListAsync();
        }

        private async void OnTextChange(object sender, Xamarin.Forms.TextChangedEventArgs textChangedEventArgs)
        {
            await updateListAsync();
        }

        private async void OnItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            try
            {
                // A failed cast or restaurant lookup lands in the catch below and shows the error
                // alert instead of navigating.
                DataHelper.SearchItem si = (DataHelper.SearchItem)e.Item;
                // we have a restaurant selected
                if (si.RestId != 0)
                {
                    Restaurant rst = DataHelper.RestaurantById(si.RestId);
                    await Navigation.PushAsync(new DiaryDetailPage(this.m_prtpge, rst));
                }
                else
                {
                    await Navigation.PushAsync(new DiaryNewRestaurantPage(this.m_prtpge));
                }
            }
            catch (Exception)
            {
                await DisplayAlert("Error", "Oops. We're having problems accessing the restaurant details. Please try again later.", "Ok");
            }
        }

        private void initControls()
        {
            m_btnclose = new Button { Text = "Close" };
            m_btnclose.Clicked += OnCloseButtonClick;

            m_srchbr = new SearchBar { Placeholder = "Search restaurants" };
            m_srchbr.SearchButtonPressed += OnSearchBarButtonPressed;
            m_srchbr.TextChanged += OnTextChange;

            m_listview = new ListView { RowHeight = ROW_HEIGHT };
            m_listview.ItemTemplate = new DataTemplate(typeof(TextCell));
            m_listview.ItemTemplate.SetBinding(TextCell.TextProperty, "Name");
            m_listview.ItemTapped += OnItemTapped;

            StackLayout pnllist = new StackLayout
            {
                Padding = 2,
                VerticalOptions = LayoutOptions.Fill,
                Children = { m_srchbr, m_listview }
            };
            Content = pnllist;
        }

        #region ContentPage overrides

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Focusing the search bar lets the user start typing as soon as the page appears.
            m_srchbr.Focus();
            AppHelper.trackPageView("Restaurant Search");
        }

        #endregion

    }
}
