using System;
using Xamarin.Forms;

namespace Jalnevo
{
    /// <summary>
    /// A page of the web site. A link back into the app closes it and hands the link to whoever
    /// opened it.
    /// </summary>
    public class JalnevoPage : ContentPage
    {
        WebView m_wv;
        IChangedNotification m_nt;

        public JalnevoPage(string title, string url, IChangedNotification nt = null)
        {
            Title = title;
            m_nt = nt;

            m_wv = new WebView
            {
                Source = url,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            m_wv.Navigating += OnNavigating;

            Content = m_wv;
        }

        async void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            Uri uri = new Uri(e.Url);
            if (uri.Host == "app.jalnevo.example")
            {
                // a link in the 'app' has been clicked
                e.Cancel = true;
                await Navigation.PopAsync();
                m_nt?.Changed(uri);
            }
        }
    }
}
