using System;
using Xamarin.Forms;
using HtmlAgilityPack;
using static Jalnevo.DataHelper;
using static Jalnevo.JalnevoAPI;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Android.OS;
using Android.Graphics.Drawables;
using Android.Content;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.IO;
using static Jalnevo.RestaurantsOnMapPage;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Android;

namespace Jalnevo
{
    public class MyClubPage : ContentPage, ILoginNotification, IChangedNotification
    {
        StackLayout m_slnotloggedin;
        TransparentWebView m_wvdetails;
        Button m_btnlogin;
        Grid m_gdloggedin;
        Label m_header;
        FullHeightWebView m_wvmyclub;

        static ListView m_listview;
        public static ListView ListView
        {
            get { return m_listview; }
        }

        const int MAX_SUMMARY_LEN = 85;
        const int TITLE_HEIGHT = 17;
        const int SUMMARY_HEIGHT = 14;
        const int IMG_WIDTH = 80;
        const int IMG_HEIGHT = 50;
        const int ROW_HEIGHT = 70;

        async void ILoginNotification.Success()
        {
            await updateList(false);
        }

        async void IChangedNotification.Changed(object obj)
        {
            if (!string.IsNullOrEmpty(AppHelper.userTokenSetting))
            {
                // user has just logged in
                await DataHelper.verifyUser();
                await updateList();
            }
            else if (obj!=null)
            {
                Uri autologinURI = (Uri)obj;
                try
                {
                    var parms = autologinURI.Query.Substring(1).Split("&");
                    string email = Uri.UnescapeDataString(parms[0].Split("=", 2)[1]);
                    string pwd = Uri.UnescapeDataString(parms[1].Split("=", 2)[1]);
                    AppHelper.userEmailSetting = email;
                    AppHelper.userPwdSetting = pwd;
                    await DataHelper.verifyUser();
                    await updateList();
                }
                catch (Exception)
                {
                    Logger.writeLog("autologin=" + autologinURI.AbsolutePath);
                }
                if (string.IsNullOrEmpty(AppHelper.userTokenSetting))
                {
                    // failed to login. go to login screen
                    Logger.writeLog("failed autologin=" + autologinURI.AbsolutePath);
                    await Navigation.PushAsync(new LoginStep1Page(this, LoginStep1Page.LOGIN_MODE.NORMAL));
                }
            }
        }

        public MyClubPage()
        {
            Title = "My Account";
            Icon = "ic_speaker_notes";
            initControls();
        }

        public async Task updateList(bool showmsg = true)
        {
            m_listview.ItemsSource = null;
            m_header.Text = "Please use the + sign above to add a new entry.\n\nYour restaurant diary - keep a note of your meals out during the year with our diary feature.  Your reviews are accessible online and via the app.  When its time for our Annual National Diners Poll, you can transfer your diary entries into the survey at the click of a button";

            if (string.IsNullOrEmpty(AppHelper.userTokenSetting))
            {
                initWebview(m_wvdetails);
                Content = m_slnotloggedin;
            }
            else
            {
                initMemberWebview(m_wvmyclub);
                Content = m_gdloggedin;
                if (AppHelper.userVerifiedSetting)
                {
                    try
                    {
                        AppHelper.pushNetworkActivity("loading...", true);
                        // download diaries
                        JalnevoAPI downloader = new JalnevoAPI();
                        var t = await downloader.getReviewsAsync();
                        if (JalnevoAPI.ReviewsResponse.isOK(t))
                        {
                            ObservableCollection<DiaryItem> itms = new ObservableCollection<DiaryItem>();
                            if (t.reviews.review.Count > 0)
                            {
                                m_header.Text = "Your diary entries";
                                foreach (var itm in t.reviews.review)
                                {
                                    var dtd = DateTimeOffset.FromUnixTimeSeconds(itm.date).Date;
                                    DiaryItem di = new DiaryItem
                                    {
                                        Id = itm.itemid,
                                        RestId = itm.restaurantid,
                                        Name = WebUtility.HtmlDecode(itm.name),
                                        Date = dtd,
                                        Location = itm.location,
                                        County = itm.county,
                                        Note = WebUtility.HtmlDecode(itm.description),
                                        Food = itm.f,
                                        Service = itm.s,
                                        Ambience = itm.a,
                                        DateFormatted = dtd.ToLongDateString(),
                                        IsClubReview = itm.clubreview
                                    };
                                    DataHelper.Restaurant r = DataHelper.RestaurantByRestId(itm.restaurantid);
                                    if (r != null)
                                    {
                                        di.Image = r.Image;
                                        if (String.IsNullOrEmpty(di.Name))
                                        {
                                            di.Name = r.Name;
                                        }
                                    }
                                    if (String.IsNullOrEmpty(di.Image))
                                    {
                                        di.Image = "https://www.jalnevo.example/images/restaurant_default.jpg";
                                    }
                                    itms.Add(di);
                                }
                            }
                            m_listview.ItemsSource = itms;
                        }
                        else
                        {
                            await DisplayAlert("Failed to get list", "We were unable to get your reviews. Please try again later", "Close");
                        }
                    }
                    catch (Exception ex)
                    {
                        await DisplayAlert("Error", "There has been an issue displaying your reviews", "OK");
                    }
                    finally
                    {
                        AppHelper.popNetworkActivity();
                    }
                }
                else if (showmsg)
                {
                    await DisplayAlert("Verification", "Please verify your email address with www.jalnevo.example.", "OK");
                }
            }
        }


