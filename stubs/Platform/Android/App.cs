// Stand-in for Android's Android.App (the Android host is not available here): the application
// context, activities and services, and the notification manager, whose posted notifications go to
// the host's screen (StandIns.HostDevice.Notifications).
using System;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        public Context BaseContext => Application.Context;

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        /// <summary>Host entry: the system creates the activity, as Android does on launch.</summary>
        public void PerformCreate(Bundle savedInstanceState)
        {
            // Android gives the app its data folders before it starts; here they live under HOME.
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create);
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments, System.Environment.SpecialFolderOption.Create);
            OnCreate(savedInstanceState);
        }

        /// <summary>Host entry: the activity becomes visible, as Android does after creating it.</summary>
        public void PerformStart() => OnStart();
    }

    public class Service : Context
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }

        public string[] Actions { get; }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
    }

    public class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent, PendingIntentFlags flags)
        {
            Intent = intent;
            Flags = flags;
        }

        public Intent Intent { get; }
        public PendingIntentFlags Flags { get; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
            => new PendingIntent(intent, flags);
    }

    public class Notification : Java.Lang.Object
    {
        /// <summary>The id it was posted under; a newer notification with the same id replaces it.</summary>
        public int Id { get; internal set; }
        public int SmallIcon { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public bool AutoCancel { get; internal set; }
        public Android.Net.Uri Sound { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
        public int Color { get; internal set; }
        public string ChannelId { get; internal set; }
    }

    public enum NotificationImportance
    {
        Default = 3,
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; }

        public string Id { get; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>The channels the app has created; they stay for as long as the app is installed.</summary>
        static readonly System.Collections.Generic.HashSet<string> s_channels = new System.Collections.Generic.HashSet<string>();

        public static NotificationManager FromContext(Context context) => new NotificationManager();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (s_channels)
                s_channels.Add(channel.Id);
        }

        /// <summary>From Android 8 (API 26) a notification whose channel the app has not created is
        /// not shown.</summary>
        public void Notify(int id, Notification notification)
        {
            lock (s_channels)
                if ((int)Build.VERSION.SdkInt >= 26 && (notification.ChannelId == null || !s_channels.Contains(notification.ChannelId)))
                    return;
            var posted = StandIns.HostDevice.Notifications;
            lock (posted)
            {
                posted.RemoveAll(n => n.Id == id);
                notification.Id = id;
                posted.Add(notification);
            }
        }
    }
}
