using Android.Widget;
using Xamarin.Forms.Platform.Android;

namespace Jalnevo.Droid.Renderers
{
    public partial class SegmentedControlRenderer
    {
        /// <summary>
        /// The selected segment takes the selected text colour; the others the tint colour, or the
        /// disabled colour when the control is off.
        /// </summary>
        void ConfigureRadioButton(int i, RadioButton rb)
        {
            if (i == Element.SelectedSegment)
            {
                rb.SetTextColor(Element.SelectedTextColor.ToAndroid());
                // remembered so the next change resets its colour
                _rb = rb;
            }
            else
            {
                rb.SetTextColor(Element.IsEnabled ? Element.TintColor.ToAndroid() : Element.DisabledColor.ToAndroid());
            }
        }
    }
}
