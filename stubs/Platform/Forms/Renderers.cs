// Stand-in for Xamarin.Forms.Platform.Android's renderers (the Android platform of Xamarin.Forms is
// not available here): a renderer pairs a Forms view with a stand-in native view, follows the view's
// property changes, and carries native events (link taps, text) to the Forms view.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Android.Content;
using Xamarin.Forms.Internals;
using AView = Android.Views.View;
using AWebView = Android.Webkit.WebView;

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// <summary>What the host reaches a renderer by.</summary>
    public interface IVisualElementRenderer : IRegisterable, IDisposable
    {
        VisualElement Element { get; }

        /// <summary>The native control.</summary>
        AView View { get; }

        void SetElement(VisualElement element);
    }

    public abstract class ViewRenderer<TView, TNativeView> : global::Android.Views.ViewGroup, IVisualElementRenderer
        where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TView Element { get; private set; }

        public TNativeView Control { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        AView IVisualElementRenderer.View => Control;

        void IVisualElementRenderer.SetElement(VisualElement element) => SetElement((TView)element);

        /// <summary>Host entry: pairs the renderer with its Forms view.</summary>
        public void SetElement(TView element)
        {
            var old = Element;
            Element = element;
            if (old != null)
                old.PropertyChanged -= OnElementPropertyChanged;
            if (element != null)
                element.PropertyChanged += OnElementPropertyChanged;
            // Xamarin.Forms' renderer also raises an ElementChanged event and sets up tracking and
            // child renderers here; this one only moves the PropertyChanged handler and calls
            // OnElementChanged.
            OnElementChanged(new ElementChangedEventArgs<TView>(old, element));
        }

        /// <summary>
        /// Only stores the control, where Xamarin.Forms also adds it to the renderer as a child
        /// view.
        /// </summary>
        protected void SetNativeControl(TNativeView control) => Control = control;

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
                Element.PropertyChanged -= OnElementPropertyChanged;
            base.Dispose(disposing);
        }
    }

    public class WebViewRenderer : ViewRenderer<WebView, AWebView>, IWebViewDelegate
    {
        public const string AssetBaseUrl = "file:///android_asset/";

        public WebViewRenderer(Context context) : base(context)
        {
        }

        IWebViewController ElementController => Element;

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
            {
                var webView = new AWebView(Context);
                webView.SetWebViewClient(new FormsWebViewClient(this));
                SetNativeControl(webView);
            }
            if (e.OldElement != null)
                ((IWebViewController)e.OldElement).EvaluateJavaScriptRequested -= OnEvaluateJavaScriptRequested;
            if (e.NewElement != null)
            {
                // Only script requests are followed; Xamarin.Forms' renderer also answers the
                // view's GoBackRequested, GoForwardRequested and ReloadRequested, which have no
                // effect here.
                ElementController.EvaluateJavaScriptRequested += OnEvaluateJavaScriptRequested;
                Element.Source?.Load(this);
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName)
                Element.Source?.Load(this);
        }

        // The stand-in web view runs no script, so a script gives no result.
        Task<string> OnEvaluateJavaScriptRequested(string script) => Task.FromResult<string>(null);

        public void LoadHtml(string html, string baseUrl)
        {
            Control.LoadDataWithBaseURL(baseUrl ?? AssetBaseUrl, html, "text/html", "UTF-8", null);
        }

        public void LoadUrl(string url)
        {
            if (!SendNavigatingCanceled(url))
                Control.LoadUrl(url);
        }

        /// <summary>Tells the Forms view a page is about to load; true when it cancels.</summary>
        protected internal bool SendNavigatingCanceled(string url)
        {
            if (Element == null || string.IsNullOrWhiteSpace(url))
                return true;
            if (url == AssetBaseUrl)
                return false;
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            ElementController.SendNavigating(args);
            return args.Cancel;
        }

        class FormsWebViewClient : global::Android.Webkit.WebViewClient
        {
            readonly WebViewRenderer m_renderer;

            public FormsWebViewClient(WebViewRenderer renderer) { m_renderer = renderer; }

            public override bool ShouldOverrideUrlLoading(AWebView view, global::Android.Webkit.IWebResourceRequest request)
                => m_renderer.SendNavigatingCanceled(request?.Url?.ToString());

            public override void OnPageFinished(AWebView view, string url)
            {
                if (m_renderer.Element == null || url == AssetBaseUrl)
                    return;
                // Always reports Success and leaves CanGoBack and CanGoForward alone, where
                // Xamarin.Forms reports Failure after a load error and updates both.
                var args = new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, WebNavigationResult.Success);
                m_renderer.ElementController.SendNavigated(args);
            }
        }
    }

    public class EditorRenderer : ViewRenderer<Editor, global::Android.Widget.EditText>
    {
        public EditorRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
                SetNativeControl(new global::Android.Widget.EditText(Context));
            if (e.NewElement != null)
                Control.Text = e.NewElement.Text;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Editor.TextProperty.PropertyName)
                Control.Text = Element.Text;
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            return new global::Android.Graphics.Color((byte)(byte.MaxValue * self.R), (byte)(byte.MaxValue * self.G), (byte)(byte.MaxValue * self.B), (byte)(byte.MaxValue * self.A));
        }
    }
}
