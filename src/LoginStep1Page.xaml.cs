using System;
using System.Linq;
using Android.OS;
using Xamarin.Forms;

namespace Jalnevo
{
    /// <summary>
    /// First screen of sign-in: takes an email, asks the server whether it is known, then pushes
    /// the password page or the registration page.
    /// </summary>
    public class LoginStep1Page : ContentPage
    {
        /// <summary>
        /// Chooses only the wording shown; NORMAL, LOGIN and REGISTER all run the same email check.
        /// </summary>
        public enum LOGIN_MODE
        {
            NORMAL,
            LOGIN,
            REGISTER
        }

        ILoginNotification m_nt = null;
        LOGIN_MODE m_lm = LOGIN_MODE.NORMAL;

        Entry m_txtemail;
        Button m_btnNext;

        void initWebview(WebView wvdesc)
        {
            // The template is read from the download path, so the HTML assets must be in place
            // before the file read below.
            DownloadHelper.initHTMLAssets();
            string html = System.IO.File.ReadAllText(DownloadHelper.getDownloadPath() + "/simple_template.html");

            string message;
            string title;
            switch (m_lm)
            {
                case LOGIN_MODE.LOGIN:
                    title = "Login";
                    message = "Enter your email below to log in to your Harden's account";
                    break;
                case LOGIN_MODE.REGISTER:
                    title = "Register";
                    message = "Enter your email below to create your Harden's account";
                    break;
                default:
                    title = "Signup or Login";
                    message = "Enter your email below to register or login to your Harden's account";
                    break;
            }
            // Placeholders are swapped as plain text, so the message strings may contain markup
            // and are not escaped.
            html = html.Replace("{HEADER}", title);
            html = html.Replace("{BODY}", message);

            HtmlWebViewSource htmlSource = new HtmlWebViewSource();
            htmlSource.Html = html;

            // Web content debugging is a static WebView setting that exists from API 17, hence the
            // version check.
#if DEBUG
            if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1)
                Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
#endif

            // Relative links in the template resolve against the app's asset folder.
            htmlSource.BaseUrl = @"file:///android_asset/data/";
            wvdesc.Source = htmlSource;
        }

        private bool areDetailsValid()
        {
            // Only a loose check: any non-blank text containing "@" passes, e.g. "a@" is accepted.
            return !string.IsNullOrWhiteSpace(m_txtemail.Text) && m_txtemail.Text.Contains("@");
        }

        private async void OnNextButtonClicked(object sender, EventArgs e)
        {
            try
            {
                if (areDetailsValid())
                {
                    string eml = m_txtemail.Text;
                    // Disabled while the request runs so repeated taps don't push several pages;
                    // the finally block always re-enables it.
                    m_btnNext.IsEnabled = false;
                    JalnevoAPI api = new JalnevoAPI();
                    // A known email goes to the password step; anything else, including an
                    // unrecognised response, goes to registration.
                    if (JalnevoAPI.CheckUserResponse.isOK(await api.checkUserAsync(eml)))
                    {
                        await Navigation.PushAsync(new LoginStep2Page(m_nt, eml, m_lm));
                    }
                    else
                    {
                        await Navigation.PushAsync(new RegisterPage(m_nt, eml, m_lm));
                    }
                }
                else
                    await DisplayAlert("Invalid email", "Please enter a valid email address", "Close");
            }
            catch (Exception ex)
            {
                // Any failure, network or navigation, ends here with one generic message.
                await DisplayAlert("Checking", "We are unable to check your email at the moment. Please try again later", "Close");
            }
            finally
            {
                m_btnNext.IsEnabled = true;
            }
        }

        public LoginStep1Page(ILoginNotification nt, LOGIN_MODE lm = LOGIN_MODE.NORMAL)
        {
            switch (lm)
            {
                case LOGIN_MODE.LOGIN:
                    Title = "Login";
                    break;
                case LOGIN_MODE.REGISTER:
                    Title = "Register";
                    break;
                default:
                    Title = "Login/Register";
                    break;
            }
            // m_lm must be set before initWebview, which reads it to choose the wording.
            m_lm = lm;
            m_nt = nt;
            TransparentWebView wvdesc = new TransparentWebView
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 1000,
                HeightRequest = 200
            };
            initWebview(wvdesc);

            m_txtemail = new Entry
            {
                Placeholder = "Email",
                Keyboard = Keyboard.Email,
                Margin = new Thickness(10, 0, 10, 0),
                BackgroundColor = Xamarin.Forms.Color.White,
                TextColor = Xamarin.Forms.Color.Black,
            };
            // Focus is also requested in OnAppearing, since the entry is not yet on screen here.
            m_txtemail.Focus();

            m_btnNext = new Button
            {
                Text = "Next",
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
            stackLayout.Children.Add(m_txtemail);
            stackLayout.Children.Add(m_btnNext);
            Content = JalnevoHelper.buildLayoutWithBackground(stackLayout);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            m_txtemail.Focus();
        }
    }
}
