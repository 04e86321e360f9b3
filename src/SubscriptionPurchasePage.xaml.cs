using Xamarin.Forms;
using Plugin.InAppBilling;
using System;
using Android.OS;

namespace Jalnevo
{
    /// <summary>
    /// Offers the yearly subscription; may be shown modally or as the root page.
    /// </summary>
    public class SubscriptionPurchasePage : ContentPage, IChangedNotification
    {
        /// <summary>
        /// True when shown modally: Close then pops the modal instead of resetting the root page.
        /// </summary>
        bool m_pop;
        Button m_btnpurchase;

        /// <summary>
        /// The price here and on the button are literal text, not read from the store, so they must
        /// be changed together with the store product.
        /// </summary>
        string buildHTMLCopy()
        {
            return "Jalnevo subscription" +
                "<ul>" +
                "<li>We offer an annual subscription for £6.99 per year.</li>" +
                "<li>The subscription will keep restaurant details and reviews up to date and allow full map searching</li>" +
                "<li>Payment will be charged to Google Play Account at confirmation of purchase</li>" +
                "<li>Subscription automatically renews unless auto - renew is turned off at least 24 - hours before the end of the current period</li>" +
                "<li>Account will be charged for renewal within 24 - hours prior to the end of the current period, and identify the cost of the renewal</li>" +
                "<li>Subscriptions may be managed by you and auto-renewal may be turned off by going to your Account Settings after purchase</li>" +
                "<li>Any unused portion of a free trial period, if offered, will be forfeited when the user purchases a subscription to that publication, where applicable</li>" +
                "<li>Visit <a href='https://www.jalnevo.com/terms-and-conditions'>https://www.jalnevo.com/terms-and-conditions</a> for terms of use</li>" +
                "<li>Visit <a href='https://www.jalnevo.com/terms-and-conditions'>https://www.jalnevo.com/terms-and-conditions</a> for privacy policy information</li>" +
                "</ul>" +
                "All for under £0.42 / month.";
        }

        void initWebview(WebView wvdesc)
        {
            DownloadHelper.initHTMLAssets();
            string html = System.IO.File.ReadAllText(DownloadHelper.getDownloadPath() + "/simple_template.html");

            html = html.Replace("{HEADER}", "Upgrade now");
            html = html.Replace("{BODY}", buildHTMLCopy());

            HtmlWebViewSource htmlSource = new HtmlWebViewSource();
            htmlSource.Html = html;

#if DEBUG
            if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1)
                Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
#endif

            htmlSource.BaseUrl = @"file:///android_asset/data/";
            wvdesc.Source = htmlSource;
            wvdesc.HorizontalOptions = LayoutOptions.FillAndExpand;
            wvdesc.VerticalOptions = LayoutOptions.FillAndExpand;
        }

        private void Close()
        {
            // Replaces the root page, dropping this page and any stack below it.
            Jalnevo.Droid.MainActivity.thisMainActivity.setRootMainPage();
        }

        private async void OnPurchaseButtonClick (object sender, EventArgs args)
        {
            try
            {
                // Disabled while the store flow runs so only one purchase starts; finally
                // re-enables it.
                m_btnpurchase.IsEnabled = false;
                // A false result means the purchase did not complete, without an exception.
                if (await PurchaseHelper.MakePurchase())
                {
                    await DisplayAlert("Subscription", "Your Harden's subscription has successfully completed.", "Close");
                    Close();
                }
                else
                    await DisplayAlert("Subscription", "Your Harden's subscription failed to be completed.", "Close");
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                // A user cancel is silent; other store errors show the message and error code.
                if (purchaseEx.PurchaseError != PurchaseError.UserCancelled)
                    await DisplayAlert("Subscription", purchaseEx.Message + " error=" + purchaseEx.PurchaseError.ToString(), "Close");
            }
            finally
            {
                m_btnpurchase.IsEnabled = true;
            }
        }

        private void OnCloseButtonClick(object sender, EventArgs args)
        {
            // The returned task is not awaited.
            if (m_pop)
                Navigation.PopModalAsync();
            else
                Close();
        }

        /// <summary>
        /// The notification is accepted and ignored.
        /// </summary>
        void IChangedNotification.Changed(object obj)
        {
        }

        public SubscriptionPurchasePage(bool pop = false)
        {
            m_pop = pop;
            Title = "Subscription";
            TransparentWebView lbldesc = new TransparentWebView
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 1000,
                HeightRequest = 400,
            };
            initWebview(lbldesc);

            m_btnpurchase = new Button
            {
                Text = "Subscribe for £6.99 per year",
                BorderWidth = 1,
                BackgroundColor = Xamarin.Forms.Color.White,
                BorderColor = JalnevoHelper.Grey,
                Margin = new Thickness(10, 0, 10, 0)
            };
            m_btnpurchase.Clicked += OnPurchaseButtonClick;

            Button btnclose = new Button
            {
                Text = "Close",
                BorderWidth = 1,
                BackgroundColor = Xamarin.Forms.Color.White,
                BorderColor = JalnevoHelper.Grey,
                Margin = new Thickness(10, 0, 10, 0)
            };
            btnclose.Clicked += OnCloseButtonClick;

            var stackLayout = new StackLayout();
            stackLayout.Padding = new Thickness(10);
            stackLayout.VerticalOptions = LayoutOptions.FillAndExpand;
            stackLayout.Children.Add(lbldesc);
            stackLayout.Children.Add(m_btnpurchase);
            stackLayout.Children.Add(btnclose);
            Content = JalnevoHelper.buildLayoutWithBackground(stackLayout);
        }
    }
}