        async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            DiaryItem item = (DiaryItem)e.Item;
            ((ListView)sender).SelectedItem = null;

            if (!string.IsNullOrEmpty(item.RestId))
            {
                await Navigation.PushAsync(new DiaryDetailPage(this, item));
            }
            else
            {
                await Navigation.PushAsync(new DiaryNewRestaurantPage(this, item));
            }
        }

        async void OnListRefreshing(object sender, EventArgs e)
        {
            try
            {
                if (m_listview.IsRefreshing)
                {
                    await updateList();
                }
            }
            finally
            {
                m_listview.EndRefresh();
            }
        }

        private void initWebview(Xamarin.Forms.WebView wvdesc)
        {
            DownloadHelper.initHTMLAssets();
            // load the rich text into a web view
            string whichhtml = "/myaccount_join.html";
            if (JalnevoHelper.hasSubscriptionAccess())
            {
                whichhtml = "/myaccount_join_subscription.html";
            }
            var bodyhtml = System.IO.File.ReadAllText(DownloadHelper.getDownloadPath() + whichhtml);
            string discount = AppHelper.getSetting("club_monthly_fee", "20");
            bodyhtml = bodyhtml.Replace("{CLUB_MONTHLY_FEE}", discount);

            var webViewSource = new HtmlWebViewSource();
            webViewSource.Html = bodyhtml;
#if DEBUG
            if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1)
            {
                Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
            }
#endif
            webViewSource.BaseUrl = "file:///android_asset/data/";
            wvdesc.Source = webViewSource;
        }

        private void initMemberWebview(Xamarin.Forms.WebView wv)
        {
            DownloadHelper.initHTMLAssets();
            // load the rich text into a web view
            string whichhtml = "/myaccount_freemember.html";
            if (JalnevoHelper.hasClubAccess())
            {
                whichhtml = "/myaccount_clubmember.html";
            }
            var bodyhtml = System.IO.File.ReadAllText(DownloadHelper.getDownloadPath() + whichhtml);
            string forename = AppHelper.userRoleForenameSetting;
            string surname = AppHelper.userRoleSurnameSetting;

            if (forename == null) forename = "";
            if (surname == null) surname = "";
            bodyhtml = bodyhtml.Replace("{FORENAME}", forename);
            if (JalnevoHelper.hasClubAccess())
            {
                bodyhtml = bodyhtml.Replace("{FORENAME_UPPERCASE}", forename.ToUpper());
                bodyhtml = bodyhtml.Replace("{SURNAME_UPPERCASE}", surname.ToUpper());
                bodyhtml = bodyhtml.Replace("{JOINED}", AppHelper.userRoleJoinedSetting.ToShortDateString());
                DateTime d = AppHelper.userRoleExpiresSetting;
                bodyhtml = bodyhtml.Replace("{RENEWAL}", d != DateTime.MinValue ? d.ToShortDateString() : "Never");
            }
            if (!JalnevoHelper.hasClubAccess())
            {
                wv.HeightRequest = 362;
            }

            var webViewSource = new HtmlWebViewSource();
            webViewSource.Html = bodyhtml;
#if DEBUG
            if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1)
            {
                Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
            }
