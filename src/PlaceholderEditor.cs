using Xamarin.Forms;

namespace Jalnevo
{
    /// <summary>
    /// An editor whose Placeholder and PlaceholderColor (inherited from Forms' InputView) the
    /// PlaceholderEditorRenderer shows as the native hint.
    /// </summary>
    public class PlaceholderEditor : Editor
    {
    }
}
