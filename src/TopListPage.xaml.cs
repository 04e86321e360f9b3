/*
 * Shows the entries of one top list as numbered rows and opens a restaurant's detail page when a
 * row is tapped. The constructor builds the list view and starts the fetch. updateList fills the
 * rows and keeps the raw items in m_itms, so a tapped row's position can be mapped back to its
 * restaurant id.
 */
using Xamarin.Forms;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using System.Net;

namespace Jalnevo
{
    public class TopListPage : ContentPage
    {
        private ListView m_listview;
        private const int MAX_SUMMARY_LEN = 85;
        private const int TITLE_HEIGHT = 17;
        private const int SUMMARY_HEIGHT = 14;
        private const int ROW_HEIGHT = 70;
        private JalnevoAPI.TopListsResponse.Toplist m_tl;
        private JalnevoAPI.TopListResponse.Items m_itms;
        /// <summary>
        /// Zero-based position of this list among all top lists, as passed by the caller.
        /// </summary>
        private int m_ix;

        public JalnevoAPI.TopListsResponse.Toplist Toplist
        {
            set { m_tl = value; }
            get { return m_tl; }
        }

        public TopListPage(JalnevoAPI.TopListsResponse.Toplist tl, int ix)
        {
            m_tl = tl;
            m_ix = ix;
            Title = tl.name;
            Icon = "ic_view_headline.png";
            // The task from initControls is not awaited, so the page can appear while the fetch is
            // still running.
            initControls();
        }

        public async Task updateList()
        {
            try
            {
                AppHelper.pushNetworkActivity("loading...", true);
                JalnevoAPI api = new JalnevoAPI();
                // Positions are zero-based but the server's list numbers start at one, so position
                // 0 requests list 1.
                JalnevoAPI.TopListResponse.RootObject dta = await api.getTopListAsync(m_ix + 1);
                if (JalnevoAPI.TopListResponse.isOK(dta))
                {
                    // Kept because rows carry only text; OnItemTapped reads restaurant ids from
                    // here by row position.
                    m_itms = dta.items;
                    // Row numbers start at 1, giving titles such as "1 - Name".
                    int ix = 1;
                    List<DataHelper.TopListItem> items = new List<DataHelper.TopListItem>();
                    foreach (var tli in dta.items.item)
                    {
                        // Names arrive HTML-encoded, e.g. "&amp;" becomes "&".
                        items.Add(new DataHelper.TopListItem() { Title = ix.ToString() + " - " + WebUtility.HtmlDecode(tli.name), Description = tli.description });
                        ix++;
                    }
                    // A response that is not OK leaves the previous rows in place and shows no
                    // alert.
                    m_listview.ItemsSource = items;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Top List", "We are unable to get the top list data moment. Please try again later", "Close");
            }
            finally
            {
                AppHelper.popNetworkActivity(true);
            }
        }

        private async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Rows were built one per item in the same order, so the row position is also the
            // item's position in m_itms.
            int i = (m_listview.ItemsSource as List<DataHelper.TopListItem>).IndexOf(e.Item as DataHelper.TopListItem);
            DataHelper.Restaurant r = DataHelper.RestaurantByRestId(m_itms.item[i].restaurantid);
            // If the restaurant is not found locally, the tap does nothing.
            if (r != null)
                await Navigation.PushAsync(new RestaurantDetailPage(r));
        }

        async Task initControls()
        {
            m_listview = new ListView { RowHeight = ROW_HEIGHT };
            m_listview.ItemTemplate = new DataTemplate(typeof(TextCell));
            m_listview.ItemTemplate.SetBinding(TextCell.TextProperty, "Title");
            m_listview.ItemTemplate.SetBinding(TextCell.DetailProperty, "Description");
            m_listview.ItemTapped += OnItemTapped;
            var stackLayout = new StackLayout();
            stackLayout.Children.Add(m_listview);
            Content = stackLayout;
            await updateList();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            AppHelper.trackPageView("TopList " + m_tl.name);
        }
    }
}
