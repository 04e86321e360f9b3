using System;
using Android.OS;
using Xamarin.Forms;

namespace Jalnevo
{
    /// <summary>
    /// Second sign-in step: checks the password for the email from step one, stores the
    /// credentials, and returns to the root page.
    /// </summary>
    public class LoginStep2Page : ContentPage
    {
        ILoginNotification m_nt = null;
        string m_eml = null;
        LoginStep1Page.LOGIN_MODE m_lm = LoginStep1Page.LOGIN_MODE.NORMAL;
        Entry m_txtpwd;
        Button m_btnNext;

        void initWebview(WebView wvdesc)
        {
            DownloadHelper.initHTMLAssets();
            string html = System.IO.File.ReadAllText(DownloadHelper.getDownloadPath() + "/simple_template.html");

            string message;
            // REGISTER mode reaching this page means the user tried to register with an email that
            // already has an account.
            if (m_lm == LoginStep1Page.LOGIN_MODE.REGISTER)
                message = "Hang on, you already have a Harden's account! Please enter your password to log in. If you have forgotten it, please <a href='https://www.jalnevo.com/members/forgot-password.php'>reset it on Jalnevo.com</a>";
            else
                message = "Enter your Harden's password.";
            html = html.Replace("{HEADER}", "Login");
            html = html.Replace("{BODY}", message);

            HtmlWebViewSource htmlSource = new HtmlWebViewSource();
            htmlSource.Html = html;

#if DEBUG
            if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1)
                Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
#endif

            htmlSource.BaseUrl = @"file:///android_asset/data/";
            wvdesc.Source = htmlSource;
        }

        private bool areDetailsValid()
        {
            return !string.IsNullOrWhiteSpace(m_txtpwd.Text);
        }

        private async void OnNextButtonClicked(object sender, EventArgs e)
        {
            try
            {
                if (areDetailsValid())
                {
                    m_btnNext.IsEnabled = false;
                    JalnevoAPI api = new JalnevoAPI();
                    // Credentials go to the server on each attempt; nothing is stored until the
                    // response is OK.
                    var loginResponse = await api.getUserAsync(m_eml, m_txtpwd.Text);
                    if (JalnevoAPI.UserResponse.isOK(loginResponse))
                    {
                        // Settings are saved before the push token is re-registered, which needs
                        // the new credentials.
                        JalnevoHelper.userSettings(loginResponse, m_eml, m_txtpwd.Text);
                        // We have to re-register with the push notification server now we have the credentials
                        await JalnevoHelper.registerPushToken(true);
                        // The notification is optional; a null m_nt just skips the callback.
                        if (m_nt != null)
                            m_nt.Success();
                        // Pops the whole sign-in stack, then starts a data resync that is not
                        // awaited.
                        await Navigation.PopToRootAsync();
                        DataHelper.resyncRestaurantData();
                    }
                    else
                        await DisplayAlert("Incorrect password", "The password is incorrect. Please try again or visit www.jalnevo.com to get a new password", "Close");
                }
                else
                    await DisplayAlert("Invalid password", "Please enter a password", "Close");
            }
            catch (Exception ex)
            {
                // Errors from saving settings or push registration also land here, even if the
                // password was right.
                await DisplayAlert("Checking", "We are unable to check your credentials at the moment. Please try again later", "Close");
            }
            finally
            {
                m_btnNext.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sends web and contact links from the message to outside apps instead of loading them in
        /// the small embedded view.
        /// </summary>
        private void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            // new Uri throws on a relative or malformed URL; that is not caught here.
            Uri uri = new Uri(e.Url);
            switch (uri.Scheme)
            {
                case "http":
                case "https":
                case "tel":
                case "mailto":
                    try
                    {
                        Device.OpenUri(uri);
                        // Navigation is cancelled only when opening succeeded; on failure the view
                        // loads the link itself.
                        e.Cancel = true;
                    }
                    catch (Exception ex)
                    {
                    }
                    break;
            }
        }

        public LoginStep2Page(ILoginNotification nt, string eml, LoginStep1Page.LOGIN_MODE lm = LoginStep1Page.LOGIN_MODE.NORMAL)
        {
            m_lm = lm;
            m_nt = nt;
            m_eml = eml;
            TransparentWebView wvdesc = new TransparentWebView
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 1000,
                HeightRequest = 225,
            };
            // Hooked before the source is set so the first navigation is seen too.
            wvdesc.Navigating += OnNavigating;
            initWebview(wvdesc);

            m_txtpwd = new Entry
            {
                Placeholder = "Password",
                Keyboard = Keyboard.Plain,
                IsPassword = true,
                Margin = new Thickness(10, 0, 10, 0),
                BackgroundColor = Xamarin.Forms.Color.White,
                TextColor = Xamarin.Forms.Color.Black,
            };
            m_txtpwd.Focus();

            m_btnNext = new Button
            {
                Text = "OK",
                BorderWidth = 1,
                BackgroundColor = Xamarin.Forms.Color.White,
                BorderColor = JalnevoHelper.Grey,
                Margin = new Thickness(10, 0, 10, 0),
            };
            m_btnNext.Clicked += OnNextButtonClicked;

            var stackLayout = new StackLayout();
            stackLayout.Padding = new Thickness(2);
            stackLayout.VerticalOptions = LayoutOptions.Fill;
            stackLayout.Children.Add(wvdesc);
            stackLayout.Children.Add(m_txtpwd);
            stackLayout.Children.Add(m_btnNext);
            Content = JalnevoHelper.buildLayoutWithBackground(stackLayout);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            m_txtpwd.Focus();
        }
    }
}
