/*
 * Builds request URLs for the places service's autocomplete and details endpoints, fetches each
 * with its own HttpClient and parses the JSON into the nested Search and Detail classes. Their
 * lower-case property names match the JSON field names that Json.NET maps. The base address comes
 * from the JALNEVO_PLACES_URL environment variable when it is set, read once when the class is
 * first used.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Jalnevo
{
    /// <summary>
    /// Client of the places web service: autocomplete of place names and the details of a place.
    /// </summary>
    public static class PlacesHelper
    {
        private static string PLACES_URL = Environment.GetEnvironmentVariable("JALNEVO_PLACES_URL") ?? "https://maps.googleapis.com/maps/api/place";

        // searches are biased towards the centre of the UK
        public const double UK_CENTRE_LAT = 54.00366;
        public const double UK_CENTRE_LNG = -2.547855;

        public class Search
        {
            public class Prediction
            {
                public string description { get; set; }
                public string place_id { get; set; }
            }

            public class RootObject
            {
                public string status { get; set; }
                public List<Prediction> predictions { get; set; }
            }
        }

        public class Detail
        {
            public class Location
            {
                public double lat { get; set; }
                public double lng { get; set; }
            }

            public class Geometry
            {
                public Location location { get; set; }
            }

            public class Result
            {
                public Geometry geometry { get; set; }
            }

            public class RootObject
            {
                public string status { get; set; }
                public Result result { get; set; }
            }
        }

        public static async Task<Search.RootObject> searchAsync(DataHelper.Location loc, string input)
        {
            Search.RootObject obj = null;

            using (HttpClient hct = new HttpClient())
            {
                // InvariantCulture writes the coordinates with a dot, for example 51.5 rather than
                // 51,5 under a comma-decimal culture. EscapeDataString encodes spaces and
                // ampersands in the typed text so they cannot split the query.
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/autocomplete/json?input={1}&location={2},{3}",
                    PLACES_URL, Uri.EscapeDataString(input), loc.Latitude, loc.Longitude);

                // GetStringAsync throws on a non-success status, and nothing here catches it, so
                // network and parse failures reach the caller.
                string rsp = await hct.GetStringAsync(url);
                obj = JsonConvert.DeserializeObject<Search.RootObject>(rsp);
            }

            return obj;
        }

        public static async Task<Detail.RootObject> detailAsync(string placeId)
        {
            Detail.RootObject obj = null;

            using (HttpClient hct = new HttpClient())
            {
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/details/json?placeid={1}",
                    PLACES_URL, Uri.EscapeDataString(placeId));

                string rsp = await hct.GetStringAsync(url);
                // The coordinates sit at result.geometry.location. When the JSON has no result
                // field, result stays null, so callers read status before going down that path.
                obj = JsonConvert.DeserializeObject<Detail.RootObject>(rsp);
            }

            return obj;
        }
    }
}
