// Stand-in for Android's Android.Widget (the Android host is not available here): the text, edit
// and radio widgets the renderers use. RadioButton.Tap is the host's touch on a segment.
using System;
using Android.Content;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        public TextView(Context context) : base(context) { }

        public string Text { get; set; }
        public Android.Graphics.Color TextColor { get; private set; }
        public string Hint { get; set; }
        public Android.Graphics.Color HintTextColor { get; private set; }

        public void SetTextColor(Android.Graphics.Color color) => TextColor = color;
        public void SetHintTextColor(Android.Graphics.Color color) => HintTextColor = color;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class RadioButton : TextView
    {
        bool m_checked;

        public RadioButton(Context context) : base(context) { }

        /// <summary>Checking a button unchecks the others in its group and raises the group's CheckedChange.</summary>
        public bool Checked
        {
            get => m_checked;
            // Unlike Android, where RadioButton is a CompoundButton and every change of Checked
            // also raises the button's own CheckedChange event, this setter raises no event on the
            // button itself.
            set
            {
                if (m_checked == value)
                    return;
                m_checked = value;
                if (value && Parent is RadioGroup group)
                    group.OnChildChecked(this);
            }
        }

        /// <summary>Host entry: the user taps this button.</summary>
        public void Tap() => Checked = true;
    }

    public class RadioGroup : ViewGroup
    {
        public RadioGroup(Context context) : base(context) { }

        public int CheckedRadioButtonId { get; private set; } = -1;

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public override void AddView(View child)
        {
            base.AddView(child);
            if (child is RadioButton rb && rb.Checked)
                OnChildChecked(rb);
        }

        internal void OnChildChecked(RadioButton button)
        {
            for (int i = 0; i < ChildCount; i++)
                if (GetChildAt(i) is RadioButton other && other != button)
                    other.Checked = false;
            CheckedRadioButtonId = button.Id;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(button.Id));
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(int checkedId) { CheckedId = checkedId; }

            public int CheckedId { get; }
        }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height, float initWeight) : base(width, height)
            {
                Weight = initWeight;
            }

            public float Weight { get; set; }
        }
    }
}
