using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Firebase.Messaging;
using System;

namespace Jalnevo.Droid
{
    /// <summary>
    /// Runs only for the Firebase messaging intent and is not exported, so other apps cannot start
    /// it directly.
    /// </summary>
    [Service(Exported = false), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        public override void OnNewToken(string p0)
        {
            base.OnNewToken(p0);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            RemoteMessage.Notification notification = message.GetNotification();
            if (notification != null)
                SendNotification(notification);
        }

        [Obsolete]
        void SendNotification(RemoteMessage.Notification nt)
        {
            var intent = new Intent(this, typeof(MainActivity));            
            intent.AddFlags(ActivityFlags.ClearTop);

            // Request code 0 with OneShot means the pending intent works once, and each new
            // notification reuses the same slot.
            var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.OneShot);

            var defaultSoundUri = global::Android.Media.RingtoneManager.GetDefaultUri(global::Android.Media.RingtoneType.Notification);
            var notificationBuilder = new AndroidX.Core.App.NotificationCompat.Builder(this)
                                          .SetSmallIcon(Resource.Drawable.notify_panel_notification_icon_bg)
                                          .SetContentTitle(nt.Title)
                                          .SetContentText(nt.Body)
                                          .SetAutoCancel(true)
                                          .SetSound(defaultSoundUri)
                                          .SetContentIntent(pendingIntent);

            // SetColor takes effect only on API 21 and above, so the accent colour is skipped on
            // older versions.
            if ((int)Build.VERSION.SdkInt >= 21)
            {               
                int notificationColor = 0x2c3e50;
                notificationBuilder.SetColor(notificationColor);
            }

            var notificationManager = global::Android.App.NotificationManager.FromContext(this);
            // Id 0 for every notification means each new message replaces the one before instead
            // of stacking.
            notificationManager.Notify(0, notificationBuilder.Build());
        }

    }
}
