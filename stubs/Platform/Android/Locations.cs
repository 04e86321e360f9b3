// Stand-in for Android's Android.Locations (the Android host is not available here). One provider,
// "gps"; its fix is the host device's position (StandIns.HostDevice.Position, none = no fix), and a
// new position reaches the registered listeners on the main thread.
using System;
using System.Collections.Generic;
using System.Security;
using Android.OS;
using StandIns;

namespace Android.Locations
{
    public enum Accuracy
    {
        Fine = 1,
        High = 3,
    }

    public enum Availability
    {
    }

    public class Criteria : Java.Lang.Object
    {
        public Accuracy Accuracy { get; set; }
    }

    public class Location : Java.Lang.Object
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        internal static readonly LocationManager Instance = new LocationManager();

        readonly List<ILocationListener> m_listeners = new List<ILocationListener>();

        LocationManager()
        {
            HostDevice.PositionChanged += () =>
            {
                var loc = Fix();
                if (loc == null)
                    return;
                ILocationListener[] listeners;
                lock (m_listeners) listeners = m_listeners.ToArray();
                foreach (var l in listeners)
                    MainLooper.Post(() => l.OnLocationChanged(loc));
            };
        }

        /// <summary>As on Android, only the providers the app is permitted to use.</summary>
        public IList<string> GetProviders(Criteria criteria, bool enabledOnly)
        {
            return HostDevice.LocationPermission ? new List<string> { GpsProvider } : new List<string>();
        }

        public Location GetLastKnownLocation(string provider)
        {
            CheckProvider(provider);
            return Fix();
        }

        /// <summary>
        /// minTime and minDistance are ignored here: every host position change reaches the
        /// listener, while Android throttles updates by them.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            CheckProvider(provider);
            lock (m_listeners)
                if (!m_listeners.Contains(listener))
                    m_listeners.Add(listener);
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (m_listeners) m_listeners.Remove(listener);
        }

        static void CheckProvider(string provider)
        {
            if (!HostDevice.LocationPermission)
                throw new SecurityException("\"" + provider + "\" location provider requires ACCESS_FINE_LOCATION permission.");
            if (provider != GpsProvider)
                throw new ArgumentException("provider doesn't exist: " + provider);
        }

        static Location Fix()
        {
            var p = HostDevice.Position;
            return p == null ? null : new Location { Latitude = p.Value.Latitude, Longitude = p.Value.Longitude };
        }
    }
}
