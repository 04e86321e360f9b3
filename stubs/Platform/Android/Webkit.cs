// Stand-in for Android's Android.Webkit (the Android host is not available here). It holds what is
// loaded (an address, or HTML with its base address) and asks its client about link taps as Android's
// WebView does; it runs no script, and a page finishes loading later on the main looper. TapLink is
// the host's touch on a link.
using Android.Content;

namespace Android.Webkit
{
    public class WebView : Android.Views.View
    {
        WebViewClient m_client = new WebViewClient();

        // as on Android, a web view paints its page on white until given another background
        public WebView(Context context) : base(context) => SetBackgroundColor(new Android.Graphics.Color(255, 255, 255, 255));

        public static bool WebContentsDebuggingEnabled { get; private set; }

        public static void SetWebContentsDebuggingEnabled(bool enabled) => WebContentsDebuggingEnabled = enabled;

        public WebSettings Settings { get; } = new WebSettings();

        /// <summary>The address loaded, or the base address of loaded HTML.</summary>
        public string Url { get; private set; }

        /// <summary>The HTML loaded with LoadDataWithBaseURL, or null when an address was loaded.</summary>
        public string Data { get; private set; }

        public WebViewClient WebViewClient => m_client;

        public void SetWebViewClient(WebViewClient client) => m_client = client;

        public void LoadUrl(string url)
        {
            Url = url;
            Data = null;
            PageFinished(url);
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            Url = baseUrl;
            Data = data;
            PageFinished(baseUrl);
        }

        // The page finishes loading later, on the main thread, as on Android.
        void PageFinished(string url)
        {
            var client = m_client;
            StandIns.MainLooper.Post(() => client.OnPageFinished(this, url));
        }

        /// <summary>Host entry: the user taps a link to url. The client may take it over; otherwise
        /// the view loads it.</summary>
        public void TapLink(string url)
        {
            if (!m_client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url)))
                LoadUrl(url);
        }

        class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
        {
            public WebResourceRequest(string url) { Url = Android.Net.Uri.Parse(url); }

            public Android.Net.Uri Url { get; }
        }
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;

        public virtual void OnPageFinished(WebView view, string url)
        {
        }
    }
}
