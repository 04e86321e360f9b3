// Stand-in for Firebase.Iid and Firebase.Messaging (Firebase is not available here). The token is
// the one the host's push service has issued (StandIns.HostDevice.PushToken, null until then); the
// host delivers a message by constructing a RemoteMessage and calling the app's service.
namespace Firebase.Iid
{
    public class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        public string Token => StandIns.HostDevice.PushToken;
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnNewToken(string p0)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }

    public class RemoteMessage : Java.Lang.Object
    {
        readonly Notification m_notification;

        /// <summary>Host entry: a push message; title and body null = a data-only message.</summary>
        public RemoteMessage(string title, string body)
        {
            m_notification = title == null && body == null ? null : new Notification(title, body);
        }

        public Notification GetNotification() => m_notification;

        public class Notification : Java.Lang.Object
        {
            internal Notification(string title, string body)
            {
                Title = title;
                Body = body;
            }

            public string Title { get; }
            public string Body { get; }
        }
    }
}
