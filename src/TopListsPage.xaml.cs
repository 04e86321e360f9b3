/*
 * Lists the top lists fetched from the server and pushes a TopListPage for the one tapped. Rows
 * are built from the response in its own order and the response is kept in m_rsp, so a tapped
 * row's position indexes straight back into it. The fetch starts from OnAppearing, not from the
 * constructor.
 */
using Xamarin.Forms;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;

namespace Jalnevo
{
    public class TopListsPage : ContentPage
    {
        private ListView m_listview;
        private const int MAX_SUMMARY_LEN = 85;
        private const int TITLE_HEIGHT = 17;
        private const int SUMMARY_HEIGHT = 14;
        private const int ROW_HEIGHT = 70;

        /// <summary>
        /// Holds the last response; OnItemTapped relies on its toplist order matching the rows.
        /// </summary>
        private JalnevoAPI.TopListsResponse.RootObject m_rsp = null;

        public TopListsPage()
        {
            Title = "Top Lists";
            Icon = "ic_view_headline.png";
            initControls();
        }

        public async Task updateList()
        {
            try
            {
                AppHelper.pushNetworkActivity("loading...", true);
                JalnevoAPI api = new JalnevoAPI();
                m_rsp = await api.getTopListsAsync();
                if (JalnevoAPI.TopListsResponse.isOK(m_rsp))
                {
                    List<DataHelper.TopListItem> items = new List<DataHelper.TopListItem>();
                    foreach (var toplist in m_rsp.toplists.toplist)
                    {
                        items.Add(new DataHelper.TopListItem() { Title = toplist.name, Description = toplist.description });
                    }
                    // Rows are replaced only for an OK response; otherwise the list stays as it
                    // was.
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
            // Row order equals response order, so i is also the list's index in m_rsp.
            int i = (m_listview.ItemsSource as List<DataHelper.TopListItem>).IndexOf(e.Item as DataHelper.TopListItem);
            JalnevoAPI.TopListsResponse.Toplist tlitem = m_rsp.toplists.toplist[i];
            ((ListView)sender).SelectedItem = null; // de-select
            // i is passed as the list's position; TopListPage adds one to it to form the server's
            // list number.
            await Navigation.PushAsync(new TopListPage(tlitem, i));
        }

        void initControls()
        {
            m_listview = new ListView { RowHeight = ROW_HEIGHT };
            m_listview.ItemTemplate = new DataTemplate(typeof(TextCell));
            m_listview.ItemTemplate.SetBinding(TextCell.TextProperty, "Title");
            m_listview.ItemTemplate.SetBinding(TextCell.DetailProperty, "Description");
            m_listview.ItemTapped += OnItemTapped;
            var stackLayout = new StackLayout();
            stackLayout.Children.Add(m_listview);
            Content = stackLayout;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // ItemsSource stays null until a fetch succeeds, so the fetch runs on first appearance
            // and on later appearances only while no rows have loaded.
            if (m_listview.ItemsSource == null)
            {
                // Not awaited; OnAppearing returns while the fetch runs.
                updateList();
            }
            AppHelper.trackPageView("TopLists");
        }
    }
}
