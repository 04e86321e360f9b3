// Stand-in for the app's web service (the real service is not reachable here): its state, kept in
// memory and seeded from the files in data/. Users, reviews and push registrations start empty.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace JalnevoServer
{
    public class Store
    {
        public class User
        {
            public int Id;
            public string Email, Password, FirstName, LastName, Token, Code;
            public int Status;          // 1 registered, 2 verified
            public string Role;         // null: no role
            public long RoleJoined, RoleExpires;
        }

        // The diary entry, in the JSON shape the app sends and reads.
        public class Review
        {
            public string name { get; set; }
            public string location { get; set; }
            public string county { get; set; }
            public int itemid { get; set; }
            public string restaurantid { get; set; }
            public long date { get; set; }
            public string description { get; set; }
            public int f { get; set; }
            public int s { get; set; }
            public int a { get; set; }
            public bool clubreview { get; set; }
            [JsonIgnore] public int UserId { get; set; }
        }

        // The push registration, in the JSON shape the app sends.
        public class Device
        {
            public string fbtkn { get; set; }
            public string dvid { get; set; }
            public int dvtype { get; set; }
            public string oldfbtkn { get; set; }
            [JsonIgnore] public int? UserId { get; set; }
        }

        public class Place
        {
            public string id { get; set; }
            public string name { get; set; }
            public string area { get; set; }
            public double lat { get; set; }
            public double lng { get; set; }
        }

        private readonly object m_lock = new object();
        private readonly List<JsonObject> m_restaurants;
        private readonly List<JsonObject> m_news;
        private readonly List<JsonObject> m_toplists;
        private readonly Dictionary<string, string> m_settings;
        private readonly List<Place> m_places;
        private readonly List<User> m_users = new List<User>();
        private readonly List<Review> m_reviews = new List<Review>();
        private readonly List<Device> m_devices = new List<Device>();
        private readonly Dictionary<string, string> m_mail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private int m_nextReviewId = 1;

        public Store(string dataDir)
        {
            m_restaurants = ReadArray(dataDir, "restaurants.json");
            m_news = ReadArray(dataDir, "news.json");
            m_toplists = ReadArray(dataDir, "toplists.json");
            m_settings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dataDir, "settings.json")));
            m_places = JsonSerializer.Deserialize<List<Place>>(File.ReadAllText(Path.Combine(dataDir, "places.json")));
        }

        private static List<JsonObject> ReadArray(string dataDir, string file)
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, file))).AsArray().Select(n => n.AsObject()).ToList();
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static string NewSecret()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        // ---- restaurants, news, top lists, settings ----

        public object Restaurants(long timestamp, bool removedOnly, int page, int pageSize)
        {
            lock (m_lock)
            {
                var all = m_restaurants
                    .Where(r => (long)r["updated"] > timestamp && (!removedOnly || (int)r["status"] != 1))
                    .OrderBy(r => (long)r["updated"]).ThenBy(r => (string)r["id"], StringComparer.Ordinal)
                    .ToList();
                var pg = all.Skip(page * pageSize).Take(pageSize).Select(r => r.DeepClone()).ToArray();
                return new { status = 1, total = all.Count, restaurants = new { restaurant = new JsonArray(pg) } };
            }
        }

        public object News(int page, int pageSize)
        {
            lock (m_lock)
            {
                var all = m_news.OrderByDescending(n => (long)n["date"]).ToList();
                var pg = all.Skip(page * pageSize).Take(pageSize).Select(n => n.DeepClone()).ToArray();
                return new { success = 1, total = all.Count, news = new { newsitem = new JsonArray(pg) } };
            }
        }

        public object TopLists()
        {
            lock (m_lock)
            {
                var lists = m_toplists.Select(t => new { toplistid = (string)t["toplistid"], name = (string)t["name"], description = (string)t["description"] }).ToList();
                return new { success = 1, total = lists.Count.ToString(CultureInfo.InvariantCulture), toplists = new { toplist = lists } };
            }
        }

        // n is 1-based; each item names its restaurant as the guide has it now.
        public object TopListItems(int n)
        {
            lock (m_lock)
            {
                if (n < 1 || n > m_toplists.Count)
                    return new { success = 0, error = "No such top list", total = 0 };
                var items = new List<object>();
                foreach (var it in m_toplists[n - 1]["items"].AsArray())
                {
                    var rst = m_restaurants.FirstOrDefault(r => (string)r["id"] == (string)it["restaurantid"]);
                    if (rst != null)
                        items.Add(new { restaurantid = (string)rst["id"], name = WebUtility.HtmlEncode((string)rst["name"]), description = (string)it["description"] });
                }
                return new { success = 1, total = items.Count, items = new { item = items } };
            }
        }

        public object Settings()
        {
            lock (m_lock)
            {
                var list = m_settings.Select(kv => new { key = kv.Key, value = kv.Value }).ToList();
                return new { success = 1, total = list.Count, settings = new { setting = list } };
            }
        }

        // ---- users ----

        private User ByEmail(string email)
        {
            return m_users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private User ByToken(string tkn, int? userid)
        {
            return string.IsNullOrEmpty(tkn) ? null : m_users.FirstOrDefault(u => u.Token == tkn && u.Id == userid);
        }

        public object CheckEmail(string email)
        {
            lock (m_lock)
            {
                var u = ByEmail(email);
                return new { status = u == null ? 0 : 1, userid = u?.Id ?? 0 };
            }
        }

        public object Login(string email, string password)
        {
            lock (m_lock)
            {
                var u = ByEmail(email);
                if (u == null || u.Password != password)
                    return new { success = 0, error = "Incorrect email or password", userid = 0, status = 0 };
                object role = null;
                if (u.Role != null)
                    role = new { role = u.Role, forename = u.FirstName, surname = u.LastName, joined_date = u.RoleJoined, expires = u.RoleExpires, renewal_type = (string)null };
                return new { success = 1, userid = u.Id, token = u.Token, status = u.Status, role };
            }
        }

        // The "emailed" verification link is printed and kept as the user's mail.
        public object Register(string firstname, string lastname, string email, string password, string baseUrl)
        {
            lock (m_lock)
            {
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@') || string.IsNullOrEmpty(password))
                    return new { success = 0, error = "An email and a password are needed", userid = 0, status = 0 };
                if (ByEmail(email) != null)
                    return new { success = 0, error = "This email is already registered", userid = 0, status = 0 };
                var u = new User
                {
                    Id = m_users.Count + 1, Email = email.Trim(), Password = password, FirstName = firstname, LastName = lastname,
                    Token = NewSecret(), Code = NewSecret(), Status = 1
                };
                m_users.Add(u);
                string link = baseUrl + "/verify?email=" + Uri.EscapeDataString(u.Email) + "&code=" + u.Code;
                m_mail[u.Email] = link;
                Console.WriteLine("Verification email to " + u.Email + ": " + link);
                return new { success = 1, error = (string)null, userid = u.Id, token = u.Token, status = u.Status };
            }
        }

        public bool Verify(string email, string code)
        {
            lock (m_lock)
            {
                var u = ByEmail(email);
                if (u == null || string.IsNullOrEmpty(code) || u.Code != code)
                    return false;
                u.Status = 2;
                return true;
            }
        }

        // ---- diary reviews ----

        private static Review Encoded(Review r)
        {
            return new Review
            {
                name = WebUtility.HtmlEncode(r.name), location = r.location, county = r.county, itemid = r.itemid, restaurantid = r.restaurantid,
                date = r.date, description = WebUtility.HtmlEncode(r.description), f = r.f, s = r.s, a = r.a, clubreview = r.clubreview
            };
        }

        public object Reviews(string tkn, int? userid)
        {
            lock (m_lock)
            {
                var u = ByToken(tkn, userid);
                if (u == null)
                    return new { success = 0, error = "Invalid token", total = 0 };
                var list = m_reviews.Where(r => r.UserId == u.Id).OrderByDescending(r => r.date).Select(Encoded).ToList();
                return new { success = 1, total = list.Count, reviews = new { review = list } };
            }
        }

        // id null adds an entry, otherwise changes (or with delete removes) that entry of the user.
        public object SaveReview(string tkn, int? userid, int? id, Review rv, bool delete)
        {
            lock (m_lock)
            {
                var u = ByToken(tkn, userid);
                if (u == null)
                    return new { success = 0, error = "Invalid token", reviewid = 0 };
                if (!delete && rv == null)
                    return new { success = 0, error = "No review given", reviewid = 0 };
                if (id == null)
                {
                    rv.itemid = m_nextReviewId++;
                    rv.UserId = u.Id;
                    m_reviews.Add(rv);
                    return new { success = 1, error = (string)null, reviewid = rv.itemid };
                }
                int ix = m_reviews.FindIndex(r => r.itemid == id && r.UserId == u.Id);
                if (ix < 0)
                    return new { success = 0, error = "No such review", reviewid = 0 };
                if (delete)
                    m_reviews.RemoveAt(ix);
                else
                {
                    rv.itemid = (int)id;
                    rv.UserId = u.Id;
                    m_reviews[ix] = rv;
                }
                return new { success = 1, error = (string)null, reviewid = (int)id };
            }
        }

        // ---- push notifications ----

        public object RegisterPush(string tkn, int? userid, Device dv)
        {
            lock (m_lock)
            {
                User u = null;
                if (!string.IsNullOrEmpty(tkn) && (u = ByToken(tkn, userid)) == null)
                    return new { success = 0, error = "Invalid token" };
                if (dv == null || string.IsNullOrEmpty(dv.dvid) || string.IsNullOrEmpty(dv.fbtkn))
                    return new { success = 0, error = "A device id and a push token are needed" };
                dv.UserId = u?.Id;
                m_devices.RemoveAll(d => d.dvid == dv.dvid);
                m_devices.Add(dv);
                return new { success = 1, error = (string)null };
            }
        }

        // ---- places ----

        private static double Km(double lat1, double lng1, double lat2, double lng2)
        {
            double r = Math.PI / 180, dlat = (lat2 - lat1) * r, dlng = (lng2 - lng1) * r;
            double h = Math.Sin(dlat / 2) * Math.Sin(dlat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dlng / 2) * Math.Sin(dlng / 2);
            return 6371 * 2 * Math.Asin(Math.Sqrt(h));
        }

        private static string Description(Place p)
        {
            return p.name + ", " + (string.IsNullOrEmpty(p.area) ? "" : p.area + ", ") + "UK";
        }

        public object Autocomplete(string input, string location)
        {
            input = input?.Trim() ?? "";
            string[] ll = (location ?? "").Split(',');
            double lat = 0, lng = 0;
            bool near = ll.Length == 2 && double.TryParse(ll[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                && double.TryParse(ll[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lng);
            var found = input.Length == 0 ? new List<Place>() : m_places
                .Where(p => Description(p).Contains(input, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => near ? Km(lat, lng, p.lat, p.lng) : 0).ThenBy(p => p.name)
                .Take(5).ToList();
            return new { status = found.Count > 0 ? "OK" : "ZERO_RESULTS", predictions = found.Select(p => new { description = Description(p), place_id = p.id }).ToList() };
        }

        public object Details(string placeid)
        {
            var p = m_places.FirstOrDefault(x => x.id == placeid);
            if (p == null)
                return new { status = "NOT_FOUND" };
            return new { status = "OK", result = new { geometry = new { location = new { lat = p.lat, lng = p.lng } } } };
        }

        // ---- hooks for tests (nothing over HTTP offers these) ----

        public void SetRole(string email, string role, DateTime? expires)
        {
            lock (m_lock)
            {
                var u = ByEmail(email) ?? throw new ArgumentException("No user " + email);
                u.Role = role;
                u.RoleJoined = role == null ? 0 : Now();
                u.RoleExpires = expires == null ? 0 : new DateTimeOffset(DateTime.SpecifyKind(expires.Value, DateTimeKind.Utc)).ToUnixTimeSeconds();
            }
        }

        // Adds an open restaurant as the guide's editors would; it counts as updated now.
        public void AddRestaurant(string id, string name, double lat, double lng)
        {
            lock (m_lock)
                m_restaurants.Add(new JsonObject
                {
                    ["name"] = name, ["id"] = id, ["updated"] = Now(), ["status"] = 1,
                    ["address"] = new JsonObject
                    {
                        ["latitude"] = lat.ToString(CultureInfo.InvariantCulture), ["longitude"] = lng.ToString(CultureInfo.InvariantCulture)
                    }
                });
        }

        // Changes a restaurant's status as the guide's editors would; it counts as updated now.
        public void SetRestaurantStatus(string id, int status)
        {
            lock (m_lock)
            {
                var r = m_restaurants.First(x => (string)x["id"] == id);
                r["status"] = status;
                r["updated"] = Now();
            }
        }

        public string VerificationLink(string email)
        {
            lock (m_lock)
                return m_mail.TryGetValue(email, out var link) ? link : null;
        }

        public IReadOnlyList<Device> Devices
        {
            get { lock (m_lock) return m_devices.ToList(); }
        }
    }
}
