using Xamarin.Forms;
using System;
using System.IO;
using Xamarin.Essentials;
using Android.OS;

namespace Jalnevo
{
    /// <summary>
    /// Shows one top list's name in a full-page web view built from a template.
    /// </summary>
    public class TopListDetailPage : ContentPage
    {
        private WebView m_wvdesc;
        private StackLayout m_layout;
        private JalnevoAPI.TopListsResponse.Toplist m_tli;

        public JalnevoAPI.TopListsResponse.Toplist TopListItem
        {
            set { m_tli = value; }
            get { return m_tli; }
        }

        private void createControls()
        {
            m_wvdesc = new WebView
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 1000,
                HeightRequest = 1000
            };

            m_layout = new StackLayout { Spacing = 20, VerticalOptions = LayoutOptions.FillAndExpand };
            m_layout.Children.Add(m_wvdesc);

            Content = m_layout;
        }

        private void initTopListItemHTML()
        {
            DownloadHelper.initHTMLAssets();
            // Template loaded from the download path after assets are copied there.
            string html = File.ReadAllText(DownloadHelper.getDownloadPath() + "/topx_template.html");

            html = html.Replace("{TITLE}", m_tli.name);
            // Both placeholders get the list name.
            html = html.Replace("{BODY}", m_tli.name);

            HtmlWebViewSource htmlSource = new HtmlWebViewSource();
            htmlSource.Html = html;

#if DEBUG
            if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1)
                Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
#endif

            htmlSource.BaseUrl = @"file:///android_asset/data/";
            m_wvdesc.Source = htmlSource;
            // The fill options replace the fixed request sizes set in createControls.
            m_wvdesc.HorizontalOptions = LayoutOptions.FillAndExpand;
            m_wvdesc.VerticalOptions = LayoutOptions.FillAndExpand;
        }

        private void initControls()
        {
            initTopListItemHTML();
        }

        /// <summary>
        /// createControls must run first, since the HTML is assigned to m_wvdesc.
        /// </summary>
        public TopListDetailPage(JalnevoAPI.TopListsResponse.Toplist tli)
        {
            m_tli = tli;
            Title = tli.name;
            createControls();
            initControls();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            AppHelper.trackPageView("Top list detail - " + Title);
        }
    }
}
