/*
 * Copies a PlaceholderEditor's Placeholder text and PlaceholderColor onto the native EditText as
 * its hint and hint color. This happens in OnElementChanged, when an element is attached.
 */
using Android.Content;
using Android.Runtime;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ColorExtensions = Xamarin.Forms.Platform.Android.ColorExtensions;
using Jalnevo;
using Jalnevo.Droid.Renderers;

[assembly: ExportRenderer(typeof(PlaceholderEditor), typeof(PlaceholderEditorRenderer))]
namespace Jalnevo.Droid.Renderers
{
    public class PlaceholderEditorRenderer : EditorRenderer
    {
        public PlaceholderEditorRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);

            // Element is null when the renderer is being detached, and then there is nothing to
            // copy.
            if (Element == null)
                return;

            // The cast requires the element to be a PlaceholderEditor.
            var element = (PlaceholderEditor)Element;

            Control.Hint = element.Placeholder;

            Control.SetHintTextColor(element.PlaceholderColor.ToAndroid());
        }
    }
}
