/*
 * Keeps the app's local SQLite store of restaurants, locations and cuisines, and answers searches
 * against it. On first start initDatabasesAsync creates the tables, loads the bundled restaurant
 * file in chunks through loadRestaurantChunk and insertRestaurantsIntoDB, and seeds the fixed
 * station and cuisine lists. resyncRestaurantData then fetches remote settings and, once the load
 * flag is set, repeats paged fetches of new and closed restaurants with a ten-minute wait between
 * passes. Both the bundled load and the sync write through insertRestaurantsIntoDB, which turns
 * each service record into a Restaurant row and moves the stored last-sync time forward for its
 * SyncAction. Each query opens its own connection, and searchRestaurantsNearLocation widens a
 * latitude/longitude box until enough rows pass before ordering them.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace Jalnevo
{
    /// <summary>
    /// Holds the row and filter types, the lookup arrays and the database methods. Most members are
    /// static and open a fresh SQLiteConnection on the same file for each call, so no connection is
    /// kept between calls.
    /// </summary>
    public class DataHelper
    {
        /// <summary>
        /// Static, so one sync pass at a time is tracked across every DataHelper instance.
        /// SyncRestaurantData sets it before a pass and clears it in its finally block, even when
        /// the pass throws.
        /// </summary>
        private static bool m_resyncing = false;

        /// <summary>
        /// A plain latitude/longitude pair in degrees, used as the search centre by the
        /// near-location queries and by Distance.
        /// </summary>
        public class Location
        {
            public Location(double lat, double lng) { Latitude = lat; Longitude = lng; }
            public double Latitude { set; get; }
            public double Longitude { set; get; }
        }

        /// <summary>
        /// The position of each value matches its label in VERBOSE_SORT. DISTANCE has no case in
        /// the sort switch, so results keep the nearest-first order built during the search.
        /// </summary>
        public enum SORTBY
        {
            DISTANCE,
            PRICE,
            FOOD,
            SERVICE,
            AMBIENCE
        };

        /// <summary>
        /// Search options read by getRestaurantsNearLocation and searchRestaurantsNearLocation. A
        /// zero in any integer field means that field adds no condition to the query.
        /// </summary>
        public class Filter
        {
            /// <summary>
            /// When true, the query adds HasClubOffer=1, so only rows whose stored offer
            /// description is non-empty are returned.
            /// </summary>
            public bool ClubOffers { set; get; }
            public SORTBY SortBy { set; get; }
            /// <summary>
            /// Zero or less lets searchRestaurantsNearLocation grow the radius from
            /// RADIUS_RANGE_MILES. A positive value fixes the radius, and every row within it is
            /// returned with no nmax cap.
            /// </summary>
            public double Radius { set; get; }
            /// <summary>
            /// Only one price bound is applied at a time. With MinPrice 0 and MaxPrice 60 the query
            /// gets Price&lt;60 AND Price&gt;0. With MinPrice 45 and MaxPrice 0 it gets
            /// Price&gt;45. When both are non-zero, no price clause is added.
            /// </summary>
            public int MinPrice { set; get; }
            public int MaxPrice { set; get; }
            /// <summary>
            /// Compared with &gt;= against the stored Food column. MinService and MinAmbience below
            /// work the same way on their own columns.
            /// </summary>
            public int MinFood { set; get; }
            public int MinService { set; get; }
            public int MinAmbience { set; get; }
            /// <summary>
            /// Matched exactly against Restaurant.CuisineId, which holds the parsed cuisineid from
            /// the service record, or 0 when that text does not parse.
            /// </summary>
            public int CuisineId { set; get; }
            /// <summary>
            /// When set, the query box takes its degree size from this span, but the box stays
            /// centred on the search location. The radius loop then runs only one query.
            /// </summary>
            public MapSpan MapSpan { set; get; } //search map span
        }

        /// <summary>
        /// One row per restaurant. Rows are filled by insertRestaurantsIntoDB from the bundled file
        /// or the sync service, and each service record is matched to its row by RestId.
        /// </summary>
        [Table("Restaurant")]
        public class Restaurant
        {
            /// <summary>
            /// Assigned by SQLite on Insert, so it differs from RestId. RestaurantById looks rows
            /// up by this key.
            /// </summary>
            [PrimaryKey, AutoIncrement, Column("id")]
            public int Id { set; get; } //local primary key

            /// <summary>
            /// Copied from the service record on each insert or update. The search queries keep
            /// only rows with Status 1.
            /// </summary>
            [Indexed]
            public int Status { set; get; }

            /// <summary>
            /// The service's own identifier. insertRestaurantsIntoDB and RestaurantByRestId use it
            /// to find an existing row before updating it.
            /// </summary>
            [MaxLength(10), Indexed]
            public string RestId { set; get; }

            [MaxLength(100), Indexed]
            public string Name { set; get; }
            [MaxLength(300)]
            public string Strapline { set; get; }

            [MaxLength(100)]
            public string Address { set; get; }

            [MaxLength(100)]
            public string Location { set; get; }

            [MaxLength(8)]
            public string Postcode { set; get; }

            [Indexed]
            public double Longitude { set; get; }

            [Indexed]
            public double Latitude { set; get; }

            /// <summary>
            /// Set from the record's Unix-seconds updated stamp through
            /// JalnevoHelper.FromUnixTimeSeconds.
            /// </summary>
            [Indexed]
            public DateTime LastUpdated { set; get; }

            [MaxLength(50)]
            public string Cuisine { set; get; } //cuisine text

            /// <summary>
            /// Stays 0 when the service's cuisineid text does not parse, and a zero CuisineId
            /// filter adds no condition, so such rows appear only in unfiltered cuisine searches.
            /// </summary>
            [Indexed]
            public int CuisineId { set; get; }

            [MaxLength(250)]
            public string Image { set; get; } //image thumbnail

            /// <summary>
            /// Taken from the first survey whose price parses as an integer. When a record has no
            /// surveys it is set to -1, which the Price&gt;0 filter clause excludes. getPriceRange
            /// turns it into a symbol string.
            /// </summary>
            [Indexed]
            public int Price { set; get; }

            /// <summary>
            /// The year of the survey that supplied the Food, Service and Ambience ratings. It is 0
            /// when the record has no surveys.
            /// </summary>
            public int Year { set; get; }
            /// <summary>
            /// Ratings are stored as ushort. A ushort.TryParse failure on any of the three ratings
            /// makes that survey be skipped, not stored as zero.
            /// </summary>
            [Indexed]
            public ushort Food { set; get; }

            [Indexed]
            public ushort Service { set; get; }

            [Indexed]
            public ushort Ambience { set; get; }

            /// <summary>
            /// The whole service record serialised back to JSON with JsonConvert.
            /// getRestaurantImages parses it again to list every image, while the Image column
            /// keeps only the first thumbnail.
            /// </summary>
            public string Response { get; set; } //json response

            /// <summary>
            /// Written only when the record has a booking with a non-zero partner. Otherwise the
            /// existing values on the row are left as they are.
            /// </summary>
            [Indexed]
            public int BookingPartner { set; get; }  //id of booking partner

            public string BookingId { set; get; }  //restaurant id to make booking

            public bool IsAdvertiser { set; get; }

            [MaxLength(250)]
            public string ClubOfferDescription { set; get; } //club offer  text

            [MaxLength(50)]
            public string ClubOfferContact { set; get; } //club offer contact

            [MaxLength(250)]
            public string ClubOfferTerms { set; get; } //club offer terms & conditions

            /// <summary>
            /// Derived, not read from the service: true only when the first club offer has a
            /// non-empty description.
            /// </summary>
            [Indexed]
            public bool HasClubOffer { set; get; }

        }


        /// <summary>
        /// Search places stored in the Location table. There is no primary key attribute, so each
        /// Insert adds a new row, including entries whose names repeat.
        /// </summary>
        [Table("Location")]
        public class LocationItem
        {
            /// <summary>
            /// Needed by sqlite-net to build objects from query results.
            /// </summary>
            public LocationItem()
            {
            }
            public LocationItem(string nme, LocationItemType ty, double lat, double lng)
            {
                Name = nme;
                // The enum is stored as its integer value. Reading it back means casting
                // LocationType to LocationItemType or indexing LOCATIONITEMTYPEVERBOSE with it.
                LocationType = (int)ty;
                Latitude = lat;
                Longitude = lng;  
            }

            /// <summary>
            /// Up to 30 characters. searchLocations matches the typed text as a prefix of this
            /// column.
            /// </summary>
            [MaxLength(30), Indexed]
            public string Name { set; get; }
            public int LocationType { set; get; }
            [Indexed]
            public double Longitude { set; get; }

            [Indexed]
            public double Latitude { set; get; }
        }

        /// <summary>
        /// The order of the values matches the labels in LOCATIONITEMTYPEVERBOSE, so the integer
        /// stored in LocationType can index that array.
        /// </summary>
        public enum LocationItemType
        {
            TOWN, COUNTY, POSTCODE, TUBE
        }

        /// <summary>
        /// Cuisine list stored in the Cuisine table and returned by allCuisines sorted by name.
        /// </summary>
        [Table("Cuisine")]
        public class Cuisine
        {
            /// <summary>
            /// Needed by sqlite-net to build objects from query results.
            /// </summary>
            public Cuisine()
            {
            }
            public Cuisine(string nme, int id)
            {
                Name = nme;
                Id = id;
            }

            /// <summary>
            /// Not auto-incremented: the value comes from the CUISINE list, so the same number is
            /// used for Filter.CuisineId. A repeated Id in that list would make the seeding Insert
            /// throw.
            /// </summary>
            [PrimaryKey, Column("id")]
            public int Id { set; get; } //local primary key

            [MaxLength(100), Indexed]
            public string Name { set; get; }
        }

        /// <summary>
        /// A plain data holder with no table mapping, so it is not stored by the methods here.
        /// </summary>
        public class NewsItem
        {
            public int Id { get; set; }
            public string Title { get; set; }
            public string Summary { get; set; }
            public string Text { get; set; }
            public DateTime Created { get; set; }
            public string ImageUri { get; set; }
        }

        /// <summary>
        /// A plain data holder with no table mapping. DateFormatted is a separate text field, so it
        /// is not filled from Date by this class.
        /// </summary>
        public class DiaryItem
        {
            public int Id { get; set; }
            public string RestId { set; get; }
            public string Name { set; get; }
            public string Location { set; get; }
            public string County { set; get; }
            public string Note { get; set; }
            public DateTime Date { get; set; }
            public string DateFormatted { get; set; }
            public int Food { get; set; }
            public int Service { get; set; }
            public int Ambience { get; set; }
            public bool IsClubReview { get; set; }
            public string Image { get; set; }
        }

        /// <summary>
        /// A plain data holder with an id, title and description, and no table mapping.
        /// </summary>
        public class TopListItem
        {
            public int Id { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// One search hit holding a display name, detail text, coordinates, a PlaceId string and an
        /// integer RestId.
        /// </summary>
        public class SearchItem
        {
            public string Name { get; set; }
            public string Detail { get; set; }
            public double Longitude { get; set; }
            public double Latitude { get; set; }
            public string PlaceId { get; set; }
            public int RestId { get; set; }
        }

        /// <summary>
        /// A list of SearchItem that also carries a long and a short group name. Because it is an
        /// ObservableCollection, a bound grouped list view is updated when items are added or
        /// removed.
        /// </summary>
        public class GroupedSearchItem : ObservableCollection<SearchItem>
        {
            public string LongName { get; set; }
            public string ShortName { get; set; }
        }

        /// <summary>
        /// Maps a stored price to a run of pound signs, using the same limits as PRICE_RANGE. For
        /// example, 44 gives "£", 50 gives "££", 99 gives "££££", and 100 or more gives "£££££".
        /// The value -1 used for no survey gives "£".
        /// </summary>
        public static string getPriceRange(int pr)
        {
            if (pr < 45)
                return "£";

            if (pr < 60)
                return "££";

            if (pr < 75)
                return "£££";

            if (pr < 100)
                return "££££";

            // Reached for any price of 100 or more.
            return "£££££";
        }

        /// <summary>
        /// Joins the non-empty parts with del between them, skipping null and empty parts. For
        /// example, del ", " with parts "1 High St", "", null and "Town" gives "1 High St, Town".
        /// The result is null when every part is empty or no parts are given.
        /// </summary>
        public static string buildAddress(string del, params string[] pts)
        {
            // Starting from null lets the first kept part be written without a leading separator.
            string t = null;
            foreach (var p in pts)
            {
                if (!string.IsNullOrEmpty(p))
                {
                    // The separator is added only after something has been kept, so empty parts
                    // never produce doubled separators.
                    if (t != null)
                        t += del;
                    t += p;
                }
            }

            return t;
        }

        /// <summary>
        /// Returns the stored strapline when there is one. Otherwise it builds one from the cuisine
        /// and location, for example "Thai restaurant in Soho". A null cuisine or location is left
        /// blank by string concatenation.
        /// </summary>
        public static string buildStrapline(string strapl, string cuisine, string loc)
        {
            if (string.IsNullOrEmpty(strapl))
                return cuisine + " restaurant in " + loc;

            return strapl;
        }

        /// <summary>
        /// Returns the text before the first space. For example, "AB1 2CD" gives "AB1". A postcode
        /// with no space comes back whole, and a null or empty one gives an empty string.
        /// </summary>
        public static string getOutboundPostcode(string pc)
        {
            string oc = string.Empty;
            if (!string.IsNullOrEmpty(pc))
            {
                // Split always returns at least one element, so index 0 is valid even when pc has
                // no space.
                oc = pc.Split(' ')[0];
            }
            return oc;
        }


        /// <summary>
        /// The database file name inside the local application data folder, used by every
        /// connection opened here.
        /// </summary>
        private static string JALNEVO_DB = "jalnevo2023.db3";
        private static string DOWNLOAD_FOLDER = "data";
        private static string IMAGES_FOLDER = "Images";
        /// <summary>
        /// The starting search radius, in the same units as Filter.Radius, when no fixed radius is
        /// given.
        /// </summary>
        private static double RADIUS_RANGE_MILES = 0.5;
        /// <summary>
        /// searchRestaurantsNearLocation stops widening once the radius reaches this value.
        /// Starting from 0.5 and tripling gives 0.5, 1.5, 4.5, 13.5 and then 40.5, where the search
        /// stops.
        /// </summary>
        private static double MAX_RADIUS_RANGE_MILES = 30.0;

        /// <summary>
        /// Indexed by the SORTBY value, so the labels must stay in the enum's order.
        /// </summary>
        public static string[] VERBOSE_SORT = { "Distance", "Price", "Food rating", "Service rating", "Ambience rating" };
        /// <summary>
        /// The entry at each index labels the value at the same index in RADIUS_RANGE. Index 0
        /// pairs an empty label with radius 0, which means the radius is not fixed.
        /// </summary>
        public static string[] VERBOSE_RADIUS = { "", "0.5 mile", "1 mile", "2 miles", "5 miles", "10 miles", "30 miles" };
        /// <summary>
        /// Values are copied into Filter.Radius. 0 lets the search grow the radius, and any
        /// positive entry fixes it.
        /// </summary>
        public static double[] RADIUS_RANGE = { 0, 0.5, 1, 2, 5, 10, 30 };
        public static string[] VERBOSE_PRICE_FILTER = { "£", "££", "£££", "££££", "£££££" };
        /// <summary>
        /// Listed from highest to lowest, so index 0 is "5". A caller turning an index into a
        /// minimum rating has to account for this order.
        /// </summary>
        public static string[] VERBOSE_RATING_FILTER = { "5", "4", "3", "2", "1" };
        /// <summary>
        /// Indexed directly by a 0 to 5 rating, so a rating of 4 gives "Very Good" and 0 gives an
        /// empty label.
        /// </summary>
        public static string[] VERBOSE_RATING = { "", "Poor", "Average", "Good", "Very Good", "Exceptional" };

        /// <summary>
        /// The upper limit for each VERBOSE_PRICE_FILTER entry, matching the limits in
        /// getPriceRange. The last two are both 100 because the top band has no upper limit.
        /// </summary>
        public static int[] PRICE_RANGE = { 45, 60, 75, 100, 100 };


        /// <summary>
        /// Indexed by the integer stored in LocationItem.LocationType, in LocationItemType order.
        /// </summary>
        public static string[] LOCATIONITEMTYPEVERBOSE = { "Town", "County", "Postcode", "Tube" };

        /// <summary>
        /// Inserted into the Location table by initDatabasesAsync only when that table is empty.
        /// Some names appear more than once with slightly different coordinates, and each entry
        /// becomes its own row.
        /// </summary>
        private static LocationItem[] TUBE_LOCATIONITEM = new[] {
               new LocationItem("Anerley", LocationItemType.TUBE, 51.412146, -0.065674),
               new LocationItem("Brockley", LocationItemType.TUBE, 51.464568, -0.037272),
               new LocationItem("Bushey", LocationItemType.TUBE, 51.645672, -0.384189),
               new LocationItem("Carpenders Park", LocationItemType.TUBE, 51.628565, -0.385973),
               new LocationItem("Clapham High Street", LocationItemType.TUBE, 51.465022, -0.131654),
               new LocationItem("Crouch Hill", LocationItemType.TUBE , 51.571145, -0.117063),
               new LocationItem("Crystal Palace", LocationItemType.TUBE , 51.418236, -0.072860),
               new LocationItem("Dalston Junction", LocationItemType.TUBE , 51.546159, -0.075150),
               new LocationItem("Forest Hill", LocationItemType.TUBE , 51.439316, -0.053426),
               new LocationItem("Haggerston", LocationItemType.TUBE , 51.538519, -0.075369),
               new LocationItem("Harringay Green Lanes", LocationItemType.TUBE , 51.577131, -0.098091),
               new LocationItem("Hatch End", LocationItemType.TUBE , 51.609346, -0.368837),
               new LocationItem("Headstone Lane", LocationItemType.TUBE , 51.602681, -0.357390),
               new LocationItem("Homerton", LocationItemType.TUBE , 51.546923, -0.042335),
               new LocationItem("Honor Oak Park", LocationItemType.TUBE , 51.449787, -0.045683),
               new LocationItem("Hoxton", LocationItemType.TUBE , 51.531344, -0.075836),
               new LocationItem("Imperial Wharf", LocationItemType.TUBE , 51.474883, -0.182921),
               new LocationItem("Kensington(Olympia)", LocationItemType.TUBE , 51.497851, -0.210432),
               new LocationItem("Kilburn High Rd", LocationItemType.TUBE , 51.537249, -0.192383),
               new LocationItem("Leyton Midland Road ", LocationItemType.TUBE , 51.569683, -0.008063),
               new LocationItem("Leytonstone High Road", LocationItemType.TUBE , 51.563206, 0.008905),
               new LocationItem("New Cross Gate", LocationItemType.TUBE , 51.474993, -0.040290),
               new LocationItem("Norwood Junction", LocationItemType.TUBE , 51.397321, -0.075091),
               new LocationItem("Penge West", LocationItemType.TUBE , 51.417579, -0.060855),
               new LocationItem("Rotherhithe", LocationItemType.TUBE , 51.500786, -0.051884),
               new LocationItem("Shadwell", LocationItemType.TUBE , 51.511182, -0.056929),
               new LocationItem("Shepherd's Bush", LocationItemType.TUBE , 51.504999, -0.217781),
               new LocationItem("Shoreditch High Street", LocationItemType.TUBE , 51.485899, -0.123348),
                new LocationItem("South Hampstead", LocationItemType.TUBE , 51.541277, -0.179166),
               new LocationItem("South Tottenham", LocationItemType.TUBE , 51.580207, -0.072357),
               new LocationItem("Surrey Quays", LocationItemType.TUBE , 51.493511, -0.047897),
               new LocationItem("Sydenham", LocationItemType.TUBE , 51.427122, -0.054211),
               new LocationItem("Upper Holloway", LocationItemType.TUBE , 51.563672, -0.129105),
               new LocationItem("Walthamstow Queens Road", LocationItemType.TUBE , 51.581453, -0.023886),
               new LocationItem("Wandsworth Road", LocationItemType.TUBE , 51.470364, -0.139037),
               new LocationItem("Wanstead Park", LocationItemType.TUBE , 51.551778, 0.025410),
               new LocationItem("Watford High Street", LocationItemType.TUBE , 51.652679, -0.391624),
               new LocationItem("Wapping", LocationItemType.TUBE , 51.504459, -0.056062),
               new LocationItem("West Croydon", LocationItemType.TUBE , 51.378349, -0.102873),
               new LocationItem("Woodgrange Park", LocationItemType.TUBE , 51.549384, 0.044241),
               new LocationItem("Clapham Junction", LocationItemType.TUBE , 51.463449, -0.168890),
               new LocationItem("Acton Town" , LocationItemType.TUBE, 51.503115, -0.280439),
               new LocationItem("Acton Central" , LocationItemType.TUBE, 51.508890, -0.263034),
               new LocationItem("Aldgate" , LocationItemType.TUBE, 51.514140, -0.075493),
               new LocationItem("Aldgate East" , LocationItemType.TUBE, 51.515315, -0.072225),
               new LocationItem("Alperton" , LocationItemType.TUBE, 51.540705, -0.299176),
               new LocationItem("Amersham" , LocationItemType.TUBE, 51.674350, -0.607320),
               new LocationItem("Angel" , LocationItemType.TUBE, 51.532787, -0.105939),
               new LocationItem("Archway" , LocationItemType.TUBE, 51.565360, -0.134740),
               new LocationItem("Arnos Grove" , LocationItemType.TUBE, 51.616250, -0.133550),
               new LocationItem("Arsenal" , LocationItemType.TUBE, 51.558470, -0.105610),
               new LocationItem("Baker Street" , LocationItemType.TUBE, 51.522464, -0.156463),
               new LocationItem("Balham" , LocationItemType.TUBE, 51.443441130 , -0.152945844),
               new LocationItem("Bank" , LocationItemType.TUBE, 51.513468, -0.089186),
               new LocationItem("Barbican" , LocationItemType.TUBE, 51.520184, -0.097573),
               new LocationItem("Barking" , LocationItemType.TUBE, 51.539296, 0.081108),
               new LocationItem("Barkingside" , LocationItemType.TUBE, 51.585827, 0.088413),
               new LocationItem("Barons Court" , LocationItemType.TUBE, 51.490293, -0.213318),
               new LocationItem("Bayswater" , LocationItemType.TUBE, 51.512240, -0.187569),
               new LocationItem("Becontree" , LocationItemType.TUBE, 51.540383, 0.127559),
               new LocationItem("Belsize Park" , LocationItemType.TUBE, 51.550360, -0.164650),
               new LocationItem("Bermondsey" , LocationItemType.TUBE, 51.498130, -0.063500),
               new LocationItem("Bethnal Green" , LocationItemType.TUBE, 51.527318, -0.055683),
               new LocationItem("Blackfriars" , LocationItemType.TUBE, 51.511663, -0.103966),
               new LocationItem("Blackhorse Road" , LocationItemType.TUBE, 51.587082, -0.040811),
               new LocationItem("Bond Street" , LocationItemType.TUBE, 51.514278, -0.149464),
               new LocationItem("Borough" , LocationItemType.TUBE, 51.501246, -0.093486),
               new LocationItem("Boston Manor" , LocationItemType.TUBE, 51.495824, -0.324664),
               new LocationItem("Bounds Green" , LocationItemType.TUBE, 51.607000,  -0.124180),
               new LocationItem("Bow Road" , LocationItemType.TUBE, 51.527090, -0.024820),
               new LocationItem("Brent Cross" , LocationItemType.TUBE, 51.576792, -0.213292),
               new LocationItem("Brixton" , LocationItemType.TUBE, 51.462642, -0.114862),
               new LocationItem("Bromley-by-Bow" , LocationItemType.TUBE, 51.524864, -0.011504),
               new LocationItem("Brondesbury" , LocationItemType.TUBE, 51.545319, -0.202051),
               new LocationItem("Brondesbury Park" , LocationItemType.TUBE, 51.540947, -0.210066),
               new LocationItem("Buckhurst Hill" , LocationItemType.TUBE, 51.626592, 0.046593),
               new LocationItem("Burnt Oak" , LocationItemType.TUBE, 51.602625, -0.264052),
               new LocationItem("Caledonian Road" , LocationItemType.TUBE, 51.548500, -0.118020),
               new LocationItem("Caledonian Road & Barnesbury" , LocationItemType.TUBE, 51.542876, -0.117468),
               new LocationItem("Camden Road" , LocationItemType.TUBE, 51.541704, -0.138709),
               new LocationItem("Camden Town" , LocationItemType.TUBE, 51.539381, -0.142563),
               new LocationItem("Canada Water" , LocationItemType.TUBE, 51.497831, -0.049664),
               new LocationItem("Canary Wharf" , LocationItemType.TUBE, 51.503620, -0.019870),
               new LocationItem("Cannon Street" , LocationItemType.TUBE, 51.511530, -0.090350),
               new LocationItem("Canonbury" , LocationItemType.TUBE, 51.548702, -0.092020),
               new LocationItem("Canons Park" , LocationItemType.TUBE, 51.607564, -0.294702),
               new LocationItem("Chalfont & Latimer" , LocationItemType.TUBE, 51.668220  , -0.560530),
               new LocationItem("Chalk Farm" , LocationItemType.TUBE, 51.543900, -0.153840),
               new LocationItem("Chancery Lane" , LocationItemType.TUBE, 51.518360, -0.111150),
               new LocationItem("Charing Cross" , LocationItemType.TUBE, 51.508420, -0.125026),
               new LocationItem("Chesham" , LocationItemType.TUBE, 51.705265, -0.611120),
               new LocationItem("Chigwell" , LocationItemType.TUBE, 51.617921, 0.074376),
               new LocationItem("Chiswick Park" , LocationItemType.TUBE, 51.494212, -0.267737),
               new LocationItem("Chorleywood" , LocationItemType.TUBE, 51.654298720, -0.518373353),
               new LocationItem("City Thameslink" , LocationItemType.TUBE, 51.514086, -0.103560),
               new LocationItem("Clapham Common" , LocationItemType.TUBE, 51.461731, -0.138325),
               new LocationItem("Clapham North" , LocationItemType.TUBE, 51.465220, -0.129500),
               new LocationItem("Clapham South" , LocationItemType.TUBE, 51.452922570 , -0.147562148),
               new LocationItem("Cockfosters" , LocationItemType.TUBE, 51.651646, -0.149872),
               new LocationItem("Colindale" , LocationItemType.TUBE, 51.595247, -0.250003),
               new LocationItem("Colliers Wood" , LocationItemType.TUBE, 51.418236490000003, -0.178009830),
               new LocationItem("Covent Garden" , LocationItemType.TUBE, 51.513080, -0.124270),
               new LocationItem("Croxley" , LocationItemType.TUBE, 51.647053, -0.441774),
               new LocationItem("Dagenham East" , LocationItemType.TUBE, 51.544212, 0.165987),
               new LocationItem("Dagenham Heathway" , LocationItemType.TUBE, 51.541707, 0.147775),
               new LocationItem("Dalston Kingsland" , LocationItemType.TUBE, 51.548159, -0.075533),
               new LocationItem("Debden" , LocationItemType.TUBE, 51.645592, 0.083688),
               new LocationItem("Dollis Hill" , LocationItemType.TUBE, 51.552500, -0.238840),
               new LocationItem("Ealing Broadway" , LocationItemType.TUBE, 51.514845, -0.302165),
               new LocationItem("Ealing Common" , LocationItemType.TUBE, 51.514891, -0.302072),
               new LocationItem("Earl's Court" , LocationItemType.TUBE, 51.492175, -0.193129),
               new LocationItem("East Acton" , LocationItemType.TUBE, 51.516591, -0.247426),
               new LocationItem("East Finchley" , LocationItemType.TUBE, 51.587216, -0.164329),
               new LocationItem("East Ham" , LocationItemType.TUBE, 51.539042, 0.051353),
               new LocationItem("East Putney" , LocationItemType.TUBE, 51.459015, -0.211138),
               new LocationItem("Eastcote" , LocationItemType.TUBE, 51.576535, -0.397244),
               new LocationItem("Edgware" , LocationItemType.TUBE, 51.613591, -0.275622),
               new LocationItem("Edgware Road (Bakerloo Line)" , LocationItemType.TUBE, 51.520214, -0.170269),
               new LocationItem("Edgware Road (Circle Line)" , LocationItemType.TUBE, 51.519609, -0.168011),
               new LocationItem("Elephant & Castle" , LocationItemType.TUBE, 51.494670, -0.100470),
               new LocationItem("Elm Park" , LocationItemType.TUBE, 51.549884, 0.199258),
               new LocationItem("Embankment" , LocationItemType.TUBE, 51.507236, -0.122097),
               new LocationItem("Epping" , LocationItemType.TUBE, 51.693712, 0.113752),
               new LocationItem("Euston" , LocationItemType.TUBE, 51.527740, -0.133030),
               new LocationItem("Euston Square" , LocationItemType.TUBE, 51.525359, -0.135567),
               new LocationItem("Fairlop" , LocationItemType.TUBE, 51.595677, 0.090898),
               new LocationItem("Farringdon" , LocationItemType.TUBE, 51.520070, -0.104697),
               new LocationItem("Farringdon" , LocationItemType.TUBE, 51.520086, -0.104789),
               new LocationItem("Finchley Central" , LocationItemType.TUBE, 51.601099, -0.192246),
               new LocationItem("Finchley Road" , LocationItemType.TUBE, 51.546938, -0.179804),
               new LocationItem("Finchley Road and Frognal" , LocationItemType.TUBE, 51.550292, -0.183066),
               new LocationItem("Finsbury Park" , LocationItemType.TUBE, 51.564875, -0.105622),
               new LocationItem("Fulham Broadway" , LocationItemType.TUBE, 51.480156, -0.194421),
               new LocationItem("Gants Hill" , LocationItemType.TUBE, 51.576439, 0.065458),
               new LocationItem("Gloucester Road" , LocationItemType.TUBE, 51.493965, -0.174187),
               new LocationItem("Golders Green" , LocationItemType.TUBE, 51.572013, -0.194012),
               new LocationItem("Goldhawk Road" , LocationItemType.TUBE, 51.502285, -0.226810),
               new LocationItem("Goodge Street" , LocationItemType.TUBE, 51.520600, -0.134410),
               new LocationItem("Gospel Oak" , LocationItemType.TUBE, 51.555125, -0.150984),
               new LocationItem("Grange Hill" , LocationItemType.TUBE, 51.613450, 0.092033),
               new LocationItem("Great Portland Street" , LocationItemType.TUBE, 51.523910, -0.143970),
               new LocationItem("Greenford" , LocationItemType.TUBE, 51.542290, -0.346192),
               new LocationItem("Gunnersbury" , LocationItemType.TUBE, 51.491796, -0.275394),
               new LocationItem("Green Park" , LocationItemType.TUBE, 51.506740, -0.142760),
               new LocationItem("Hackney Central" , LocationItemType.TUBE, 51.547157, -0.056751),
               new LocationItem("Hackney Wick" , LocationItemType.TUBE, 51.543480, -0.024740),
               new LocationItem("Hainault" , LocationItemType.TUBE, 51.603874, 0.093061),
               new LocationItem("Hammersmith (Dist&Picc Line)" , LocationItemType.TUBE, 51.492400, -0.223201),
               new LocationItem("Hammersmith (H&C Line)" , LocationItemType.TUBE, 51.493362, -0.224940),
               new LocationItem("Hampstead" , LocationItemType.TUBE, 51.556621, -0.178325),
               new LocationItem("Hampstead Heath" , LocationItemType.TUBE, 51.555213, -0.166062),
               new LocationItem("Hanger Lane" , LocationItemType.TUBE, 51.530000, -0.292900),
               new LocationItem("Harlesden" , LocationItemType.TUBE, 51.536326, -0.257225),
               new LocationItem("Harrow & Wealdstone" , LocationItemType.TUBE, 51.591602, -0.334478),
               new LocationItem("Harrow-on-the-Hill" , LocationItemType.TUBE, 51.579151, -0.337220),
               new LocationItem("Hatton Cross" , LocationItemType.TUBE, 51.466988, -0.423035),
               new LocationItem("Heathrow Terminals 1-2-3" , LocationItemType.TUBE, 51.471289900000001, -0.45274380),
               new LocationItem("Heathrow Terminal 4" , LocationItemType.TUBE, 51.459287, -0.446339),
               new LocationItem("Hendon Central" , LocationItemType.TUBE, 51.583009, -0.226839),
               new LocationItem("High Barnet" , LocationItemType.TUBE, 51.650284, -0.194016),
               new LocationItem("High Street Kensington" , LocationItemType.TUBE, 51.501018, -0.192757),
               new LocationItem("Highbury & Islington" , LocationItemType.TUBE, 51.546235, -0.103672),
               new LocationItem("Highgate" , LocationItemType.TUBE, 51.577220, -0.145530),
               new LocationItem("Hillingdon" , LocationItemType.TUBE, 51.553774, -0.449530),
               new LocationItem("Holborn" , LocationItemType.TUBE, 51.517390, -0.120055),
               new LocationItem("Holland Park" , LocationItemType.TUBE, 51.507294, -0.205589),
               new LocationItem("Holloway Road" , LocationItemType.TUBE, 51.552900, -0.112780),
               new LocationItem("Homerton" , LocationItemType.TUBE, 51.546930, -0.042282),
               new LocationItem("Hornchurch" , LocationItemType.TUBE, 51.554119, 0.219148),
               new LocationItem("Hounslow Central" , LocationItemType.TUBE, 51.471150, -0.367015),
               new LocationItem("Hounslow East" , LocationItemType.TUBE, 51.472960, -0.356516),
               new LocationItem("Hounslow West" , LocationItemType.TUBE, 51.473020, -0.385814),
               new LocationItem("Hyde Park Corner" , LocationItemType.TUBE, 51.503081, -0.152753),
               new LocationItem("Ickenham" , LocationItemType.TUBE, 51.562124, -0.441932),
               new LocationItem("Kennington" , LocationItemType.TUBE, 51.488284, -0.105778),
               new LocationItem("Kensal Green" , LocationItemType.TUBE, 51.530566, -0.225399),
               new LocationItem("Kensal Rise" , LocationItemType.TUBE, 51.534483, -0.219730),
               new LocationItem("Kensington (Olympia)" , LocationItemType.TUBE, 51.497641, -0.210209),
               new LocationItem("Kentish Town" , LocationItemType.TUBE, 51.550460, -0.140670),
               new LocationItem("Kentish Town West" , LocationItemType.TUBE, 51.546526, -0.146599),
               new LocationItem("Kenton" , LocationItemType.TUBE, 51.581893, -0.317181),
               new LocationItem("Kew Gardens" , LocationItemType.TUBE, 51.477154, -0.285315),
               new LocationItem("Kilburn" , LocationItemType.TUBE, 51.547041, -0.203902),
               new LocationItem("Kilburn Park" , LocationItemType.TUBE, 51.535056, -0.193653),
               new LocationItem("King's Cross St.Pancras" , LocationItemType.TUBE, 51.530570, -0.123990),
               new LocationItem("King's Cross Thameslink" , LocationItemType.TUBE, 51.530852, -0.120281),
               new LocationItem("Kingsbury" , LocationItemType.TUBE, 51.584880, -0.278785),
               new LocationItem("Knightsbridge" , LocationItemType.TUBE, 51.501690, -0.160300),
               new LocationItem("Ladbroke Grove" , LocationItemType.TUBE, 51.517393, -0.210128),
               new LocationItem("Lambeth North" , LocationItemType.TUBE, 51.498940, -0.112160),
               new LocationItem("Lancaster Gate" , LocationItemType.TUBE, 51.511799, -0.175366),
               new LocationItem("Latimer Road" , LocationItemType.TUBE, 51.513787, -0.217621),
               new LocationItem("Leicester Square" , LocationItemType.TUBE, 51.511297, -0.128253),
               new LocationItem("Leyton" , LocationItemType.TUBE, 51.556483, -0.005669),
               new LocationItem("Leytonstone" , LocationItemType.TUBE, 51.568287, 0.008589),
               new LocationItem("Liverpool Street" , LocationItemType.TUBE, 51.517675, -0.082458),
               new LocationItem("London Bridge" , LocationItemType.TUBE, 51.505816, -0.086662),
               new LocationItem("Loughton" , LocationItemType.TUBE, 51.641631, 0.055148),
               new LocationItem("Maida Vale" , LocationItemType.TUBE, 51.52989409, -0.185888819),
               new LocationItem("Manor House" , LocationItemType.TUBE, 51.571120, -0.096386),
               new LocationItem("Mansion House" , LocationItemType.TUBE, 51.512237, -0.093980),
               new LocationItem("Marble Arch" , LocationItemType.TUBE, 51.513502, -0.158531),
               new LocationItem("Marylebone" , LocationItemType.TUBE, 51.522485, -0.162589),
               new LocationItem("Mile End" , LocationItemType.TUBE, 51.525256, -0.033411),
               new LocationItem("Mill Hill East" , LocationItemType.TUBE, 51.608387, -0.209927),
               new LocationItem("Monument" , LocationItemType.TUBE, 51.510699, -0.086509),
               new LocationItem("Moor Park" , LocationItemType.TUBE, 51.629767, -0.432756),
               new LocationItem("Moorgate" , LocationItemType.TUBE, 51.518518, -0.088217),
               new LocationItem("Morden" , LocationItemType.TUBE, 51.402224130, -0.194599126),
               new LocationItem("Mornington Crescent" , LocationItemType.TUBE, 51.534270, -0.139010),
               new LocationItem("Neasden" , LocationItemType.TUBE, 51.554004, -0.249642),
               new LocationItem("New Cross" , LocationItemType.TUBE, 51.476338, -0.032141),
               new LocationItem("New Cross Gate" , LocationItemType.TUBE, 51.474978, -0.040352),
               new LocationItem("Newbury Park" , LocationItemType.TUBE, 51.575371, 0.090585),
               new LocationItem("North Acton" , LocationItemType.TUBE, 51.523401, -0.259749),
               new LocationItem("North Ealing" , LocationItemType.TUBE, 51.517596, -0.289127),
               new LocationItem("North Greenwich" , LocationItemType.TUBE, 51.500560, 0.003600),
               new LocationItem("North Harrow" , LocationItemType.TUBE, 51.584896, -0.362180),
               new LocationItem("North Wembley" , LocationItemType.TUBE, 51.562821, -0.304239),
               new LocationItem("Northfields" , LocationItemType.TUBE, 51.499326, -0.314423),
               new LocationItem("Northolt" , LocationItemType.TUBE, 51.548054, -0.368257),
               new LocationItem("Northolt" , LocationItemType.TUBE, 51.548112, -0.368261),
               new LocationItem("Northwick Park" , LocationItemType.TUBE, 51.578683, -0.318171),
               new LocationItem("Northwood" , LocationItemType.TUBE, 51.611290, -0.423716),
               new LocationItem("Northwood Hills" , LocationItemType.TUBE, 51.600617, -0.409456),
               new LocationItem("Notting Hill Gate" , LocationItemType.TUBE, 51.509028, -0.1962847),
               new LocationItem("Oakwood" , LocationItemType.TUBE, 51.647716, -0.132011),
               new LocationItem("Old Street" , LocationItemType.TUBE, 51.526180, -0.087510),
               new LocationItem("Osterley" , LocationItemType.TUBE, 51.480943, -0.351947),
               new LocationItem("Oval" , LocationItemType.TUBE, 51.481961, -0.112562),
               new LocationItem("Oxford Circus" , LocationItemType.TUBE, 51.515230, -0.141812),
               new LocationItem("Paddington" , LocationItemType.TUBE, 51.515489, -0.175617),
               new LocationItem("Paddington (H&C Line)" , LocationItemType.TUBE, 51.515489, -0.175617),
               new LocationItem("Park Royal" , LocationItemType.TUBE, 51.527066, -0.284403),
               new LocationItem("Parsons Green" , LocationItemType.TUBE, 51.475386, -0.200811),
               new LocationItem("Perivale" , LocationItemType.TUBE, 51.536673, -0.323910),
               new LocationItem("Piccadilly Circus" , LocationItemType.TUBE, 51.510117, -0.134015),
               new LocationItem("Pimlico" , LocationItemType.TUBE, 51.489204, -0.133608),
               new LocationItem("Pinner" , LocationItemType.TUBE, 51.592939, -0.380815),
               new LocationItem("Plaistow" , LocationItemType.TUBE, 51.531248, 0.018017),
               new LocationItem("Preston Road" , LocationItemType.TUBE, 51.571966, -0.294845),
               new LocationItem("Putney Bridge" , LocationItemType.TUBE, 51.467953, -0.209032),
               new LocationItem("Queen's Park" , LocationItemType.TUBE, 51.534158, -0.204528),
               new LocationItem("Queensbury" , LocationItemType.TUBE, 51.594435, -0.285505),
               new LocationItem("Queensway" , LocationItemType.TUBE, 51.510360, -0.187306),
               new LocationItem("Ravenscourt Park" , LocationItemType.TUBE, 51.494054, -0.236552),
               new LocationItem("Rayners Lane" , LocationItemType.TUBE, 51.575086, -0.370773),
               new LocationItem("Redbridge" , LocationItemType.TUBE, 51.576406, 0.045539),
               new LocationItem("Regent's Park" , LocationItemType.TUBE, 51.523610, -0.146643),
               new LocationItem("Richmond" , LocationItemType.TUBE, 51.463332, -0.301884),
               new LocationItem("Richmond" , LocationItemType.TUBE, 51.463291, -0.301883),
               new LocationItem("Rickmansworth" , LocationItemType.TUBE, 51.640412, -0.473609),
               new LocationItem("Roding Valley" , LocationItemType.TUBE, 51.617212, 0.043799),
               new LocationItem("Rotherhithe" , LocationItemType.TUBE, 51.500791, -0.051889),
               new LocationItem("Royal Oak" , LocationItemType.TUBE, 51.519133, -0.188720),
               new LocationItem("Ruislip" , LocationItemType.TUBE, 51.571594, -0.421414),
               new LocationItem("Ruislip Gardens" , LocationItemType.TUBE, 51.560672, -0.411162),
               new LocationItem("Ruislip Manor" , LocationItemType.TUBE, 51.573136, -0.412789),
               new LocationItem("Russell Square" , LocationItemType.TUBE, 51.523195, -0.124273),
               new LocationItem("St.James's Park" , LocationItemType.TUBE, 51.499636, -0.133213),
               new LocationItem("Seven Sisters" , LocationItemType.TUBE, 51.583640, -0.072395),
               new LocationItem("Shadwell" , LocationItemType.TUBE, 51.511150, -0.056930),
               new LocationItem("Shepherd's Bush" , LocationItemType.TUBE, 51.504538, -0.218478),
               new LocationItem("Shepherd's Bush Market" , LocationItemType.TUBE, 51.505618, -0.226302),
               new LocationItem("Sloane Square" , LocationItemType.TUBE, 51.492396, -0.156561),
               new LocationItem("Snaresbrook" , LocationItemType.TUBE, 51.581032, 0.021459),
               new LocationItem("South Acton" , LocationItemType.TUBE, 51.499235, -0.270429),
               new LocationItem("South Ealing" , LocationItemType.TUBE, 51.501322, -0.306802),
               new LocationItem("South Harrow" , LocationItemType.TUBE, 51.564823, -0.352620),
               new LocationItem("South Kensington" , LocationItemType.TUBE, 51.493944, -0.174068),
               new LocationItem("South Kenton" , LocationItemType.TUBE, 51.570778, -0.308265),
               new LocationItem("South Ruislip" , LocationItemType.TUBE, 51.556494, -0.398712),
               new LocationItem("South Wimbledon" , LocationItemType.TUBE, 51.415430483, -0.192262754),
               new LocationItem("South Woodford" , LocationItemType.TUBE, 51.592049, 0.027311),
               new LocationItem("Southfields" , LocationItemType.TUBE, 51.444941, -0.206466),
               new LocationItem("Southgate" , LocationItemType.TUBE, 51.632400, -0.127650),
               new LocationItem("Southwark" , LocationItemType.TUBE, 51.503840, -0.104780),
               new LocationItem("St.John's Wood" , LocationItemType.TUBE, 51.534580, -0.174170),
               new LocationItem("St.Paul's" , LocationItemType.TUBE, 51.514958, -0.097564),
               new LocationItem("Stamford Brook" , LocationItemType.TUBE, 51.494774, -0.245076),
               new LocationItem("Stanmore" , LocationItemType.TUBE, 51.619753, -0.303130),
               new LocationItem("Stepney Green" , LocationItemType.TUBE, 51.521884, -0.046546),
               new LocationItem("Stockwell" , LocationItemType.TUBE, 51.472240, -0.122700),
               new LocationItem("Stonebridge Park" , LocationItemType.TUBE, 51.544031, -0.275326),
               new LocationItem("Stratford" , LocationItemType.TUBE, 51.541146, -0.002675),
               new LocationItem("Sudbury Hill" , LocationItemType.TUBE, 51.556998, -0.335949),
               new LocationItem("Sudbury Town" , LocationItemType.TUBE, 51.550975, -0.315508),
               new LocationItem("Surrey Quays" , LocationItemType.TUBE, 51.493485, -0.047828),
               new LocationItem("Swiss Cottage" , LocationItemType.TUBE, 51.543330, -0.174360),
               new LocationItem("Temple" , LocationItemType.TUBE, 51.511114, -0.113603),
               new LocationItem("Theydon Bois" , LocationItemType.TUBE, 51.671778, 0.103032),
               new LocationItem("Tooting Bec" , LocationItemType.TUBE, 51.435789710, -0.159635693),
               new LocationItem("Tooting Broadway" , LocationItemType.TUBE, 51.427800080, -0.167910811),
               new LocationItem("Tottenham Court Road" , LocationItemType.TUBE, 51.516287, -0.130596),
               new LocationItem("Tottenham Hale" , LocationItemType.TUBE, 51.587949, -0.060364),
               new LocationItem("Totteridge & Whetstone" , LocationItemType.TUBE, 51.630220, -0.179170),
               new LocationItem("Tower Hill" , LocationItemType.TUBE, 51.510012, -0.076498),
               new LocationItem("Tufnell Park" , LocationItemType.TUBE, 51.556630, -0.138130),
               new LocationItem("Turnham Green" , LocationItemType.TUBE, 51.495265, -0.255120),
               new LocationItem("Turnpike Lane" , LocationItemType.TUBE, 51.590310, -0.103080),
               new LocationItem("Upminster" , LocationItemType.TUBE, 51.559050, 0.250489),
               new LocationItem("Upminster Bridge" , LocationItemType.TUBE, 51.558942, 0.235798),
               new LocationItem("Upney" , LocationItemType.TUBE, 51.538453, 0.101618),
               new LocationItem("Upton Park" , LocationItemType.TUBE, 51.535354, 0.035358),
               new LocationItem("Uxbridge" , LocationItemType.TUBE, 51.546116, -0.478913),
               new LocationItem("Vauxhall" , LocationItemType.TUBE, 51.486030, -0.123690),
               new LocationItem("Victoria" , LocationItemType.TUBE, 51.495860, -0.144003),
               new LocationItem("Walthamstow Central" , LocationItemType.TUBE, 51.583070, -0.019964),
               new LocationItem("Wanstead" , LocationItemType.TUBE, 51.575629, 0.028505),
               new LocationItem("Wapping" , LocationItemType.TUBE, 51.504453, -0.056043),
               new LocationItem("Warren Street" , LocationItemType.TUBE, 51.524545, -0.138052),
               new LocationItem("Warwick Avenue" , LocationItemType.TUBE, 51.523326, -0.183581),
               new LocationItem("Waterloo" , LocationItemType.TUBE, 51.503140, -0.111174),
               new LocationItem("Watford" , LocationItemType.TUBE, 51.657534, -0.417129),
               new LocationItem("Wembley Central" , LocationItemType.TUBE, 51.552213, -0.296736),
               new LocationItem("Wembley Park" , LocationItemType.TUBE, 51.563293, -0.279140),
               new LocationItem("West Acton" , LocationItemType.TUBE, 51.517886, -0.281114),
               new LocationItem("West Brompton" , LocationItemType.TUBE, 51.487398, -0.195692),
               new LocationItem("West Finchley" , LocationItemType.TUBE, 51.609614, -0.188697),
               new LocationItem("West Ham" , LocationItemType.TUBE, 51.527872, 0.005141),
               new LocationItem("West Hampstead" , LocationItemType.TUBE, 51.546753, -0.191052),
               new LocationItem("West Hampstead" , LocationItemType.TUBE, 51.547508, -0.191155),
               new LocationItem("West Harrow" , LocationItemType.TUBE, 51.579886, -0.352853),
               new LocationItem("West Kensington" , LocationItemType.TUBE, 51.490542, -0.206568),
               new LocationItem("West Ruislip" , LocationItemType.TUBE, 51.569740, -0.437816),
               new LocationItem("Westbourne Park" , LocationItemType.TUBE, 51.520992, -0.200685),
               new LocationItem("Westminster" , LocationItemType.TUBE, 51.501078, -0.124852),
               new LocationItem("White City" , LocationItemType.TUBE, 51.511928, -0.224669),
               new LocationItem("Whitechapel" , LocationItemType.TUBE, 51.519358, -0.059590),
               new LocationItem("Willesden Green" , LocationItemType.TUBE, 51.549190, -0.221060),
               new LocationItem("Willesden Junction" , LocationItemType.TUBE, 51.532219, -0.245112),
               new LocationItem("Wimbledon" , LocationItemType.TUBE, 51.421261, -0.206797),
               new LocationItem("Wimbledon Park" , LocationItemType.TUBE, 51.434615, -0.199626),
               new LocationItem("Wood Green" , LocationItemType.TUBE, 51.597329, -0.109811),
               new LocationItem("Woodford" , LocationItemType.TUBE, 51.607296, 0.034074),
               new LocationItem("Woodside Park" , LocationItemType.TUBE, 51.618030, -0.185671),
               new LocationItem("All Saints" , LocationItemType.TUBE, 51.511097, -0.013112),
               new LocationItem("Bank" , LocationItemType.TUBE, 51.513003, -0.088341),
               new LocationItem("Beckton" , LocationItemType.TUBE, 51.514324, 0.060906),
               new LocationItem("Beckton Park" , LocationItemType.TUBE, 51.509141, 0.055001),
               new LocationItem("Blackwall" , LocationItemType.TUBE, 51.508065, -0.007123),
               new LocationItem("Bow Church" , LocationItemType.TUBE, 51.527872, -0.020943),
               new LocationItem("Canary Wharf" , LocationItemType.TUBE, 51.504649, -0.020768),
               new LocationItem("Canning Town" , LocationItemType.TUBE, 51.514895, 0.008144),
               new LocationItem("Crossharbour" , LocationItemType.TUBE, 51.496293, -0.014291),
               new LocationItem("Custom House" , LocationItemType.TUBE, 51.509909, 0.026642),
               new LocationItem("Cutty Sark" , LocationItemType.TUBE, 51.481678, -0.010801),
               new LocationItem("Cyprus" , LocationItemType.TUBE, 51.508833, 0.064026),
               new LocationItem("Deptford Bridge" , LocationItemType.TUBE, 51.474001, -0.022137),
               new LocationItem("Devons Road" , LocationItemType.TUBE, 51.522600, -0.017455),
               new LocationItem("East India" , LocationItemType.TUBE, 51.509266, -0.002201),
               new LocationItem("Elverson Road" , LocationItemType.TUBE, 51.468462, -0.015978),
               new LocationItem("Gallions Reach" , LocationItemType.TUBE, 51.508767, 0.071692),
               new LocationItem("Greenwich" , LocationItemType.TUBE, 51.477854, -0.015571),
               new LocationItem("Heron Quays" , LocationItemType.TUBE, 51.503343, -0.021204),
               new LocationItem("Island Gardens" , LocationItemType.TUBE, 51.487921, -0.010261),
               new LocationItem("King George V" , LocationItemType.TUBE, 51.501779, 0.063014),
               new LocationItem("Lewisham" , LocationItemType.TUBE, 51.465568, -0.013767),
               new LocationItem("Lewisham" , LocationItemType.TUBE, 51.464673, -0.012801),
               new LocationItem("Limehouse" , LocationItemType.TUBE, 51.512269, -0.038942),
               new LocationItem("London City Airport" , LocationItemType.TUBE, 51.503190, 0.048640),
               new LocationItem("Mudchute" , LocationItemType.TUBE, 51.491024, -0.014768),
               new LocationItem("Pontoon Dock" , LocationItemType.TUBE, 51.502050, 0.033080),
               new LocationItem("Poplar" , LocationItemType.TUBE, 51.507909, -0.017770),
               new LocationItem("Prince Regent" , LocationItemType.TUBE, 51.509660, 0.034541),
               new LocationItem("Pudding Mill Lane" , LocationItemType.TUBE, 51.533983, -0.013026),
               new LocationItem("Royal Albert" , LocationItemType.TUBE, 51.508306, 0.045873),
               new LocationItem("Royal Victoria" , LocationItemType.TUBE, 51.509426, 0.018235),
               new LocationItem("Shadwell" , LocationItemType.TUBE, 51.511654, -0.056426),
               new LocationItem("Shadwell" , LocationItemType.TUBE, 51.511653, -0.056407),
               new LocationItem("South Quay" , LocationItemType.TUBE, 51.500041, -0.015641),
               new LocationItem("Stratford" , LocationItemType.TUBE, 51.541509, -0.002542),
               new LocationItem("Tower Gateway" , LocationItemType.TUBE, 51.510349, -0.074757),
               new LocationItem("Westferry" , LocationItemType.TUBE, 51.509272, -0.026536),
               new LocationItem("West India Quay" , LocationItemType.TUBE, 51.506929, -0.020726),
               new LocationItem("West Silvertown" , LocationItemType.TUBE, 51.502954, 0.022431)
        };
             

        /// <summary>
        /// Inserted into the Cuisine table by initDatabasesAsync only when that table is empty.
        /// Each Id becomes the row's primary key.
        /// </summary>
        private static Cuisine[] CUISINE = new[]
        {
           new Cuisine("Fish & seafood", 110),
           new Cuisine("Italian", 119),
           new Cuisine("French", 111),
           new Cuisine("East & Cent. European", 109),
           new Cuisine("Pizza", 206),
           new Cuisine("British, Modern", 105),
           new Cuisine("Indian", 609),
           new Cuisine("Vegetarian", 130),
           new Cuisine("Afternoon tea", 201),
           new Cuisine("Spanish", 127),
           new Cuisine("Japanese", 612),
           new Cuisine("Sandwiches, cakes, etc", 207),
           new Cuisine("International", 117),
           new Cuisine("Burgers, etc", 202),
           new Cuisine("British, Traditional", 106),
           new Cuisine("Portuguese", 123),
           new Cuisine("Steaks & grills", 128),
           new Cuisine("Mexican/TexMex", 305),
           new Cuisine("Turkish", 508),
           new Cuisine("Thai", 622),
           new Cuisine("Chinese", 604),
           new Cuisine("Fish & chips", 204),
           new Cuisine("Argentinian", 301),
           new Cuisine("Mediterranean", 120),
           new Cuisine("BBQ", 211),
           new Cuisine("Pan-Asian", 619),
           new Cuisine("Korean", 615),
           new Cuisine("Greek", 115),
           new Cuisine("Lebanese", 504),
           new Cuisine("Pakistani", 618),
           new Cuisine("Indian, Southern", 610),
           new Cuisine("Belgian", 104),
           new Cuisine("Danish", 108),
           new Cuisine("Chicken", 210),
           new Cuisine("Australian", 103),
           new Cuisine("Fusion", 112),
           new Cuisine("American", 102),
           new Cuisine("Vietnamese", 623),
           new Cuisine("Middle Eastern", 505),
           new Cuisine("Chinese, Dim sum", 605),
           new Cuisine("Salads", 209),
           new Cuisine("Peruvian", 306),
           new Cuisine("South American", 307),
           new Cuisine("Crêpes", 203),
           new Cuisine("Taiwanese", 624),
           new Cuisine("Persian", 506),
           new Cuisine("Irish", 118),
           new Cuisine("Ethiopian", 402),
           new Cuisine("Game", 113),
           new Cuisine("Malaysian", 616),
           new Cuisine("Organic", 121),
           new Cuisine("Scottish", 126),
           new Cuisine("Polish", 122),
           new Cuisine("North African", 404),
           new Cuisine("South African", 405),
           new Cuisine("Filipino", 606),
           new Cuisine("Soup", 208),
           new Cuisine("Russian", 124),
           new Cuisine("Ice cream", 205),
           new Cuisine("Moroccan", 403),
           new Cuisine("Tunisian", 407),
           new Cuisine("Syrian", 507),
           new Cuisine("Scandinavian", 125),
           new Cuisine("Israeli", 502),
           new Cuisine("Afro-Caribbean", 401),
           new Cuisine("Swiss", 129),
           new Cuisine("Hungarian", 116),
           new Cuisine("Kosher", 503),
           new Cuisine("Brazilian", 302),
           new Cuisine("Burmese", 603),
           new Cuisine("Egyptian", 501),
           new Cuisine("Cajun/creole", 303),
           new Cuisine("Georgian", 608),
           new Cuisine("Afghani", 601),
           new Cuisine("Cuban", 304),
           new Cuisine("French-Vietnamese", 607),
           new Cuisine("Indonesian", 611),
           new Cuisine("Sudanese", 406),
           new Cuisine("Azerbaijani", 602),
           new Cuisine("Japanese, Teppan-yaki", 613),
           new Cuisine("Kazakhstani", 614),
           new Cuisine("Mauritian", 617)
        };

        //load data from asset
        private static int insertRestaurantsIntoDB(JalnevoAPI.SyncAction act, SQLiteConnection db, JalnevoAPI.RestaurantsResponse.RootObject rt, ProgressBar prbar, int nstart,int nmax, bool find = false)
        {
            // Counts the records handled: updated closed rows plus open rows that were inserted or
            // updated. A record that throws, or whose coordinates do not parse, is not counted.
            int nrs = 0;

           // Starts from the stored last-sync time for this action, so the saved time can only
           // move forward, even when the batch holds only older records.
           long  lastupdatedtime = JalnevoHelper.ToUnixTimeSeconds(AppHelper.getLastSyncdSetting(act));
            // With a null response nothing is processed, but the stored time below is still
            // written back unchanged.
            if (rt != null)
            {
                int npc = -1;

                // Each record is wrapped in its own try block, so one bad record is logged and
                // skipped without stopping the rest of the batch.
                foreach (var br in rt.restaurants.restaurant)
                {
                    try
                    {
                        // Keeps the newest updated stamp seen, including stamps from records later
                        // skipped as closed. For example, with stored 1000 and records at 900,
                        // 1500 and 1200, the value ends at 1500.
                        if (br.updated > lastupdatedtime)
                            lastupdatedtime = br.updated;

                        // Only the bundled load passes a progress bar. The sync passes null with
                        // nstart and nmax set to -1, so this block is skipped there.
                        if (prbar != null)
                        {
                            nstart++;
                            // nstart is a local copy, so progress runs from the chunk's starting
                            // line, not from the caller's running total. For example, nstart 250
                            // of nmax 1000 gives 25, which is a multiple of 5 and different from
                            // the last value, so the bar is set to 0.25.
                            int npc2 = (int)(((double)nstart / nmax) * 100.0);
                            if (npc2 != npc && (npc2 % 5) == 0)
                            {
                                Device.BeginInvokeOnMainThread(() => { prbar.Progress = npc2 /100.0 ; });
                                npc = npc2;
                            }
                        }

                        // Records with any status other than Open are never inserted. If a row
                        // already exists, only its Status is changed, which hides it from every
                        // search because the queries require Status 1.
                        if (br.status != (int)JalnevoAPI.RestaurantsResponse.STATUS.Open) //only process open
                        {
                            // RestaurantByRestId opens its own connection to the same file,
                            // separate from db.
                            var rst = RestaurantByRestId(br.id);
                            if (rst != null)
                            {
                                rst.Status = br.status;
                                db.Update(rst);
                            }

                            nrs++;
                            continue;
                        }


                        // en-GB parsing expects a dot as the decimal separator, so "51.5" is read
                        // the same way whatever the device's own culture is.
                        CultureInfo ct = CultureInfo.CreateSpecificCulture("en-GB");
                        double tlng, tlat;
                        // An open record whose latitude or longitude does not parse is skipped
                        // without being stored or counted.
                        if (double.TryParse(br.address.latitude, NumberStyles.Float, ct, out tlat) && double.TryParse(br.address.longitude, NumberStyles.Float, ct, out tlng))
                        {
                            bool bnew = false;
                            // Left null when find is false, so the record is treated as new below.
                            DataHelper.Restaurant rst = null;
                            // When find is false (a bundled load into an empty table) every record
                            // is inserted as a new row without a lookup.
                            if (find)
                                rst = RestaurantByRestId(br.id);
                            if (rst == null)
                            {
                                bnew = true;
                                rst = new DataHelper.Restaurant();
                            }
                            // Every field below is overwritten on both new and existing rows, so
                            // the service record replaces what was stored.
                            rst.Status = br.status;
                            rst.RestId = br.id;
                            rst.Name = br.name;
                            rst.Address = br.address.address;
                            rst.Postcode = br.address.postcode;
                            rst.Location = br.address.location;
                            rst.Latitude = tlat;
                            rst.Longitude = tlng;

                            rst.LastUpdated = JalnevoHelper.FromUnixTimeSeconds(br.updated);
                            rst.Cuisine = br.cuisine;
                            int tcusine;
                            // A failed parse leaves tcusine at 0, which is stored as the
                            // CuisineId.
                            int.TryParse(br.cuisineid, out tcusine);
                            rst.CuisineId = tcusine;
                            rst.Strapline = br.strapline; 
                            if (!string.IsNullOrEmpty(br.strapline))
                                rst.Strapline = br.strapline;
                            // Only a non-zero partner is copied. A record without booking data
                            // leaves any earlier booking values on an existing row unchanged.
                            if (br.booking != null && br.booking.partner != 0)
                            {
                                rst.BookingPartner = br.booking.partner;
                                rst.BookingId = br.booking.id;
                            }
                            rst.IsAdvertiser = br.jalnevoadvertiser == 1; //advertiser flag

                            //check  club offer
                            rst.ClubOfferDescription = null;
                            rst.ClubOfferContact = null;
                            rst.HasClubOffer = false;
                            // Only the first offer in the list is stored. With no offers the
                            // description, contact and HasClubOffer are cleared above, while
                            // ClubOfferTerms keeps its earlier value.
                            if (br.club != null && br.club.offers != null && br.club.offers.offer != null && br.club.offers.offer.Count > 0)
                            {
                                var oi = br.club.offers.offer[0];
                                rst.ClubOfferDescription = oi.description;
                                rst.ClubOfferContact = oi.contact;
                                rst.ClubOfferTerms = oi.terms;

                                // The flag follows the description text, not the mere presence of
                                // an offer, so an offer with an empty description leaves
                                // HasClubOffer false.
                                rst.HasClubOffer = !string.IsNullOrEmpty(rst.ClubOfferDescription);
                            }

                            // The full record is kept so that details not copied into columns,
                            // such as every image, can be read back later by getRestaurantImages.
                            rst.Response = JsonConvert.SerializeObject(br);
                            // Only the first image's thumbnail goes into the Image column. A
                            // record without images keeps any earlier value on an existing row.
                            if (br.images != null && br.images.image != null && br.images.image.Count > 0)
                            {
                                rst.Image = br.images.image[0].thumbnail;
                            }

                            // Surveys are read in list order, so earlier surveys win. Price comes
                            // from the first survey whose price parses, and ratings come from the
                            // first survey where all three ratings parse.
                            if (br.surveys != null && br.surveys.survey != null && br.surveys.survey.Count > 0)
                            {
                                bool fprice = false;
                                foreach (JalnevoAPI.RestaurantsResponse.Survey sv in br.surveys.survey)
                                {
                                    int nprice;
                                    // fprice makes sure a later survey cannot overwrite a price
                                    // already taken.
                                    if (!fprice && int.TryParse(sv.price, out nprice))
                                    {
                                        rst.Price = nprice;
                                        fprice = true;
                                    }
                                    ushort nf;
                                    ushort ns;
                                    ushort na;
                                    // The break also ends the price search, so a price can come
                                    // only from this survey or an earlier one. For example, if the
                                    // first survey has ratings but no price and the second has a
                                    // price, Price is not set from the second.
                                    if (ushort.TryParse(sv.f, out nf) && ushort.TryParse(sv.a, out na) && ushort.TryParse(sv.s, out ns)) //if find in a year
                                    {
                                        rst.Year = sv.year;
                                        rst.Food = nf;
                                        rst.Service = ns;
                                        rst.Ambience = na;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // -1 marks a record with no price data, so the Price>0 filter
                                // clause leaves it out of price-limited searches.
                                rst.Price = -1;
                                rst.Year = 0;
                                rst.Food = 0;
                                rst.Service = 0;
                                rst.Ambience = 0;
                            }
                        
                            // Insert lets SQLite assign Id. Update needs the Id that was loaded
                            // with the existing row.
                            if (bnew)
                                db.Insert(rst);
                            else
                                db.Update(rst);
                            nrs++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors go to the console only, and the record is not counted.
                        Console.Write("insertRestaurantsIntoDB ex=" + ex.Message);
                    }
                }
            }

            // Stored even when nothing newer was seen. The next sync passes this time as its
            // start, so only records stamped later than it are requested.
            AppHelper.setLastSyncdSetting(act, JalnevoHelper.FromUnixTimeSeconds(lastupdatedtime));
            return nrs;
        }

        /// <summary>
        /// Wraps the joined lines from the bundled file in a response envelope, so the parser used
        /// for service replies can read them. The result is then stored under NEW_RESTAURANTS.
        /// </summary>
        private static void loadRestaurantChunk(SQLiteConnection db, ProgressBar prbar, int nstart, int nmax, string jsrsts, bool find)
        {
            // The status and total values in this envelope exist only to make the JSON complete.
            // insertRestaurantsIntoDB does not read the total.
            string jsonstt = "{\"status\":1,\"total\":\"100\",\"restaurants\":{\"restaurant\" :[";

            string jsonend = "]}}";

            // The joined lines are placed between the square brackets as is, so each line's text
            // has to supply the separating commas for the result to parse as one array.
            jsrsts = jsonstt + jsrsts + jsonend;
            // If parsing yields null, insertRestaurantsIntoDB stores nothing, but it still writes
            // the last-sync time back.
            var rt = JalnevoAPI.getRestaurants(jsrsts);
            insertRestaurantsIntoDB(JalnevoAPI.SyncAction.NEW_RESTAURANTS, db, rt, prbar, nstart,nmax, find);
        }

        /// <summary>
        /// Loads the bundled file one line per entry. nskip is the number of rows already in the
        /// table: when a load stopped part way, the file is read again from the start and rows
        /// already stored are found by RestId and updated, not added twice.
        /// </summary>
        private static void loadRestaurantsFromFileIntoDB(SQLiteConnection db, int nskip, ProgressBar prbar)
        {
            string[] lines;
            // Reads the restaurant file from the app's Android assets in one piece, which puts the
            // whole file in memory before it is split.
            using (StreamReader r = new StreamReader(Android.App.Application.Context.Assets.Open("data/rest.json")))
            {
                string jsonstr = r.ReadToEnd();
                
                // Splitting on both '\r' and '\n' turns each "\r\n" ending into an extra empty
                // entry. Empty entries add nothing to a chunk but are counted in nmax, which
                // lowers the progress percentage.
                lines = jsonstr.Split(new char[]{'\r', '\n'});
            }

            // Used both as the progress total and as the limit compared with nskip.
            int nmax = lines.Count();

            // When the table already has at least as many rows as the file has entries, the file
            // is not read at all.
            if (nskip < nmax)
            {
                int npos = 0;
                string srst = string.Empty;
                // Lines are batched so a chunk is flushed on every line index that is a multiple
                // of 100. For example, the first chunk holds lines 0 to 100, and later ones hold
                // lines 101 to 200, and so on.
                for (int n = 0; n < nmax; n++)
                {
                    // Lines are joined with no separator added.
                    srst += lines[n];

                    // n > 0 stops the first line from being flushed on its own.
                    if (n > 0 && (n % 100) == 0)
                    {
                        // find is true whenever any rows already exist, so a resumed load looks up
                        // each record by RestId. An empty table skips the lookups.
                        loadRestaurantChunk(db, prbar, npos, nmax, srst, nskip > 0);
                        srst = string.Empty;
                        // The next chunk's progress counting starts from this line index.
                        npos = n; //last read pos
                    }
                }

                //remains
                if (!string.IsNullOrEmpty(srst))
                    loadRestaurantChunk(db, prbar, npos, nmax, srst, nskip > 0);
            }
        }

        /// <summary>
        /// The database sits in the local application data folder, so every connection here opens
        /// the same file.
        /// </summary>
        private static string getDatabaseFullFilename(string dbfnm)
        {
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            return Path.Combine(documentsPath, dbfnm);
        }

        /// <summary>
        /// Images go under the documents folder in "data/Images". This method only builds the path
        /// and does not create the folder.
        /// </summary>
        private static string getDownloadImagePath()
        {
            var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            return Path.Combine(documentsPath, DOWNLOAD_FOLDER + "/" + IMAGES_FOLDER);
        }


        /// <summary>
        /// One folder per restaurant, named by its RestId. An empty RestId would give the images
        /// folder itself.
        /// </summary>
        public static string getDownloadImageRestaurantPath(Restaurant rst)
        {
            return getDownloadImagePath() + "/" + rst.RestId;
        }

        /// <summary>
        /// Runs only while AppHelper.isDatabaseLoaded is false, so after one successful load later
        /// calls do nothing, including the purchase restore.
        /// </summary>
        public async Task initDatabasesAsync(ProgressBar prbar)
        {
            //load database only first time
            if (!AppHelper.isDatabaseLoaded)
            {
                SQLiteConnection db = null;
                try
                {
                    // The connection stays open across the bundled load and both seed steps, and
                    // the finally block closes it.
                    db = new SQLiteConnection(getDatabaseFullFilename(JALNEVO_DB));
                    // CreateTable adds a table only if it is missing, so a second run keeps the
                    // rows already loaded. The restaurant load that follows passes the current row
                    // count so a partial earlier load resumes with lookups.
                    db.CreateTable<DataHelper.Restaurant>();
                    db.CreateTable<DataHelper.LocationItem>();
                    db.CreateTable<DataHelper.Cuisine>();

                    //insert restaurants in database
                    loadRestaurantsFromFileIntoDB(db, db.Table<DataHelper.Restaurant>().Count(), prbar);

                    //insert location items in database
                    if (db.Table<DataHelper.LocationItem>().Count() == 0)
                    {
                        // Each station becomes one row, repeated names included.
                        foreach (var ag in TUBE_LOCATIONITEM)
                        {
                            db.Insert(ag);
                        }
                    }

                    // The Count check makes the seeding happen once, so changes to CUISINE do not
                    // reach a table that already has rows.
                    if (db.Table<DataHelper.Cuisine>().Count() == 0)
                    {
                        foreach (var c in CUISINE)
                        {
                            db.Insert(c);
                        }
                    }
                    // Set only when every step above succeeded, so a failed load runs again on
                    // the next start. The resync loop checks this flag before starting.
                    AppHelper.isDatabaseLoaded = true;
                }
                catch (Exception ex)
                {
                    // Logged and swallowed. The load flag stays false, so the next call repeats
                    // the whole load.
                    Logger.writeLog("Loading data ex=" + ex.Message);
                }
                finally
                {
                    // Runs on success and on failure, so the connection is closed before the sync
                    // settings are touched.
                    if (db != null)
                        db.Close();

                }
                // Copies the newest time from the bundled load to the closed-restaurant action, so
                // both syncs start from that point. This line also runs after a failed load.
                AppHelper.setLastSyncdSetting(JalnevoAPI.SyncAction.CLOSED_RESTAURANTS, AppHelper.getLastSyncdSetting(JalnevoAPI.SyncAction.NEW_RESTAURANTS));

                // Any failure while restoring purchases is ignored, so it cannot stop the database
                // start-up from finishing.
                try
                {
                //On app shutdown/startup restore all purchased products
                await PurchaseHelper.RestorePurchases();
            } catch { }
            }
        }


        /// <summary>
        /// With bforce false the server is called only when the user is not yet marked verified.
        /// Nothing happens unless both an email and a password are stored.
        /// </summary>
        public async static Task verifyUser(bool bforce = true)
        {

            try { 
            // bforce defaults to true, so a call with no argument always checks again.
            if (bforce || !AppHelper.userVerifiedSetting)
            {
                if (!string.IsNullOrEmpty(AppHelper.userEmailSetting) && !string.IsNullOrEmpty(AppHelper.userPwdSetting))
                {
                    JalnevoAPI api = new JalnevoAPI();

                    var user = await api.getUserAsync(AppHelper.userEmailSetting, AppHelper.userPwdSetting);
                    // Settings are stored only for a reply that is both OK and verified. Any other
                    // reply leaves the existing settings as they are.
                    if (JalnevoAPI.UserResponse.isOK(user) && JalnevoAPI.UserResponse.isVerified(user))
                    {
                            JalnevoHelper.userSettings(user, AppHelper.userEmailSetting, AppHelper.userPwdSetting);
                    }
                }
            }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// async void, so callers cannot await it or see its errors. Every exception inside is
        /// caught here and ignored.
        /// </summary>
        public static async void resyncRestaurantData()
        {
            try { 

            DataHelper dt = new DataHelper();

                // Task.Run unwraps the async lambda, so this await waits until the settings
                // request and all writes are done.
                await Task.Run(async () =>
                {
                    await dt.loadRemoteSettings();
                });

            // The sync starts only after a successful first load. Without it, the sync could fill
            // the table before the bundled load, and the bundled load would then skip on its row
            // count.
            if (AppHelper.isDatabaseLoaded)
            {
                await Task.Run(async () =>
                {
                    return await dt.SyncRestaurantData();
                });
            }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Each key/value pair from the server is passed to AppHelper.setSetting in the order
        /// received. A null response or missing list is skipped without error.
        /// </summary>
        public async Task loadRemoteSettings()
        {
            JalnevoAPI api = new JalnevoAPI();
             JalnevoAPI.SettingsResponse.RootObject sto = null;

            sto = await api.getSettingsAsync();

            if (sto != null && sto.settings != null && sto.settings.setting != null)
            {
                foreach (var b in sto.settings.setting)
                {
                    AppHelper.setSetting(b.key,b.value);
                }
            }
        }

        /// <summary>
        /// Fetches changes for one action in pages of 100, starting at the stored last-sync time,
        /// and stores each page with lookups on. Returns the number of records handled across all
        /// pages.
        /// </summary>
        private async Task<int> processSyncRestaurantData(SQLiteConnection db, JalnevoAPI.SyncAction act)
        {
            int nrs = 0;

            JalnevoAPI api = new JalnevoAPI();
           
            int np = 0;
            // -1 means the page count is not yet known. It is set from the first reply.
            int totalpgs = -1;
            // The start time is the stored last-sync time. The service returns only records
            // stamped later than it.
            DateTime dtm = AppHelper.getLastSyncdSetting(act);

            // Ends when the page count is reached or the first reply reports no records.
            while(true)
            {
                JalnevoAPI.RestaurantsResponse.RootObject rest = null;

                // Example: a total of 250 gives 3 pages, so the calls use pages 0, 1 and 2, and
                // the loop ends once np reaches 3.
                if (totalpgs > -1 && np >= totalpgs)
                    break;

                // np++ advances the page for the next call. dtm is read once before the loop, so
                // every page is asked for with the same start time, even though each stored page
                // moves the saved time forward.
                rest = await api.getRestaurantsAsync(act, dtm, np++, 100);

                if (totalpgs == -1) //first time
                {
                    if (rest.total == 0)
                        break;

                    // Rounds up, so 200 gives 2 pages and 201 gives 3.
                    totalpgs = rest.total / 100;
                    if (rest.total % 100 != 0)
                        totalpgs++;
                 }
                // find is true because synced records may already exist. A null progress bar with
                // -1 values skips the progress updates.
                nrs += insertRestaurantsIntoDB(act, db, rest, null, -1, -1, true);
            }

            return nrs;

        }
 

        /// <summary>
        /// Runs a new-then-closed sync pass and waits ten minutes between passes. The loop ends
        /// only when a pass throws, so the returned count is that of the last finished pass.
        /// </summary>
        private async Task<int> SyncRestaurantData()
        {
            bool bwrk = true;
            int nrs = 0;

            while (bwrk)
            {
                // m_resyncing is a static flag, so a loop started by another DataHelper instance is
                // seen here. While that pass runs, this iteration only sleeps and checks again.
                if (!m_resyncing)
                {
                    m_resyncing = true;
                    // Each pass opens its own connection, which the finally block closes.
                    SQLiteConnection db = new SQLiteConnection(getDatabaseFullFilename(JALNEVO_DB));
                    try
                    {
                        // New restaurants are stored first, then closed ones, so a record that
                        // appears in both ends up with its closed status. The = resets the count
                        // on each pass.
                        nrs = await processSyncRestaurantData(db, JalnevoAPI.SyncAction.NEW_RESTAURANTS);
                        nrs += await processSyncRestaurantData(db, JalnevoAPI.SyncAction.CLOSED_RESTAURANTS);
                    }
                    catch (Exception ex)
                    {
                        Logger.writeLog("SyncRestaurantData error=" + ex.Message);
                        // Stops the loop after this pass. The finally block still clears the flag
                        // and closes the connection.
                        bwrk = false;
                    }
                    finally
                    {
                        // Cleared here so that an exception cannot leave the flag set and block
                        // later passes.
                        m_resyncing = false;

                        if (db != null)
                            db.Close();
                    }
                }
                
                // Blocks the thread running the loop for 600,000 ms, including when another
                // instance's pass is running and this one skipped its turn.
                Task.Delay(600000).Wait(); //10 mins
            }

            return nrs;
        }

        /// <summary>
        /// Builds one SQL query over open rows inside a latitude/longitude box around loc, with
        /// optional filter clauses added. The box is a rough pre-filter, and the caller then sorts
        /// by Distance and trims the results.
        /// </summary>
        private static List<Restaurant> getRestaurantsNearLocation(Location loc, double radius, Filter flt = null)
        {
            using SQLiteConnection db = new SQLiteConnection(getDatabaseFullFilename(JALNEVO_DB));

            // Response and the booking and club-offer text columns are not selected, so they are
            // null on the returned objects. Reload a row with RestaurantById or RestaurantByRestId
            // before calling getRestaurantImages.
            string qs = "SELECT Id,RestId, Status, Name,Address,Location,Postcode,Longitude, Latitude,Cuisine,CuisineId,Image,Year, Price,Food,Service,Ambience,Strapline, IsAdvertiser, HasClubOffer FROM Restaurant ";

            qs += "WHERE Status=1 ";

            MapSpan sps=null;
            // A span from the filter sets the box's size in degrees. Otherwise a span is built
            // from the radius in miles around loc.
            if (flt.MapSpan != null)
                sps = flt.MapSpan;
            else
                sps = MapSpan.FromCenterAndRadius(new Position(loc.Latitude, loc.Longitude), Xamarin.Forms.Maps.Distance.FromMiles(radius));

            // The span's degree values cover its full height and width, so half of each is taken
            // on either side of the centre.
            double latDelt = sps.LatitudeDegrees / 2;
            double lngDelt = sps.LongitudeDegrees / 2;

            // Min and Max keep the bounds in the right order whatever the sign of the delta.
            var minLat= Math.Min(loc.Latitude - latDelt, loc.Latitude + latDelt);
            var maxLat = Math.Max(loc.Latitude - latDelt, loc.Latitude + latDelt);
            var minLng = Math.Min(loc.Longitude - lngDelt, loc.Longitude + lngDelt);
            var maxLng = Math.Max(loc.Longitude - lngDelt, loc.Longitude + lngDelt);

            // Invariant culture keeps the decimal separator a dot in the SQL text on every device
            // locale.
            qs += string.Format(CultureInfo.InvariantCulture, "AND Latitude>={0} AND Latitude<={1} ", minLat, maxLat);
            qs += string.Format(CultureInfo.InvariantCulture, "AND Longitude>={0} AND Longitude<={1} ", minLng, maxLng);


            if (flt != null)
            {
                var qsf = new List<string>();
                // Rows with no survey have Price -1, and the extra Price>0 clause leaves them out
                // of an upper-limit search.
                if (flt.MinPrice == 0 && flt.MaxPrice != 0)
                {
                    qsf.Add(string.Format("Price<{0}", flt.MaxPrice));
                    qsf.Add("Price>0"); //can't include no info
                }

                // A lower price limit is strict, so a MinPrice of 45 keeps 46 and above but leaves
                // out 45 itself.
                if (flt.MinPrice != 0 && flt.MaxPrice == 0)
                {
                    qsf.Add(string.Format("Price>{0}", flt.MinPrice));
                }

                // The three rating limits are inclusive, so a MinFood of 4 keeps ratings 4 and 5.
                if (flt.MinFood != 0)
                {
                    qsf.Add(string.Format("Food>={0}", flt.MinFood));
                }

                if (flt.MinService != 0)
                {
                    qsf.Add(string.Format("Service>={0}", flt.MinService));
                }

                if (flt.MinAmbience != 0)
                {
                    qsf.Add(string.Format("Ambience>={0}", flt.MinAmbience));
                }

                // Equality on the cuisine id. 0 means any cuisine.
                if (flt.CuisineId != 0)
                {
                    qsf.Add(string.Format("CuisineId={0}", flt.CuisineId));
                }  
                
                // Uses the stored flag, so only rows whose first offer has a description are kept.
                if (flt.ClubOffers)
                {
                    qsf.Add(string.Format("HasClubOffer=1"));
                }

                // Every condition is joined with AND after the Status and box clauses, so each one
                // narrows the result.
                for (int n = 0; n < qsf.Count; n++)
                {
                    qs += "AND " + qsf[n] + " ";
                }
            }

            // Results come back in database order. All ordering happens in
            // searchRestaurantsNearLocation.
            return db.Query<Restaurant>(qs);
        }

        /// <summary>
        /// Name search over open restaurants, using a bound LIKE parameter so the text is not
        /// placed into the SQL. A null or empty search returns every open restaurant, ordered by
        /// name.
        /// </summary>
        public static List<Restaurant> searchRestaurants(string stxt)
        {
            using SQLiteConnection db = new SQLiteConnection(getDatabaseFullFilename(JALNEVO_DB));

            string qs = "SELECT * FROM Restaurant ";
            var args = new List<object>();

            qs += "WHERE Status=1 ";

            // The % on both sides matches the text anywhere in the name. SQLite's LIKE ignores
            // case for ASCII letters.
            if (!string.IsNullOrEmpty(stxt))
            {
                qs += "AND Name LIKE ? ";
                args.Add("%" + stxt + "%");
            }

            // The leading space keeps ORDER BY apart from the clause before it.
            qs += " ORDER BY Name";

            return db.Query<Restaurant>(qs, args.ToArray());
        }

        /// <summary>
        /// Prefix match on Location names, ordered by name. Returns null, not an empty list, when
        /// the text is null or empty.
        /// </summary>
        public static List<LocationItem> searchLocations(string stxt)
        {
            using SQLiteConnection db = new SQLiteConnection(getDatabaseFullFilename(JALNEVO_DB));

            List<LocationItem> subd=null;

            // Empty text skips the query, and callers get the null set above.
            if (!string.IsNullOrEmpty(stxt))
            {
                string qs = "SELECT Name, Latitude, Longitude, LocationType FROM Location ";

                qs += "WHERE Name LIKE ? ";

                qs += " ORDER BY Name";


               // Only the trailing % is added, so "Bak" finds "Baker Street" but not "Abakan". The
               // text is passed as a parameter.
               subd = db.Query<LocationItem>(qs, stxt + "%");
            }
            // Null for empty input, otherwise a list that may be empty.
            return subd;
        }

        /// <summary>
        /// Returns every cuisine row sorted by name. The list is empty until initDatabasesAsync has
        /// seeded the table.
        /// </summary>
        public static List<Cuisine> allCuisines()
            {
            using SQLiteConnection db = new SQLiteConnection(getDatabaseFullFilename(JALNEVO_DB));

            return  db.Query<Cuisine>("SELECT * FROM Cuisine ORDER By Name");

        }

        /// <summary>
        /// Straight-line distance in degrees of latitude and longitude, scaled by 100.
        /// searchRestaurantsNearLocation compares the result directly with its radius value.
        /// </summary>
        private static double Distance(Location l1, Restaurant rst)
        {
            // Example: differences of 0.01 in both latitude and longitude give sqrt(0.0002) ≈
            // 0.01414, times 100 ≈ 1.414.
            return (Math.Sqrt(Math.Pow(l1.Latitude - rst.Latitude, 2) + Math.Pow(l1.Longitude - rst.Longitude, 2))) * 100;
        }

        /// <summary>
        /// Returns open restaurants near loc, nearest first unless another SortBy is chosen, and
        /// sets totalrestcount. Returns null when loc is null or an exception occurs.
        /// </summary>
        public static List<Restaurant> searchRestaurantsNearLocation(Location loc , Filter flt, out int totalrestcount, int nmax)
        {
            List <Restaurant> lrets = null;

            totalrestcount = 0;
            try
            {
                using SQLiteConnection db = new SQLiteConnection(getDatabaseFullFilename(JALNEVO_DB));
                List<Restaurant> mysrch = null;

                // Starts small and grows below unless the filter fixes the radius.
                double rad = RADIUS_RANGE_MILES;

                // A fixed radius means one query and no limit on the number of results.
                bool bfixrad = flt.Radius > 0 ;
                if (bfixrad)
                    rad = flt.Radius;

                // A null loc skips the search, leaving the null result and a count of 0.
                if (loc != null)
                {
                    IEnumerable<Restaurant> isort;
                    // Each turn runs a fresh database query at the current radius. Tripling from
                    // 0.5 reaches the 30 limit after four steps, so the loop runs at most five
                    // queries.
                    for (; ; )
                    {
                        //get restaurant withing radius
                        mysrch = getRestaurantsNearLocation(loc, rad, flt);

                        // A map search or a fixed radius ends after one query. Otherwise the rows
                        // are filtered by distance once the box holds at least nmax rows or the
                        // radius has reached its maximum, and until then the radius just grows.
                        if (flt.MapSpan != null || bfixrad || mysrch.Count >= nmax || rad >= MAX_RADIUS_RANGE_MILES)
                        {
                            if (flt.MapSpan != null) //map search
                            {
                                // A map search keeps every row in the box, sorted by Distance,
                                // with no distance cut-off and no nmax limit.
                                isort = mysrch.Select(h => new { h, dst = Distance(loc, h) }).OrderBy(a => a.dst).Select(a => a.h); //procses and sort
                                break;
                            }
                            else if (bfixrad) //all restaurants in distance
                            {
                                // Rows in the box but farther than rad by Distance are dropped, so
                                // the box corners do not count.
                                isort = mysrch.Select(h => new { h, dst = Distance(loc, h) }).Where(a => a.dst< rad).OrderBy(a => a.dst).Select(a => a.h); //procses and sort
                                break;
                            }
                            else
                                isort = mysrch.Select(h => new { h, dst = Distance(loc, h) }).Where(a => a.dst < rad).OrderBy(a => a.dst).Select(a => a.h).Take(nmax); //procses and sort

                            //increase search distance 
                            if ( isort.Count() == nmax || rad >= MAX_RADIUS_RANGE_MILES)
                                break;
                        }
                        // Triples the radius, for example 0.5 to 1.5 to 4.5.
                        rad += rad * 2;
                    }

                    // When the fixed-radius search or the result list is full, the count is the
                    // number of rows found in the box before the distance cut, for example 35 in
                    // the box with 20 kept. Otherwise it is the number kept, for example 12 at the
                    // maximum radius.
                    totalrestcount = (bfixrad || isort.Count() == nmax) ? mysrch.Count : isort.Count();
                    

                    
                        // OrderByDescending is a stable sort, so rows with equal values stay in
                        // nearest-first order. DISTANCE has no case and keeps the distance order.
                        // With PRICE, rows at -1 come last.
                        switch (flt.SortBy)
                        {
                        case SORTBY.PRICE:
                            isort = isort.OrderByDescending(rest => rest.Price);
                            break;
                        case SORTBY.FOOD:
                            isort = isort.OrderByDescending(rest => rest.Food);
                            break;
                        case SORTBY.SERVICE:
                            isort = isort.OrderByDescending(rest => rest.Service);
                            break;
                        case SORTBY.AMBIENCE:
                            isort = isort.OrderByDescending(rest => rest.Ambience);
                            break;

                    }

                    // isort is a deferred query, so ToList runs it again here, as each Count()
                    // call above does.
                    lrets = isort.ToList();
                    

                }
            }
            catch (Exception)
            {
            }

            // Null after an exception or a null loc, otherwise a list that may be empty.
            return lrets;
        }

        /// <summary>
        /// Looks up a row by its local auto-increment Id, with all columns including Response.
        /// </summary>
        public static Restaurant RestaurantById(int id)
        {
            using SQLiteConnection db = new SQLiteConnection(getDatabaseFullFilename(JALNEVO_DB));

            // sqlite-net's Get throws when no row has this key, and this method does not catch it.
            return db.Get<Restaurant>(id);
        }

        /// <summary>
        /// Finds the row for a service RestId through a bound parameter. This is used by
        /// insertRestaurantsIntoDB to decide between insert and update.
        /// </summary>
        public static Restaurant RestaurantByRestId(string rstid)
        {
            using SQLiteConnection db = new SQLiteConnection(getDatabaseFullFilename(JALNEVO_DB));

            string qs= "SELECT * FROM Restaurant WHERE RestId=?";

            // FindWithQuery returns the first matching row, or null when none matches.
            return db.FindWithQuery<Restaurant>(qs, rstid);
        }

        /// <summary>
        /// Lists every image thumbnail from the stored JSON Response, in its original order. Rows
        /// from the near-location search lack Response, so load them by id first.
        /// </summary>
        public static List<string> getRestaurantImages(Restaurant rst)
        {
            List<string> rstimgs = new List<string>();
            //get images from rsponse
            var rtson = JalnevoAPI.getRestaurant(rst.Response);

            // A null parse result or a missing images list gives an empty list, not an error.
            if (rtson!=null && rtson.images != null && rtson.images.image != null)
            {
                foreach (var rimg in rtson.images.image)
                {
                    rstimgs.Add(rimg.thumbnail);
                }
            }
            return rstimgs;
        }

    }
}
