// Stand-in for AndroidX.Core.App (AndroidX is not available here): NotificationCompat.Builder builds
// the stand-in Android.App.Notification.
using Android.App;
using Android.Content;

namespace AndroidX.Core.App
{
    /// <summary>
    /// Build returns the same Notification every call, so later setters change it; AndroidX builds
    /// a new one each time.
    /// </summary>
    public static class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            readonly Notification m_n = new Notification();

            public Builder(Context context, string channelId) { m_n.ChannelId = channelId; }

            public Builder SetSmallIcon(int icon) { m_n.SmallIcon = icon; return this; }
            public Builder SetContentTitle(string title) { m_n.Title = title; return this; }
            public Builder SetContentText(string text) { m_n.Text = text; return this; }
            public Builder SetAutoCancel(bool autoCancel) { m_n.AutoCancel = autoCancel; return this; }
            public Builder SetSound(Android.Net.Uri sound) { m_n.Sound = sound; return this; }
            public Builder SetContentIntent(PendingIntent intent) { m_n.ContentIntent = intent; return this; }
            public Builder SetColor(int argb) { m_n.Color = argb; return this; }
            public Notification Build() => m_n;
        }
    }
}