#endif
            webViewSource.BaseUrl = "file:///android_asset/data/";
            wv.Source = webViewSource;
        }


        private async void OnLoginButtonClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new LoginStep1Page(this, LoginStep1Page.LOGIN_MODE.NORMAL));
        }

        private void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            Uri uri = new Uri(e.Url);
            string scheme = uri.Scheme;

            if(uri.Host == "app.jalnevo.example")
            {
                // a link in the 'app' has been clicked
                var mode = uri.Segments[1];

                switch(mode) {
                    case "login": Navigation.PushAsync(new LoginStep1Page(this, LoginStep1Page.LOGIN_MODE.LOGIN)); break;
                    case "free_join": Navigation.PushAsync(new LoginStep1Page(this, LoginStep1Page.LOGIN_MODE.REGISTER)); break;
                    case "app_subscribe": Navigation.PushAsync(new SubscriptionPurchasePage(false)); break;
                    case "club_join": Navigation.PushAsync(new JalnevoPage("Join the Club", JalnevoAPI.getClubJoinURL(), this)); break;
                    case "club_otheroffers": Navigation.PushAsync(new JalnevoPage("Club Other Offers", JalnevoAPI.getClubOtherOffersURL())); break;
                    case "club_membersinfo": Navigation.PushAsync(new JalnevoPage("Club Membership Info", JalnevoAPI.getClubMemberInfoURL())); break;
                    case "club_gift_membership": Navigation.PushAsync(new JalnevoPage("Club Gift Membership", JalnevoAPI.getClubSendGiftMembershipURL())); break;
                    case "club_partners": Navigation.PushAsync(new JalnevoPage("Club Partners", JalnevoAPI.getClubPartnersURL())); break;
                }
                e.Cancel = true;
            }
            else
            {
                if (scheme == "http" || scheme == "https" || scheme == "tel" || scheme == "mailto")
                {
                    try
                    {
                        Device.OpenUri(uri);
                        e.Cancel = true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void initControls()
        {
            // actions
            ToolbarItems.Add(new ToolbarItem("My Account", "ic_perm_identity", async () =>
            {
                await Navigation.PushAsync(new MyAccountPage());
            }, ToolbarItemOrder.Primary, 0));
            ToolbarItems.Add(new ToolbarItem("Add Diary Entry", "ic_add_circle", async () =>
            {
                if (AppHelper.userVerifiedSetting)
                {
                    await Navigation.PushAsync(new RestaurantSearchPage(this));
                }
                else
                {
                    await DisplayAlert("Add review", "To add a review you must login to your verified Harden's account", "Close");
                }
            }, ToolbarItemOrder.Primary, 0));

            m_wvdetails = new TransparentWebView
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 1000,
                HeightRequest = 1000
            };
            m_wvdetails.Navigating += OnNavigating;
            initWebview(m_wvdetails);

            m_btnlogin = new Button { Text = "Login", BackgroundColor = Color.White, BorderWidth = 1, BorderColor = JalnevoHelper.Grey, Margin = new Thickness(10, 0, 10, 0) };
            m_btnlogin.Clicked += OnLoginButtonClicked;

            m_slnotloggedin = new StackLayout
            {
                VerticalOptions = LayoutOptions.Fill,
                Children = {
                    m_wvdetails
                }
            };
            // my club 
            m_wvmyclub = new FullHeightWebView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 362,
            };
            m_wvmyclub.Navigating += OnNavigating;
            initMemberWebview(m_wvmyclub);
            m_header = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.Center,
                TextColor = JalnevoHelper.VeryDarkGrey,
                Margin = new Thickness(13, 0, 0, 0),
                Text = "Your restaurant diary - keep a note of your meals out during the year with our diary feature.  Your reviews are accessible online and via the app.  When its time for our Annual National Diners Poll, you can transfer your diary entries into the survey at the click of a button"
            };
            m_listview = new ListView
            {
                RowHeight = ROW_HEIGHT,
                IsPullToRefreshEnabled = true,
                ItemTemplate = new DataTemplate(typeof(imageViewCell))
            };
            m_listview.ItemTapped += OnItemTapped;
            m_listview.Refreshing += OnListRefreshing;
            StackLayout sl = new StackLayout
            {
                Padding = 2,
                Orientation = StackOrientation.Vertical,
                Spacing = 5,
                Children = { m_wvmyclub, m_header, m_listview }
            };
            ScrollView sv = new ScrollView
            {
                Content = sl
            };

            m_gdloggedin = new Grid
            {
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                },
                Children = { sv }
            };

            // check/join
            Content = !string.IsNullOrEmpty(AppHelper.userTokenSetting) ? (View)m_gdloggedin : m_slnotloggedin;
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            if (!JalnevoHelper.isMyClubDirty && m_listview.ItemsSource == null)
            {
                // ensure account values are as up to date as possible at least
                await DataHelper.verifyUser();
            }
            if (JalnevoHelper.isMyClubDirty || m_listview.ItemsSource == null)
            {
                await updateList();
                JalnevoHelper.isMyClubDirty = false;
            }
        }
    }       
}
