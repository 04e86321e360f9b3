/*
 * Renders FullHeightWebView so that the view grows to the full height of its loaded page. After
 * each page load, the custom client runs script to read document.body.scrollHeight and writes the
 * result into the element's HeightRequest. The client also sends every link navigation through the
 * element's handleNavigating to decide whether it loads. The client reaches the element through
 * the renderer's field, so it always acts on the current element.
 */
using Android.Content;
using Android.Webkit;
using WebView = Xamarin.Forms.WebView;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Jalnevo;
using Jalnevo.Droid.Renderers;


[assembly: ExportRenderer(typeof(FullHeightWebView), typeof(FullHeightWebViewRenderer))]
namespace Jalnevo.Droid.Renderers
{
    public class FullHeightWebViewRenderer : WebViewRenderer
    {
        /// <summary>
        /// The web view this renderer shows; its own client reports to it.
        /// </summary>
        FullHeightWebView m_xwebView;
        public FullHeightWebViewRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            // Refreshed on every element change, because the client looks the element up here
            // instead of keeping its own copy.
            m_xwebView = (FullHeightWebView)e.NewElement;

            // The client is attached only once, for the first element, and later element swaps
            // reuse it.
            if (e.OldElement == null)
            {
                Control.SetWebViewClient(new DynamicSizeWebViewClient(this));
            }
        }

        private class DynamicSizeWebViewClient : WebViewClient
        {
            readonly FullHeightWebViewRenderer m_renderer;
            FullHeightWebView m_xwebView => m_renderer.m_xwebView;

            public DynamicSizeWebViewClient(FullHeightWebViewRenderer renderer) { m_renderer = renderer; }

            public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, IWebResourceRequest request)
            {
              
                // Returning true from ShouldOverrideUrlLoading cancels the load, so a true result
                // from handleNavigating lets the WebView load the URL and a false one blocks it.
                return !m_xwebView.handleNavigating(request.Url.ToString());

              
            }
            /// <summary>
            /// This is async void, so exceptions can't reach the caller and are caught inside the
            /// method.
            /// </summary>
            public override async void OnPageFinished(Android.Webkit.WebView view, string url)
            {
                try
                {
                    if (m_xwebView != null)
                    {
                        view.Settings.JavaScriptEnabled = true;
                        view.Settings.DomStorageEnabled = true;
                        // The height is dropped first so that scrollHeight is measured without the
                        // previous height holding the body open.
                        m_xwebView.HeightRequest = 0;
                        await Task.Delay(100);
                        string strheight = await m_xwebView.EvaluateJavaScriptAsync("(function(){return document.body.scrollHeight;})()");
                        // For example, "1240" becomes 1240.0. If conversion throws, the catch
                        // leaves HeightRequest at 0 and base.OnPageFinished is skipped.
                        m_xwebView.HeightRequest = System.Convert.ToDouble (strheight);
                    }
                    base.OnPageFinished(view, url);
                }
                catch (System.Exception err)
                {
                    System.Console.WriteLine(err.Message??"");
                }
            }
        }
    }
}
