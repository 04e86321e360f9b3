// Stand-in for Xamarin.Forms.Maps.Android (not served here): Xamarin.FormsMaps.Init and the map
// renderer, which shows the Forms map's pins as markers on the stand-in GoogleMap, moves its camera
// for MoveToRegion and reports the camera's region back as VisibleRegion, as the Android platform does.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Android.App;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Maps.Map), typeof(Xamarin.Forms.Maps.Android.MapRenderer))]

namespace Xamarin
{
    public static class FormsMaps
    {
        /// <summary>
        /// Does nothing here, where Xamarin.FormsMaps.Init initializes the Google Maps services for
        /// the activity.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle)
        {
        }
    }
}

namespace Xamarin.Forms.Maps.Android
{
    public class MapRenderer : ViewRenderer<Map, MapView>, IOnMapReadyCallback
    {
        readonly List<(Pin Pin, Marker Marker)> m_markers = new List<(Pin, Marker)>();

        protected GoogleMap NativeMap;

        public MapRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Map> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
            {
                ((INotifyCollectionChanged)e.OldElement.Pins).CollectionChanged -= OnPinsChanged;
                e.OldElement.MoveToRegionRequested -= MoveToRegion;
                if (NativeMap != null)
                {
                    RemoveMarkers();
                    NativeMap.CameraIdle -= OnCameraIdle;
                    NativeMap = null;
                }
            }
            if (e.NewElement != null)
            {
                var mapView = new MapView(Context);
                SetNativeControl(mapView);
                ((INotifyCollectionChanged)e.NewElement.Pins).CollectionChanged += OnPinsChanged;
                e.NewElement.MoveToRegionRequested += MoveToRegion;
                mapView.GetMapAsync(this);
            }
        }

        void IOnMapReadyCallback.OnMapReady(GoogleMap map)
        {
            if (Element == null || Control?.Map != map)
                return;
            NativeMap = map;
            OnMapReady(map);
        }

        protected virtual void OnMapReady(GoogleMap map)
        {
            if (map == null)
                return;
            // Only camera idle, the last region and the pins are applied; Xamarin.Forms.Maps also
            // applies IsShowingUser, the map type and the scroll and zoom settings, and handles
            // marker and map clicks.
            map.CameraIdle += OnCameraIdle;
            if (Element.LastMoveToRegion != null)
                MoveToRegion(Element.LastMoveToRegion);
            AddMarkers(Element.Pins as IList);
        }

        protected virtual MarkerOptions CreateMarker(Pin pin)
        {
            return new MarkerOptions()
                .SetPosition(new LatLng(pin.Position.Latitude, pin.Position.Longitude))
                .SetTitle(pin.Label)
                .SetSnippet(pin.Address);
        }

        void MoveToRegion(MapSpan span)
        {
            NativeMap?.MoveCamera(new LatLng(span.Center.Latitude, span.Center.Longitude), span.LatitudeDegrees, span.LongitudeDegrees);
        }

        void OnCameraIdle(object sender, System.EventArgs e)
        {
            var target = NativeMap.CameraTarget;
            Element.SetVisibleRegion(new MapSpan(new Position(target.Latitude, target.Longitude), NativeMap.LatitudeSpan, NativeMap.LongitudeSpan));
        }

        void OnPinsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (NativeMap == null)
                return;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddMarkers(e.NewItems);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Pin pin in e.OldItems)
                        RemoveMarker(pin);
                    break;
                default:
                    RemoveMarkers();
                    AddMarkers(Element.Pins as IList);
                    break;
            }
        }

        void AddMarkers(IList pins)
        {
            foreach (Pin pin in pins)
                m_markers.Add((pin, NativeMap.AddMarker(CreateMarker(pin))));
        }

        void RemoveMarker(Pin pin)
        {
            int i = m_markers.FindIndex(pm => pm.Pin == pin);
            if (i < 0)
                return;
            m_markers[i].Marker.Remove();
            m_markers.RemoveAt(i);
        }

        void RemoveMarkers()
        {
            foreach (var pm in m_markers)
                pm.Marker.Remove();
            m_markers.Clear();
        }
    }
}
