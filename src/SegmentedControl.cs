/*
 * Defines a Forms view that holds a list of text options, one of them selected by index, with
 * bindable colours for the tint, the selected text and the disabled state for a platform renderer
 * to read. Setting SelectedSegment raises no event of its own. Listeners hear of a change only
 * when SendValueChanged is called, which reports whatever index is current at that moment.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Jalnevo
{
    /// <summary>
    /// A row of options of which one is selected; drawn natively by SegmentedControlRenderer.
    /// </summary>
    public class SegmentedControl : View
    {
        /// <summary>
        /// A plain list rather than a bindable property, so adding options after the control is
        /// shown raises no property change.
        /// </summary>
        public IList<SegmentedControlOption> Children { get; } = new List<SegmentedControlOption>();

        public static readonly BindableProperty SelectedSegmentProperty =
            BindableProperty.Create(nameof(SelectedSegment), typeof(int), typeof(SegmentedControl), 0);

        /// <summary>
        /// An index into Children, 0 by default. Nothing here checks it against Children.Count.
        /// </summary>
        public int SelectedSegment
        {
            get { return (int)GetValue(SelectedSegmentProperty); }
            set { SetValue(SelectedSegmentProperty, value); }
        }

        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(SegmentedControl), Color.Blue);

        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set { SetValue(TintColorProperty, value); }
        }

        public static readonly BindableProperty SelectedTextColorProperty =
            BindableProperty.Create(nameof(SelectedTextColor), typeof(Color), typeof(SegmentedControl), Color.White);

        public Color SelectedTextColor
        {
            get { return (Color)GetValue(SelectedTextColorProperty); }
            set { SetValue(SelectedTextColorProperty, value); }
        }

        public static readonly BindableProperty DisabledColorProperty =
            BindableProperty.Create(nameof(DisabledColor), typeof(Color), typeof(SegmentedControl), Color.Gray);

        public Color DisabledColor
        {
            get { return (Color)GetValue(DisabledColorProperty); }
            set { SetValue(DisabledColorProperty, value); }
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// Called by the renderer once the selection is shown.
        /// </summary>
        public void SendValueChanged()
        {
            ValueChanged?.Invoke(this, new ValueChangedEventArgs { NewValue = SelectedSegment });
        }
    }

    public class SegmentedControlOption : View
    {
        /// <summary>
        /// Each option's only value is this text, which its segment shows; it is null by default.
        /// </summary>
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(SegmentedControlOption), null);

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
    }

    /// <summary>
    /// The segment selected when the control's ValueChanged is raised.
    /// </summary>
    public class ValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Within the Jalnevo namespace this type hides Xamarin.Forms.ValueChangedEventArgs. The
        /// control's event therefore carries this integer index rather than that class's double
        /// values.
        /// </summary>
        public int NewValue { get; set; }
    }
}
