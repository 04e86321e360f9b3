/*
 * Builds a page with a web view showing an HTML welcome template and a progress bar beneath it.
 * When the page appears, it awaits the database setup, passing it the progress bar to fill. It
 * then replaces itself as the app's main page with either the subscription page or the activity's
 * root page, depending on access.
 */
using Xamarin.Forms;

namespace Jalnevo
{
    /// <summary>
    /// First run: shows the welcome copy while the restaurant database is loaded.
    /// </summary>
    public class WelcomePage : ContentPage
    {
        ProgressBar m_prbar;

        void initWebview(WebView wvdesc)
        {
            DownloadHelper.initHTMLAssets();
            // ReadAllText runs inside the constructor, so a missing template throws while the page
            // is being built.
            string html = System.IO.File.ReadAllText(DownloadHelper.getDownloadPath() + "/welcome_template.html");

            HtmlWebViewSource htmlSource = new HtmlWebViewSource();
            htmlSource.Html = html;
            // Relative links and images in the template resolve against the Android asset data
            // folder.
            htmlSource.BaseUrl = "file:///android_asset/data/";
            wvdesc.Source = htmlSource;
        }

        public WelcomePage()
        {
            Title = "Welcome";

            TransparentWebView wvdesc = new TransparentWebView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = 1000,
                HeightRequest = 400
            };
            initWebview(wvdesc);

            m_prbar = new ProgressBar
            {
                Progress = 0,
                Margin = new Thickness(10, 0, 10, 0),
            };

            StackLayout stContent = new StackLayout { Padding = 10, VerticalOptions = LayoutOptions.FillAndExpand };
            stContent.Children.Add(wvdesc);
            stContent.Children.Add(m_prbar);

            Content = JalnevoHelper.buildLayoutWithBackground(stContent);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await new DataHelper().initDatabasesAsync(m_prbar);

            // Runs only after the databases are ready, so neither following page starts before
            // them.
            if (!JalnevoHelper.hasFullAccess())
            {
                // offer the subscription first; its Close goes on to the main page
                Application.Current.MainPage = new SubscriptionPage();
            }
            else
            {
                Droid.MainActivity.thisMainActivity.setRootMainPage();
            }
        }
    }
}
