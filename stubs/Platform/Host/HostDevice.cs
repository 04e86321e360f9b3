// Stand-in for the phone itself (the Android host is not available here): the device settings the
// launcher or tests give (position, location permission, idiom) and what the app shows outside its own
// pages (posted notifications, URIs opened in other apps, the push token issued to it).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace StandIns
{
    public static class HostDevice
    {
        static (double Latitude, double Longitude)? s_position;

        static HostDevice()
        {
            var pos = Environment.GetEnvironmentVariable("JALNEVO_DEVICE_POSITION");
            if (!string.IsNullOrWhiteSpace(pos))
            {
                var parts = pos.Split(',');
                s_position = (double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
            }
            LocationPermission = Environment.GetEnvironmentVariable("JALNEVO_LOCATION_PERMISSION") != "denied";
            IsTablet = Environment.GetEnvironmentVariable("JALNEVO_DEVICE_IDIOM") == "tablet";
        }

        /// <summary>The device's position fix; null = no fix. Setting it tells the location listeners.</summary>
        public static (double Latitude, double Longitude)? Position
        {
            get => s_position;
            set
            {
                s_position = value;
                PositionChanged?.Invoke();
            }
        }

        public static event Action PositionChanged;

        public static bool LocationPermission { get; set; }

        public static bool IsTablet { get; set; }

        /// <summary>Notifications on the device's notification shade, oldest first.</summary>
        public static List<Android.App.Notification> Notifications { get; } = new List<Android.App.Notification>();

        /// <summary>URIs the app handed to other apps (browser, phone, mail), in order.</summary>
        public static List<Uri> OpenedUris { get; } = new List<Uri>();

        /// <summary>The push token the push service has issued to the app; null until one is issued.</summary>
        public static string PushToken { get; set; }

        /// <summary>The push service issues a new token (the launcher then hands it to the app's
        /// messaging service's OnNewToken).</summary>
        public static string IssuePushToken()
        {
            PushToken = "standin-" + Guid.NewGuid().ToString("N");
            return PushToken;
        }
    }
}
