/*
 * Receives Firebase Cloud Messaging pushes and turns each one that carries a notification payload
 * into a local Android notification. Tapping that notification opens MainActivity.
 * SendNotification builds the notification on the CHANNEL_ID channel and creates that channel
 * first on API 26 and later. OnNewToken adds nothing beyond the base class.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Firebase.Messaging;
using System;

namespace Jalnevo.Droid
{
    /// <summary>
    /// Not exported, so other apps can't start the service; the intent filter is how Firebase
    /// delivers message events to it.
    /// </summary>
    [Service(Exported = false), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        // The builder and the created channel share this id; on API 26+ a mismatch would keep the
        // notification from showing.
        const string CHANNEL_ID = "jalnevo_notifications";

        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            // Data-only messages have no notification payload, so they post nothing.
            RemoteMessage.Notification notification = message.GetNotification();
            if (notification != null)
                SendNotification(notification);
        }

        [Obsolete]
        void SendNotification(RemoteMessage.Notification nt)
        {
            var intent = new Intent(this, typeof(MainActivity));            
            // ClearTop closes any activities above an existing MainActivity in the task instead of
            // stacking them.
            intent.AddFlags(ActivityFlags.ClearTop);

            // OneShot lets the pending intent fire only once.
            var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.OneShot);

            var defaultSoundUri = global::Android.Media.RingtoneManager.GetDefaultUri(global::Android.Media.RingtoneType.Notification);
            var notificationBuilder = new AndroidX.Core.App.NotificationCompat.Builder(this, CHANNEL_ID)
                                          .SetSmallIcon(Resource.Drawable.notify_panel_notification_icon_bg)
                                          .SetContentTitle(nt.Title)
                                          .SetContentText(nt.Body)
                                          .SetAutoCancel(true)
                                          .SetSound(defaultSoundUri)
                                          .SetContentIntent(pendingIntent);

            if ((int)Build.VERSION.SdkInt >= 21)
            {               
                // The literal is larger than int.MaxValue, so unchecked reinterprets its bits as
                // the signed ARGB int that SetColor takes.
                int notificationColor = unchecked((int)0xff2c3e50);
                notificationBuilder.SetColor(notificationColor);
            }

            var notificationManager = global::Android.App.NotificationManager.FromContext(this);
            // From Android 8 a notification is shown only on a channel the app has created.
            if ((int)Build.VERSION.SdkInt >= 26)
                notificationManager.CreateNotificationChannel(new NotificationChannel(CHANNEL_ID, "Notifications", NotificationImportance.Default));
            // A fixed id of 0 means each new notification replaces the one still shown.
            notificationManager.Notify(0, notificationBuilder.Build());
        }

    }
}
