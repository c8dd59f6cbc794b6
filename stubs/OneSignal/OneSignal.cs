// Stand-in for OneSignalSDK.Xamarin and .Core, the push service: no push service can be had here.
// The members the app calls, a push token made at Initialize, and Deliver/Open for the platform
// stand-in to bring in a notification and to open it.
using System;
using System.Collections.Generic;

namespace OneSignalSDK.Xamarin.Core
{
    public class Notification
    {
        public string title;
        public string body;
        public Dictionary<string, object> additionalData = new Dictionary<string, object>();
    }

    public class NotificationOpenedResult
    {
        public Notification notification;
    }

    public class PushSubscriptionState
    {
        public string pushToken;
    }

    public class OneSignalSDKInternal
    {
        public delegate Notification NotificationWillShowDelegate(Notification notification);
        public delegate void NotificationOpenedDelegate(NotificationOpenedResult result);

        public event NotificationWillShowDelegate NotificationWillShow;
        public event NotificationOpenedDelegate NotificationOpened;
        public PushSubscriptionState PushSubscriptionState { get; } = new PushSubscriptionState();
        public string ExternalUserId { get; private set; }
        public Dictionary<string, string> Tags { get; } = new Dictionary<string, string>();
        /// <summary>Notifications shown in the tray and not yet cleared.</summary>
        public List<Notification> Shown { get; } = new List<Notification>();

        public void Initialize(string appId)
        {
            PushSubscriptionState.pushToken = Guid.NewGuid().ToString();
        }

        public void PromptForPushNotificationsWithUserResponse() { }
        public void SetExternalUserId(string externalId) { ExternalUserId = externalId; }
        public void SendTag(string key, string value) { Tags[key] = value; }
        public void ClearOneSignalNotifications() { Shown.Clear(); }

        /// <summary>
        /// A push arriving. While the app is in focus each handler may replace it or return null
        /// to keep it from being shown; otherwise it is shown as it is. Returns the notification
        /// shown, or null.
        /// </summary>
        public Notification Deliver(Notification notification, bool appInFocus)
        {
            var handlers = NotificationWillShow;
            if (handlers != null && appInFocus)
                foreach (NotificationWillShowDelegate handler in handlers.GetInvocationList())
                    if (notification != null)
                        notification = handler(notification);
            if (notification != null)
                Shown.Add(notification);
            return notification;
        }

        /// <summary>The user tapping a shown notification.</summary>
        public void Open(Notification notification)
        {
            Shown.Remove(notification);
            NotificationOpened?.Invoke(new NotificationOpenedResult { notification = notification });
        }
    }
}

namespace OneSignalSDK.Xamarin
{
    public static class OneSignal
    {
        public static Core.OneSignalSDKInternal Default { get; private set; } = new Core.OneSignalSDKInternal();

        /// <summary>The push service as a phone boots it: no handlers, nothing shown.</summary>
        public static void Restart() => Default = new Core.OneSignalSDKInternal();
    }
}
