/*
 * Renders TransparentWebView with a transparent native background, so whatever lies behind the
 * view shows through wherever the page draws nothing.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Xamarin.Forms.Platform.Android;
using Android.Webkit;
using WebView = Xamarin.Forms.WebView;
using Xamarin.Forms;
using Jalnevo;
using Jalnevo.Droid.Renderers;
using Xamarin.Forms.Internals;

[assembly: ExportRenderer(typeof(TransparentWebView), typeof(TransparentWebViewRenderer))]
namespace Jalnevo.Droid.Renderers
{
    public class TransparentWebViewRenderer : WebViewRenderer
    {
        public TransparentWebViewRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            // Applied on each element change; otherwise the native WebView paints its own opaque
            // background.
            Control.SetBackgroundColor(Android.Graphics.Color.Transparent);

        }
    }
}
