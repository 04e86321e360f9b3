using Xamarin.Forms;

namespace Jalnevo
{
    /// <summary>
    /// A web view that grows to the height of its page (see FullHeightWebViewRenderer).
    /// </summary>
    public class FullHeightWebView : WebView
    {
        /// <summary>
        /// The renderer's own web client bypasses the default one, so it calls this to raise
        /// Navigating. Returns true when the navigation may go ahead.
        /// </summary>
        public bool handleNavigating(string url)
        {
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            ((IWebViewController)this).SendNavigating(args);
            return !args.Cancel;
        }
    }
}
