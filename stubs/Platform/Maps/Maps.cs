// Stand-in for Xamarin.Forms.Maps (not served here): the Forms map view, its pins and the map
// geometry (positions, distances, spans on a spherical earth), as the real library computes them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = Math.Min(Math.Max(latitude, -90.0), 90.0);
            Longitude = Math.Min(Math.Max(longitude, -180.0), 180.0);
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public override bool Equals(object obj) => obj is Position other && Latitude == other.Latitude && Longitude == other.Longitude;
        public override int GetHashCode() => Latitude.GetHashCode() * 397 ^ Longitude.GetHashCode();
        public static bool operator ==(Position left, Position right) => left.Equals(right);
        public static bool operator !=(Position left, Position right) => !left.Equals(right);
    }

    public struct Distance
    {
        const double MetersPerMile = 1609.344;

        public Distance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }
        public double Kilometers => Meters / 1000.0;

        public static Distance FromMiles(double miles) => new Distance(miles * MetersPerMile);
    }

    public sealed class MapSpan
    {
        const double EarthRadiusKm = 6371;
        const double EarthCircumferenceKm = EarthRadiusKm * 2 * Math.PI;
        const double MinimumRangeDegrees = 0.001 / EarthCircumferenceKm * 360; // 1 meter

        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = Math.Min(Math.Max(latitudeDegrees, MinimumRangeDegrees), 90.0);
            LongitudeDegrees = Math.Min(Math.Max(longitudeDegrees, MinimumRangeDegrees), 180.0);
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        /// <summary>The span reaching radius north, south, east and west of center.</summary>
        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            double latitudeCircumferenceKm = EarthCircumferenceKm * Math.Cos(center.Latitude * Math.PI / 180.0);
            return new MapSpan(center, 2 * radius.Kilometers / EarthCircumferenceKm * 360, 2 * radius.Kilometers / latitudeCircumferenceKm * 360);
        }

        public override bool Equals(object obj) => obj is MapSpan other
            && Center.Equals(other.Center) && LatitudeDegrees.Equals(other.LatitudeDegrees) && LongitudeDegrees.Equals(other.LongitudeDegrees);

        public override int GetHashCode() => (Center.GetHashCode() * 397 ^ LatitudeDegrees.GetHashCode()) * 397 ^ LongitudeDegrees.GetHashCode();
    }

    public enum PinType
    {
        Generic,
    }

    public class Pin : Element
    {
        public PinType Type { get; set; }
        public Position Position { get; set; }
        /// <summary>
        /// Plain properties here, where Xamarin.Forms.Maps makes them bindable properties that
        /// raise PropertyChanged; changing one after the pin is added leaves its marker unchanged.
        /// </summary>
        public string Label { get; set; }
        public string Address { get; set; }
    }

    public class Map : View
    {
        public static readonly BindableProperty IsShowingUserProperty = BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), default(bool));

        readonly ObservableCollection<Pin> m_pins = new ObservableCollection<Pin>();
        MapSpan m_visibleRegion;

        public Map(MapSpan region)
        {
            // Keeps default layout options and accepts any pin, where Xamarin.Forms.Maps sets
            // FillAndExpand and throws ArgumentException when a pin without a Label is added.
            LastMoveToRegion = region;
        }

        public IList<Pin> Pins => m_pins;

        public bool IsShowingUser
        {
            get => (bool)GetValue(IsShowingUserProperty);
            set => SetValue(IsShowingUserProperty, value);
        }

        /// <summary>The region the native map shows; null until the map has reported it.</summary>
        public MapSpan VisibleRegion => m_visibleRegion;

        internal MapSpan LastMoveToRegion { get; private set; }

        internal event Action<MapSpan> MoveToRegionRequested;

        public void MoveToRegion(MapSpan mapSpan)
        {
            if (mapSpan == null)
                throw new ArgumentNullException(nameof(mapSpan));
            LastMoveToRegion = mapSpan;
            MoveToRegionRequested?.Invoke(mapSpan);
        }

        /// <summary>Called by the map renderer when the native map's camera has settled.</summary>
        internal void SetVisibleRegion(MapSpan value)
        {
            if (m_visibleRegion == value)
                return;
            OnPropertyChanging(nameof(VisibleRegion));
            m_visibleRegion = value;
            OnPropertyChanged(nameof(VisibleRegion));
        }
    }
}
