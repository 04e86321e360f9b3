// Stand-in for Google Play services maps, Android.Gms.Maps and Android.Gms.Maps.Model (not served
// here): a map with markers, one open info window and a camera (centre and span in degrees). There
// is no screen to touch, so the host taps markers and info windows and pans the map through the
// Host* entries; the map answers as the real one does.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Gms.Maps.Model;
using StandIns;

namespace Android.Gms.Maps
{
    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public class MapView : Android.Views.View
    {
        public MapView(Context context) : base(context)
        {
        }

        /// <summary>Host entry: the map this view shows.</summary>
        public GoogleMap Map { get; } = new GoogleMap();

        /// <summary>The map is handed over later on the main thread, as on Android.</summary>
        public void GetMapAsync(IOnMapReadyCallback callback) => MainLooper.Post(() => callback.OnMapReady(Map));
    }

    public sealed class GoogleMap : Java.Lang.Object
    {
        readonly List<Marker> m_markers = new List<Marker>();

        public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;
        public event EventHandler CameraIdle;

        /// <summary>Host entry: the markers on the map, oldest first.</summary>
        public IReadOnlyList<Marker> Markers => m_markers;

        /// <summary>Host entry: the marker whose info window is open, or null.</summary>
        public Marker InfoWindowMarker { get; private set; }

        internal LatLng CameraTarget { get; private set; } = new LatLng(0, 0);
        internal double LatitudeSpan { get; private set; } = 180;
        internal double LongitudeSpan { get; private set; } = 360;

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(this, options);
            m_markers.Add(marker);
            return marker;
        }

        /// <summary>The open info window shows the marker's title and snippet; the adapter is not asked.</summary>
        public void SetInfoWindowAdapter(IInfoWindowAdapter adapter)
        {
        }

        internal void RemoveMarker(Marker marker)
        {
            m_markers.Remove(marker);
            if (InfoWindowMarker == marker)
                InfoWindowMarker = null;
        }

        /// <summary>Moves the camera; CameraIdle follows on the main thread once it has settled.</summary>
        internal void MoveCamera(LatLng target, double latitudeSpan, double longitudeSpan)
        {
            CameraTarget = target;
            LatitudeSpan = latitudeSpan;
            LongitudeSpan = longitudeSpan;
            MainLooper.Post(() => CameraIdle?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>Host entry: the user taps a marker. As by default on Android, its info window
        /// opens and the camera centres on it.</summary>
        public void HostTapMarker(Marker marker)
        {
            if (!m_markers.Contains(marker))
                throw new ArgumentException("The marker is not on this map.", nameof(marker));
            InfoWindowMarker = marker;
            MoveCamera(marker.Position, LatitudeSpan, LongitudeSpan);
        }

        /// <summary>Host entry: the user taps the open info window of a marker.</summary>
        public void HostTapInfoWindow(Marker marker)
        {
            if (InfoWindowMarker != marker)
                throw new InvalidOperationException("The marker's info window is not open.");
            InfoWindowClick?.Invoke(this, new InfoWindowClickEventArgs(marker));
        }

        /// <summary>Host entry: the user drags the map until target is at its centre; the zoom stays.</summary>
        public void HostPanTo(LatLng target) => MoveCamera(target, LatitudeSpan, LongitudeSpan);

        public interface IInfoWindowAdapter
        {
            Android.Views.View GetInfoContents(Marker marker);
            Android.Views.View GetInfoWindow(Marker marker);
        }

        public class InfoWindowClickEventArgs : EventArgs
        {
            public InfoWindowClickEventArgs(Marker marker)
            {
                Marker = marker;
            }

            public Marker Marker { get; }
        }
    }
}

namespace Android.Gms.Maps.Model
{
    public sealed class LatLng : Java.Lang.Object
    {
        public LatLng(double latitude, double longitude)
        {
            Latitude = Math.Max(-90.0, Math.Min(90.0, latitude));
            Longitude = -180.0 <= longitude && longitude < 180.0 ? longitude : ((longitude - 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public sealed class BitmapDescriptor : Java.Lang.Object
    {
        internal BitmapDescriptor(int resourceId)
        {
            ResourceId = resourceId;
        }

        /// <summary>The drawable resource the image comes from.</summary>
        public int ResourceId { get; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromResource(int resourceId) => new BitmapDescriptor(resourceId);
    }

    public sealed class MarkerOptions : Java.Lang.Object
    {
        public LatLng Position { get; private set; }
        public string Title { get; private set; }
        public string Snippet { get; private set; }
        public BitmapDescriptor Icon { get; private set; }

        public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
        public MarkerOptions SetTitle(string title) { Title = title; return this; }
        public MarkerOptions SetSnippet(string snippet) { Snippet = snippet; return this; }
        public MarkerOptions SetIcon(BitmapDescriptor icon) { Icon = icon; return this; }
    }

    public sealed class Marker : Java.Lang.Object
    {
        readonly GoogleMap m_map;

        internal Marker(GoogleMap map, MarkerOptions options)
        {
            if (options.Position == null)
                throw new ArgumentException("no position is set on the marker options");
            m_map = map;
            Position = options.Position;
            Title = options.Title;
            Snippet = options.Snippet;
            Icon = options.Icon;
        }

        public LatLng Position { get; }
        public string Title { get; }
        public string Snippet { get; }

        /// <summary>The marker's image; null = the default marker.</summary>
        public BitmapDescriptor Icon { get; }

        public void Remove() => m_map.RemoveMarker(this);
    }
}
