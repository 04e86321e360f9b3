// Stand-in for Xamarin.Forms.Platform.Android's FormsAppCompatActivity (the Android platform of
// Xamarin.Forms is not available here): it holds the loaded Forms application and starts it when
// the host starts the activity (Activity.PerformStart). A new main page starts the platform over, as
// Android's does: the modal pages shown over the old one go.
using Android.OS;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application m_application;
        bool m_started;

        protected void LoadApplication(Application application)
        {
            m_application = application;
            Application.SetCurrentApplication(application);
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    DropModals(application);
            };
        }

        static async void DropModals(Application application)
        {
            var navigation = application.MainPage?.Navigation;
            while (navigation != null && navigation.ModalStack.Count > 0)
                await navigation.PopModalAsync(false);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (m_application != null && !m_started)
            {
                m_started = true;
                m_application.SendStart();
            }
        }
    }
}
