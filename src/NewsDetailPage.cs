using System;
using System.Net;
using Xamarin.Forms;

namespace Jalnevo
{
    public class NewsDetailPage : ContentPage
    {
        WebView m_wvdesc;
        StackLayout m_layout;

        JalnevoAPI.NewsResponse.Newsitem m_ni;

        public JalnevoAPI.NewsResponse.Newsitem NewsItem
        {
            get { return this.m_ni; }
            set { this.m_ni = value; }
        }

        void createControls()
        {
            m_wvdesc = new WebView
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 1000,
                HeightRequest = 1000
            };

            m_layout = new StackLayout()
            {
                Spacing = 20,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    m_wvdesc
                }
            };

            this.Content = this.m_layout;
        }

        private void initNewsItemHTML()
        {
            DownloadHelper.initHTMLAssets();

            string template = System.IO.File.ReadAllText(DownloadHelper.getDownloadPath() + "/news_template.html");

			DateTime dt = DateTimeOffset.FromUnixTimeSeconds(m_ni.date).Date;
			template = template.Replace("{DATE}", dt.ToLongDateString());

			template = template.Replace("{IMAGE}", m_ni.image);
            template = template.Replace("{TITLE}", m_ni.title);
            template = template.Replace("{BODY}", m_ni.html);

            var htmlSource = new HtmlWebViewSource();
            htmlSource.Html = template;

#if DEBUG
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.JellyBeanMr1)
            {
                Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
            }
#endif

            htmlSource.BaseUrl = "file:///android_asset/data/";

            m_wvdesc.Source = htmlSource;
			m_wvdesc.HorizontalOptions = LayoutOptions.FillAndExpand;
			m_wvdesc.VerticalOptions = LayoutOptions.FillAndExpand;
        }

        private void initControls()
        {
            this.initNewsItemHTML();
        }

        public NewsDetailPage(JalnevoAPI.NewsResponse.Newsitem ni)
        {
            this.Title = System.Net.WebUtility.HtmlDecode(ni.title);

            this.m_ni = ni;

            this.createControls();

            this.initControls();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            AppHelper.trackPageView("News Detail - " + this.Title);
        }
    }
}
