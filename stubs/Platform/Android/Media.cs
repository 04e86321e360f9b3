// Stand-in for Android's Android.Media and Android.Net (the Android host is not available here).
namespace Android.Media
{
    public enum RingtoneType
    {
        Notification = 2,
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type)
        {
            return Android.Net.Uri.Parse("content://settings/system/notification_sound");
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string m_text;

        Uri(string text) { m_text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => m_text;
    }
}
