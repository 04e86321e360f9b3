using Xamarin.Forms;

namespace Jalnevo
{
    public class App : Application
    {
        public App()
        {
            MainPage = JalnevoHelper.GetMainPage();
        }

        protected override void OnStart()
        {
            // bring the restaurants up to date and register this device for push messages
            DataHelper.resyncRestaurantData();
            JalnevoHelper.registerPushToken();
        }
    }
}
