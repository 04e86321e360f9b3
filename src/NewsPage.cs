/*
 * Shows a list of news items fetched from the API and opens a detail page for the tapped one. When
 * the page appears it asks for location permission once and, while the list has no items source,
 * fetches twenty items. Each raw item becomes a display row with a decoded title, a summary
 * stripped of HTML and cut to a length limit, and its image URI. The raw response is kept beside
 * the row list, and a tap maps a row back to its raw item by index, so both lists must keep the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Jalnevo
{
    public class NewsPage : ContentPage
    {
        ListView m_listview;

        /// <summary>
        /// Summary length cap; a longer summary keeps its first MAX_SUMMARY_LEN - 1 characters plus
        /// "...".
        /// </summary>
        const int MAX_SUMMARY_LEN = 150;
        const int TITLE_HEIGHT = 17;
        const int SUMMARY_HEIGHT = 14;
        const int ROW_HEIGHT = 90;
        const int IMG_WIDTH = 80;
        const int IMG_HEIGHT = 50;

		/// <summary>
		/// Becomes true in the finally block of initLocationServiceAsync, so the permission check
		/// runs after a success and after a failure alike.
		/// </summary>
		bool m_locationcheck = false;

        /// <summary>
        /// Raw API response whose newsitem list lines up index for index with the rows in
        /// ItemsSource; OnItemTapped reads it to hand the full item, HTML body included, to the
        /// detail page.
        /// </summary>
        JalnevoAPI.NewsResponse.RootObject m_rsp;

        /// <summary>
        /// Parses the fragment with HtmlAgilityPack and returns the text content of all its nodes
        /// with the tags removed.
        /// </summary>
        private string StripHtml(string value)
        {
            //Loads Html Agility Pack
            var document = new HtmlAgilityPack.HtmlDocument();
            document.LoadHtml(value);

            if (document == null)
            {
                return value;
            }

            //Returns the text within the html tags
            return document.DocumentNode.InnerText;
        }

        public NewsPage()
        {
            Title = "News";
            Icon = "ic_view_headline.png";

            this.initControls();
        }

        /// <summary>
        /// Shows the network activity indicator, fetches the news and replaces ItemsSource with new
        /// rows. If the response is not OK the list is left as it was without a message. Any
        /// exception shows an alert instead, and the finally block pops the indicator in every
        /// case.
        /// </summary>
        public async Task updateList()
        {
            try
            {
                AppHelper.pushNetworkActivity("loading...", true);

                JalnevoAPI api = new JalnevoAPI();
                // Requests 20 news items starting at offset 0.
                // The whole response is kept so that OnItemTapped can pass the full news item,
                // including its HTML body, to the detail page.
                this.m_rsp = await api.getNewsAsync(null, 0, 20);

                if (JalnevoAPI.NewsResponse.isOK(this.m_rsp))
                {
                    List<DataHelper.NewsItem> ldata = new List<DataHelper.NewsItem>();

                    foreach (JalnevoAPI.NewsResponse.Newsitem ni in this.m_rsp.news.newsitem)
                    {
			            DateTime dt = DateTimeOffset.FromUnixTimeSeconds(ni.date).Date;
                        string txtsum = this.StripHtml(ni.html);

                        // For example, a 200-character summary becomes its first 149 characters
                        // plus "...", which is 152 characters in all.
                        if (!string.IsNullOrEmpty(txtsum) && (txtsum.Length > MAX_SUMMARY_LEN))
                            txtsum = txtsum.Substring(0, MAX_SUMMARY_LEN - 1) + "...";

						// Truncation has already run, so these steps only shorten the text.
						// Example: "a\n\n\nb" becomes "a\n\nb" here and then "a  b" after the next
						// line, which keeps the summary on one line.
						txtsum = txtsum.Replace("\n\n", "\n");
						txtsum = txtsum.Replace("\n", " ");
						txtsum = txtsum.Trim();

                        // The property names set here must match the binding paths "Title", "Text"
                        // and "ImageUri" used in the item template.
                        DataHelper.NewsItem i = new DataHelper.NewsItem
                        {
							Title = WebUtility.HtmlDecode(ni.title),
                            Text = txtsum,
                            ImageUri = ni.image
                        };

                        ldata.Add(i);
                    }

                    // Once this is set, OnAppearing no longer triggers a reload.
                    this.m_listview.ItemsSource = ldata;
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("News", "We are unable to get the latest news at the moment. Please try again later", "Close");
            }
            finally
            {
                AppHelper.popNetworkActivity(true);
            }
        }

        /// <summary>
        /// Finds the tapped row's position in ItemsSource and takes the raw item at that same
        /// position in m_rsp. This works because updateList adds exactly one row per raw item, in
        /// order.
        /// </summary>
        async void OnItemTapped(System.Object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            int idx = (m_listview.ItemsSource as List<DataHelper.NewsItem>).IndexOf(e.Item as DataHelper.NewsItem);
            JalnevoAPI.NewsResponse.Newsitem selectednews = this.m_rsp.news.newsitem[idx];

            ((ListView)sender).SelectedItem = null;

            await Navigation.PushAsync(new NewsDetailPage(selectednews));
        }

        private void initControls()
        {
            // Every row has the fixed height ROW_HEIGHT; the title sits above a horizontal strip
            // holding the image and the summary.
            m_listview = new ListView
            {
                RowHeight = ROW_HEIGHT,
                ItemTemplate = new DataTemplate(() =>
                                                            {
                                                                Label title = new Label()
                                                                {
                                                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                                                    Font = Font.SystemFontOfSize(17)
                                                                };
                                                                title.SetBinding(Label.TextProperty, "Title");
                                                                // Keeps the title on a single line, ending in an
                                                                // ellipsis if it is too long.
                                                                title.LineBreakMode = LineBreakMode.TailTruncation;
                                                                
                                                                Label subtitle = new Label()
                                                                {
                                                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                                                    Font = Font.SystemFontOfSize(14),
                                                                    TextColor = JalnevoHelper.Grey
                                                                };
                                                                subtitle.SetBinding(Label.TextProperty, "Text");
                                                                
                                                                Image img = new Image { HorizontalOptions = LayoutOptions.Start };

                                                                img.SetBinding(Image.SourceProperty, "ImageUri");
                                                                img.WidthRequest = IMG_WIDTH;
                                                                img.HeightRequest = IMG_HEIGHT;
                                                                // Fills the whole IMG_WIDTH by IMG_HEIGHT box,
                                                                // cropping the image when its shape differs.
                                                                img.Aspect = Aspect.AspectFill;

                                                                return new ViewCell
                                                                {
                                                                    // The view in each list view item (cell/row) is held inside
                                                                    // the ViewCell object, note: ViewCell is not a visual
                                                                    // control, it's a container.
                                                                    View = new StackLayout
                                                                    {
                                                                        // Padding tries to separate the ViewCell from the 
                                                                        // screen border (makes row taller)

                                                                        Orientation = StackOrientation.Vertical,
                                                                        Padding = new Thickness(10, 5),
                                                                        Children =
                                                                        {
                                                                            title,
                                                                            new StackLayout 
                                                                            { 
                                                                                Orientation = StackOrientation.Horizontal,
                                                                                VerticalOptions = LayoutOptions.Center,
                                                                                Spacing = 15,
                                                                                Children =
                                                                                { 
                                                                                    img, subtitle
                                                                                } 
                                                                            }
                                                                        }
                                                                    }
                                                                };
                                                            })
            };

            m_listview.ItemTapped += new EventHandler<ItemTappedEventArgs>(OnItemTapped);

            StackLayout stack = new StackLayout();
            stack.Children.Add(this.m_listview);

            this.Content = stack;
        }

		/// <summary>
		/// If location permission is not granted, requests it. Exceptions are only written to the
		/// console, and the finally block records that the check was made.
		/// </summary>
		public async Task initLocationServiceAsync()
		{
            try
            {
                if (this.m_locationcheck == false)
                {
				    if (await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Location) != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
				    {
					    await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(new Plugin.Permissions.Abstractions.Permission[] { Plugin.Permissions.Abstractions.Permission.Location });
				    }
                }
            }
			catch (Exception ex)
            {
                System.Console.Write("initLocationServiceAsync ex=" + ex.Message);
			}
			finally
			{ 
				this.m_locationcheck = true; }
			}

        /// <summary>
        /// Neither async call is awaited, so the page shows at once while the permission check and
        /// the fetch carry on in the background.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

			if (this.m_locationcheck == false)
				this.initLocationServiceAsync();

			// ItemsSource stays null after a failed or not-OK fetch, so the fetch is tried again
			// the next time the page appears.
			if (this.m_listview.ItemsSource == null)
                updateList();

            AppHelper.trackPageView("News");
        }
    }
}
