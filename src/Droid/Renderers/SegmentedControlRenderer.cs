/*
 * Renders SegmentedControl as an Android RadioGroup inflated from a layout, with one equally
 * weighted RadioButton per child. Selection flows both ways: a native CheckedChange writes the
 * button's index into Element.SelectedSegment, and a SelectedSegment change checks the matching
 * button. A negative SelectedSegment rebuilds the group, so the new one has nothing checked. _rb
 * remembers the last checked button so its text color can be reset when another segment is chosen.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using RadioButton = Android.Widget.RadioButton;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ColorExtensions = Xamarin.Forms.Platform.Android.ColorExtensions;
using Color = Android.Graphics.Color;
using System.ComponentModel;
using System;
using Jalnevo;
using Jalnevo.Droid.Renderers;

[assembly: ExportRenderer(typeof(SegmentedControl), typeof(SegmentedControlRenderer))]
namespace Jalnevo.Droid.Renderers
{
    public partial class SegmentedControlRenderer : ViewRenderer<SegmentedControl, RadioGroup>
    {
        /// <summary>
        /// The group currently set as Control; it is replaced when the selection is cleared.
        /// </summary>
        RadioGroup nativeControl;
        /// <summary>
        /// The previously checked button, whose text returns to the tint or disabled color on the
        /// next selection.
        /// </summary>
        RadioButton _rb;
        /// <summary>
        /// Kept for inflating layouts again when the selection is cleared.
        /// </summary>
        Android.Content.Context context;
        public SegmentedControlRenderer(Context context) : base(context)
        {
            this.context = context;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<SegmentedControl> e)
        {
            base.OnElementChanged(e);
            // Control is null only for the first element; a later element reuses the existing
            // group and its buttons.
            if (Control == null)
            {
                var inflater = LayoutInflater.From(this.context);
                inflater.Inflate(Resource.Layout.SegmentedControl, null);

                nativeControl = (RadioGroup)inflater.Inflate(Resource.Layout.SegmentedControl, null);

                for (var i = 0; i < Element.Children.Count; i++)
                {
                    var element = Element.Children[i];
                    var view = (RadioButton)inflater.Inflate(Resource.Layout.Segment, null);
                    // Width 0 with weight 1 gives each segment an equal share, for example a third
                    // each when there are three.
                    view.LayoutParameters = new RadioGroup.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1);                    

                    view.Text = element.Text;                    

                    // The first and last buttons get the left and right end backgrounds, and the
                    // middle ones keep the layout's default. With a single segment, i == 0 wins,
                    // so it gets only the left background.
                    if (i == 0)
                        view.SetBackgroundResource(Resource.Drawable.segment_left_unselector);
                    else if (i == Element.Children.Count - 1)                        
                        view.SetBackgroundResource(Resource.Drawable.segment_right_unselector);
                    
                    ConfigureRadioButton(i, view);

                    nativeControl.AddView(view);
                }

                // An out-of-range index such as -1 makes GetChildAt return null, so nothing is
                // checked. The handler isn't attached yet, so this initial check doesn't run
                // NativeControl_ValueChanged.
                var tempSelectedButton = (RadioButton)nativeControl.GetChildAt(Element.SelectedSegment);
                if (tempSelectedButton != null)
                    tempSelectedButton.Checked = true;

                SetNativeControl(nativeControl);
            }

            // The handler moves with the element so that only the current element receives
            // selection changes.
            if ((e.OldElement != null) && (nativeControl != null))
            {
                nativeControl.CheckedChange -= NativeControl_ValueChanged;
            }
            if (e.NewElement != null)
            {
                nativeControl.CheckedChange += NativeControl_ValueChanged;
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (nativeControl == null || Element == null)
                return;

            switch (e.PropertyName)
            {
                // Raises a value change once the renderer is attached, so listeners hear the
                // starting selection.
                case "Renderer":
                    Element.SendValueChanged();
                    break;
                case (nameof(Element.SelectedSegment)):

                    // Checking a button raises CheckedChange, which updates text colors through
                    // NativeControl_ValueChanged.
                    var tempSelectedButton = (RadioButton)nativeControl.GetChildAt(Element.SelectedSegment);
                    if (tempSelectedButton != null)
                        tempSelectedButton.Checked = true;

                    // GetChildAt(-1) gives null, so nothing above unchecked the old button; a
                    // freshly inflated group starts with no button checked.
                    if (Element.SelectedSegment < 0)
                    {
                        var inflater = LayoutInflater.From(this.context);

                        nativeControl.CheckedChange -= NativeControl_ValueChanged;
                        nativeControl = (RadioGroup)inflater.Inflate(Resource.Layout.SegmentedControl, null);
                        for (var i = 0; i < Element.Children.Count; i++)
                        {
                            var element = Element.Children[i];
                            var view = (RadioButton)inflater.Inflate(Resource.Layout.Segment, null);
                            view.LayoutParameters = new RadioGroup.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1);                            
                            view.Text = element.Text;                            

                            if (i == 0)
                                view.SetBackgroundResource(Resource.Drawable.segment_left_unselector);
                            else if (i == Element.Children.Count - 1)
                                view.SetBackgroundResource(Resource.Drawable.segment_right_unselector);
                            
                            ConfigureRadioButton(i, view);

                            nativeControl.AddView(view);
                        }
                                          

                        // The fresh group needs its own handler; the old group was unsubscribed
                        // above, so it no longer holds this renderer.
                        nativeControl.CheckedChange += NativeControl_ValueChanged;
                        SetNativeControl(nativeControl);
                    }
                    // Raised for every SelectedSegment change, including clearing it.
                    Element.SendValueChanged();
                    break;
                case nameof(Element.TintColor):
                    // Reapplies ConfigureRadioButton to every segment so that the new tint or
                    // enabled state is shown.
                    OnPropertyChanged();
                    break;
                case nameof(Element.IsEnabled):
                    OnPropertyChanged();
                    break;
                case nameof(Element.SelectedTextColor):
                    // Only the selected button's text changes; with no selection, GetChildAt
                    // returns null and ?. skips the call.
                    var oldRb = (RadioButton)nativeControl.GetChildAt(Element.SelectedSegment);
                    oldRb?.SetTextColor(Element.SelectedTextColor.ToAndroid());
                    break;
            }
        }

        void OnPropertyChanged()
        {
            if (nativeControl != null && Element != null)
            {
                for (var i = 0; i < Element.Children.Count; i++)
                {
                    var view = (RadioButton)nativeControl.GetChildAt(i);
                    ConfigureRadioButton(i, view);
                }
            }
        }

        void NativeControl_ValueChanged(object sender, RadioGroup.CheckedChangeEventArgs e)
        {
            var rg = (RadioGroup)sender;

            // -1 means the check was cleared, so the colors and SelectedSegment are left as they
            // are.
            if (rg.CheckedRadioButtonId != -1)
            {
                int id = rg.CheckedRadioButtonId;
                var radioButton = rg.FindViewById(id);
                // Android assigns the view ids, so the child index, not the id, is the segment
                // number written to SelectedSegment.
                var radioId = rg.IndexOfChild(radioButton);
                var rb = (RadioButton)rg.GetChildAt(radioId);
                // The previously checked button goes back to the tint color, or to the disabled
                // color when the control is disabled.
                var _selectedEnableTintColor = Element.IsEnabled ? Element.TintColor.ToAndroid() : Element.DisabledColor.ToAndroid();
                _rb?.SetTextColor(_selectedEnableTintColor);                
                rb.SetTextColor(Element.SelectedTextColor.ToAndroid());
                _rb = rb;
                // Writing SelectedSegment runs OnElementPropertyChanged, which checks the same
                // button and raises SendValueChanged.
                Element.SelectedSegment = radioId;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribes before disposing so that the native group can no longer call back into
            // this renderer.
            if ((nativeControl != null))
            {
                nativeControl.CheckedChange -= NativeControl_ValueChanged;
                nativeControl.Dispose();
                nativeControl = null;
                _rb = null;
            }


            try
            {
                // Any exception from the base dispose is caught and discarded.
                base.Dispose(disposing);
            }
            catch (Exception err)
            {

            }

        }

        public static void Init() { 
            var now = DateTime.Now;
        }
    }
}
