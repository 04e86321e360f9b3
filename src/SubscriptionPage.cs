using System;
using Xamarin.Forms;

namespace Jalnevo
{
  /// <summary>
  /// Offer screen showing HTML sales copy in a web view, with subscribe and close buttons.
  /// </summary>
  public class SubscriptionPage : ContentPage
  {
    /// <summary>
    /// Returns an HTML fragment that replaces {BODY} in the template. It must stay valid inline
    /// HTML because it is inserted without escaping.
    /// </summary>
    string buildHTMLCopy()
    {
      return "" +
      "Unlock trusted reviews of the UK's best restaurants" +
      "<ul>" +
      "<li>Carefully curated reviews & ratings</li>" +
      "<li>Powerful search</li>" +
      "<li>Over 3,000 entries</li>" +
      "<li>Updated in real time</li>" +
      "<li>Works offline</li>" +
      "<li>Online booking</li>" +
      "</ul>" +
      "All for under £0.60 / month." +
      "";
    }

    void initWebview(WebView wvdesc)
    {
      // Makes sure the template exists in the download folder before it is read. ReadAllText
      // throws if the file is missing.
      DownloadHelper.initHTMLAssets();
      string sHtml = System.IO.File.ReadAllText(DownloadHelper.getDownloadPath() + "/subscription_template.html");
      sHtml = sHtml.Replace("{HEADER}", "Subscription Information");
      sHtml = sHtml.Replace("{BODY}", buildHTMLCopy());

      // SetWebContentsDebuggingEnabled exists only from API level 17. Calling it earlier would
      // fail.
#if DEBUG
      if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.JellyBeanMr1)
      {
        Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
      }
#endif

      var source = new HtmlWebViewSource();
      source.Html = sHtml;
      // Relative links in the template resolve against the bundled asset folder, not the download
      // folder the template was read from.
      source.BaseUrl = "file:///android_asset/data/";

      wvdesc.Source = source;
      
      wvdesc.HorizontalOptions = LayoutOptions.FillAndExpand;
      wvdesc.VerticalOptions = LayoutOptions.FillAndExpand;
    }

    /// <summary>
    /// Leaves the screen by replacing the app's root page, not by popping navigation.
    /// </summary>
    void Close()
    {
      Droid.MainActivity.thisMainActivity.setRootMainPage();
    }

    void OnCloseButtonClick(object sender, System.EventArgs args)
    {
      Close();
    }

    void OnPurchaseButtonClick(object sender, System.EventArgs args)
    {
      Navigation.PushModalAsync(new SubscriptionPurchasePage(false));
    }

    public SubscriptionPage()
    { 
      Title = "Subscription";

      TransparentWebView wvdesc = new TransparentWebView
      {
        VerticalOptions = LayoutOptions.CenterAndExpand,
        HorizontalOptions = LayoutOptions.CenterAndExpand,
        WidthRequest = 1000,
        HeightRequest = 400
      };

      initWebview(wvdesc);

      Button btnpurchase = new Button
      {
        Text = "Subscribe Now", 
        BorderWidth = 1, 
        BackgroundColor = Color.White,
        BorderColor = JalnevoHelper.Grey,
        Margin = new Thickness(10,0,10,0),
      };

      btnpurchase.Clicked += OnPurchaseButtonClick;

      Button btnclose = new Button
      {
        Text = "Close", 
        BorderWidth = 1, 
        BackgroundColor = Color.White,
        BorderColor = JalnevoHelper.Grey,
        Margin = new Thickness(10,0,10,0),
      };

      btnclose.Clicked += OnCloseButtonClick;


      StackLayout stContent = new StackLayout { Padding = 10, VerticalOptions = LayoutOptions.FillAndExpand };
      stContent.Children.Add(wvdesc);
      stContent.Children.Add(btnpurchase);
      stContent.Children.Add(btnclose);

      Content = JalnevoHelper.buildLayoutWithBackground(stContent);
    }
  }
}
