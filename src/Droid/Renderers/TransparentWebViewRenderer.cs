using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Xamarin.Forms.Platform.Android;
using Android.Webkit;
using Xamarin.Forms;
using Jalnevo.Droid.Renderers;
using Xamarin.Forms.Internals;

[assembly: ExportRenderer(typeof(Jalnevo.Droid.Renderers.TransparentWebViewRenderer), typeof(WebViewRenderer))]
namespace Jalnevo.Droid.Renderers
{
    public class TransparentWebViewRenderer : WebViewRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            // Runs after base setup because Control is created there; a transparent background
            // lets the page behind show through.
            Control.SetBackgroundColor(Android.Graphics.Color.Transparent);

        }
    }
}
