using System;

using Xamarin.Forms;
using static Xamarin.Forms.TabbedPage;

namespace Jalnevo
{
	public class RegisterPage : ContentPage
	{
        ILoginNotification m_nt;
        string m_eml;
        LoginStep1Page.LOGIN_MODE m_lm = LoginStep1Page.LOGIN_MODE.NORMAL;
        Entry m_txtforename;
        Entry m_txtsurname;
		Entry m_txtpwd;
		Switch m_swconsent;
        Label m_lbconsent;
		Button m_btnsignup;

        private void initWebview(WebView wvdesc)
        {
            DownloadHelper.initHTMLAssets();

            string template = System.IO.File.ReadAllText(DownloadHelper.getDownloadPath() + "/simple_template.html");

            string desc;
			if (this.m_lm == LoginStep1Page.LOGIN_MODE.LOGIN)
			{
                desc = "No account found, but don't worry we'll make one for you! Please enter your name and password";
			}
			else
			{
				desc = "Enter your details below to sign up for your Harden's account.";
			}

			template = template.Replace("{HEADER}", "Signup");
            template = template.Replace("{BODY}", desc);

            var htmlSource = new HtmlWebViewSource();
            htmlSource.Html = template;

#if DEBUG
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.JellyBeanMr1)
            {
                Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
            }
#endif

            htmlSource.BaseUrl = "file:///android_asset/data/";

            wvdesc.Source = htmlSource;
        }

        private bool areDetailsValid()
        {
            return !string.IsNullOrWhiteSpace(m_txtforename.Text) &&
            !string.IsNullOrWhiteSpace(m_txtsurname.Text) &&
            !string.IsNullOrWhiteSpace(m_txtpwd.Text);
        }

		private async void OnSignUpButtonClicked(object sender, EventArgs e)
		{
            if (areDetailsValid())
            {
                try
                {
                    JalnevoAPI api = new JalnevoAPI();

                    JalnevoAPI.RegisteredUserResponse.RootObject rsp = await api.registerUserAsync(this.m_txtforename.Text,
                                                                                                    this.m_txtsurname.Text,
                                                                                                    this.m_eml,
                                                                                                    this.m_txtpwd.Text,
                                                                                                    this.m_swconsent.IsToggled,
                                                                                                    "DROID_180702");

                    if (JalnevoAPI.RegisteredUserResponse.isOK(rsp))
                    {
                        JalnevoHelper.userSettings(rsp, this.m_eml, this.m_txtpwd.Text);

                        await JalnevoHelper.registerPushToken(true);

                        if (this.m_nt != null)
                            //if we've come from register tab we'll pop to root
                            this.m_nt.Success();


						await Navigation.PopToRootAsync();

						await DisplayAlert("Verify your account", "Nearly there! Check your email (including Spam) and click on the verification link. Then you're done.", "Close");
                    }
                    else
                    {
                        await DisplayAlert("Failed to register", "We we're unable to register your details (" + rsp.error + "). Please try again or visit www.jalnevo.com to register for an account.", "Close");
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("RegisteredUser() EXCEPTION=" + ex.Message);

                    await DisplayAlert("Registering", "We are unable to register your details at the moment. Please try again later or register via www.jalnevo.com", "Close");
                }
            }
            else
            {
                await DisplayAlert("Missing information", "Please enter your forename, surname, valid email and password", "Close");
            }
        }

		public RegisterPage(ILoginNotification nt, string eml, LoginStep1Page.LOGIN_MODE lm = LoginStep1Page.LOGIN_MODE.NORMAL)
		{
            this.m_lm = lm;

            this.m_nt = nt;

            this.m_eml = eml;

            TransparentWebView wvdesc = new TransparentWebView
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 1000,
                HeightRequest = 250
            };

            this.initWebview(wvdesc);

			m_txtforename = new Entry
            {
                Placeholder = "Forename",
                Keyboard = Keyboard.Text,
				Margin = new Thickness(10, 0, 10, 0),
				BackgroundColor = Color.White,
				TextColor = Color.Black
			};


			m_txtsurname = new Entry
			{
				Placeholder = "Surname",
				Keyboard = Keyboard.Text,
				Margin = new Thickness(10, 0, 10, 0),
				BackgroundColor = Color.White,
				TextColor = Color.Black
			};
			
			m_txtpwd = new Entry
			{
				Placeholder = "Password",
				Keyboard = Keyboard.Default,
				IsPassword = true,
				Margin = new Thickness(10, 0, 10, 0),
				BackgroundColor = Color.White,
				TextColor = Color.Black
			};

            m_lbconsent = new Label
            {
                Text = "I would also like Harden's to share my details with selected partners",
                TextColor = Color.White
            };

            m_swconsent = new Switch { };  

            m_txtforename.Focus();

			m_btnsignup = new Button
			{
				Text = "Sign Up",
				BackgroundColor = Color.White,
				BorderColor = JalnevoHelper.Grey,
				BorderWidth = 1,
				Margin = new Thickness(10, 0, 10, 0)
			};

			m_btnsignup.Clicked += OnSignUpButtonClicked;

            StackLayout secondrow = new StackLayout()
			{ 
				Orientation = StackOrientation.Horizontal,
				Padding = 2,
                Margin = new Thickness(10, 0, 10, 0),
				HorizontalOptions = LayoutOptions.StartAndExpand,
				Children =
				{
					m_lbconsent,
					m_swconsent
				} 
			};

			StackLayout mainstack = new StackLayout()
			{
				Padding = 2,
				VerticalOptions = LayoutOptions.Fill,
				Children =
				{
					wvdesc,
					m_txtforename,
					m_txtsurname,
					m_txtpwd,
                    secondrow,
					m_btnsignup
				}
			};

            this.Content = JalnevoHelper.buildLayoutWithBackground(mainstack);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

			m_txtforename.Focus();
        }
    }
}
