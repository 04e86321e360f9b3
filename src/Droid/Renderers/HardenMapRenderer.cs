/*
 * Shows a HardenMap on Google Maps and turns each pin into a marker whose icon depends on the
 * pin's type. Tapping a marker's info window finds the matching HardenMap.Pin by position and
 * passes its Restaurant to the map's showDetails. The renderer is also its own info-window
 * adapter. Both adapter methods return null, so Google Maps draws its default window with the
 * title and snippet. The click handler is attached in OnMapReady and detached when the element is
 * replaced.
 */
using Android.Runtime;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Maps.Android;
using Android.Gms.Maps;
using Android.Views;
using Android.Gms.Maps.Model;
using Xamarin.Forms.Platform.Android;
using Jalnevo;
using Jalnevo.Droid.Renderers;

[assembly: ExportRenderer(typeof(HardenMap), typeof(HardenMapRenderer))]
namespace Jalnevo.Droid.Renderers
{
    public class HardenMapRenderer : MapRenderer, GoogleMap.IInfoWindowAdapter
    {
        /// <summary>
        /// Set in OnElementChanged; findHardenPin and the click handler read pins and call
        /// showDetails through it.
        /// </summary>
        HardenMap m_map;
        public HardenMapRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Maps.Map> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
            {
                // Unhooks the old element's handler so clicks stop reaching it.
                NativeMap.InfoWindowClick -= OnInfoWindowClick;
            }

            if (e.NewElement != null)
            {
                m_map = (HardenMap)e.NewElement;
            }
        }

        protected override void OnMapReady(GoogleMap map)
        {
            base.OnMapReady(map);

            NativeMap.InfoWindowClick += OnInfoWindowClick;
            NativeMap.SetInfoWindowAdapter(this);
        }

        /// <summary>
        /// A Marker holds no reference to its pin, so this matches by exact coordinate equality.
        /// When pins share a position, the first in m_map.Pins wins. The result is null for a null
        /// marker or when no pin matches.
        /// </summary>
        HardenMap.Pin findHardenPin(Marker annotation)
        {
            if (annotation != null && m_map.Pins != null)
            {
                var location = new Xamarin.Forms.Maps.Position(annotation.Position.Latitude, annotation.Position.Longitude);
                foreach (var pin in m_map.Pins)
                {
                    if (pin.Position == location)
                    {
                        return (HardenMap.Pin)pin;
                    }
                }
            }
            return null;
        }

        protected override MarkerOptions CreateMarker(Xamarin.Forms.Maps.Pin pin)
        {
            // Every pin must be a HardenMap.Pin; a plain Pin makes this cast throw
            // InvalidCastException.
            var customPin = (HardenMap.Pin)pin;

            var marker = new MarkerOptions();
            marker.SetPosition(new LatLng(pin.Position.Latitude, pin.Position.Longitude));
            marker.SetTitle(pin.Label);
            marker.SetSnippet(pin.Address);
            // Club offer pins get their own icon, and every other type uses the default harden
            // marker.
            marker.SetIcon(BitmapDescriptorFactory.FromResource(customPin.PinType == HardenMap.Pin.HardenPinType.ClubOffer ? Resource.Drawable.map_marker_mobay : Resource.Drawable.map_marker_harden));
            return marker;
        }

        void OnInfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs e)
        {
            var customPin = findHardenPin(e.Marker);
            if (customPin == null)
            {
                return;
            }
            // Markers with no matching pin were filtered out above, so showDetails only receives a
            // restaurant from a found pin.
            m_map.showDetails(customPin.Restaurant);
        }

        /// <summary>
        /// When both adapter methods return null, Google Maps falls back to its standard info
        /// window.
        /// </summary>
        Android.Views.View GoogleMap.IInfoWindowAdapter.GetInfoContents (Marker marker)
        {
            return null;
        }

        Android.Views.View GoogleMap.IInfoWindowAdapter.GetInfoWindow (Marker marker)
        {
            return null;
        }
    }

}
