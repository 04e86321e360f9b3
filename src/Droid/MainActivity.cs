using Android.OS;
using Xamarin.Forms;

namespace Jalnevo.Droid
{
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// The running activity; the settings wrappers read their preferences through it.
        /// </summary>
        public static MainActivity thisMainActivity;

        /// <summary>
        /// Replaces the app's root page with the main page, on the main thread.
        /// </summary>
        public void setRootMainPage()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Xamarin.Forms.Application.Current.MainPage = JalnevoHelper.GetMainPage();
            });
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            thisMainActivity = this;

            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            global::Xamarin.FormsMaps.Init(this, savedInstanceState);
            LoadApplication(new App());
        }
    }
}
