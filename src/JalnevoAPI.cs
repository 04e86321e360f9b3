/*
 * Wraps the Jalnevo REST API for the app. Each async method builds a URL from JALNEVO_URL and,
 * where the endpoint needs it, adds the stored token and user id that AppHelper holds at call
 * time. It then sends a GET, POST, PUT or DELETE through a fresh HttpClient and turns the JSON
 * reply into one of the nested RootObject types with Newtonsoft.Json. GET calls throw on a
 * non-success status, POST and PUT calls parse whatever body comes back, and only the delete call
 * checks the status itself. Callers judge every other result with the matching static isOK. Static
 * helpers build website links for the club pages, adding the same token and id when one is stored.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using static Jalnevo.JalnevoAPI.ReviewsResponse;

namespace Jalnevo
{
    public class JalnevoAPI
    {
        /// <summary>
        /// Base address used only by getBookingURL, which appends its own "/api/v1" path. Unlike
        /// JALNEVO_URL, it cannot be overridden by an environment variable.
        /// </summary>
        private static string JALNEVO_SITE_LIVE_URL = "https://www.jalnevo.example";
        /// <summary>
        /// Read once, when the class's static fields are initialised, so a later change to
        /// JALNEVO_API_URL has no effect. Every endpoint method appends a path that starts with
        /// "/", so an override ending in a slash would produce a double slash.
        /// </summary>
        private static string JALNEVO_URL = Environment.GetEnvironmentVariable("JALNEVO_API_URL") ?? "https://www.jalnevo.example/api/v1";
        /// <summary>
        /// Base for the club web pages; appendUserIdAndToken adds user identity to those links.
        /// </summary>
        private static string JALNEVO_SITE_URL = "https://www.jalnevo.example";

        /// <summary>
        /// Builds a query string from ordered key/value pairs and keeps their order. A null or
        /// empty list returns null, and concatenating null leaves the caller's URL unchanged.
        /// Example: [("timestamp",1600),("p",2)] gives "?timestamp=1600&amp;p=2". Each value goes
        /// in through ToString as it stands; the callers here pass only numbers.
        /// </summary>
        private string appendParams(List<KeyValuePair<string, object>> prms)
        {
            string txt = null;
            if (prms != null)
                if (prms.Count > 0)
                {
                    foreach (KeyValuePair<string, object> p in prms)
                    {
                        // txt is still null for the first pair, so "&" is only placed between
                        // pairs and never at the start.
                        if (txt != null) txt += "&";
                        txt += p.Key + "=" + p.Value.ToString();
                    }
                    // The "?" is prefixed once after the loop, so the result is either null or a
                    // complete query beginning with "?".
                    txt = "?" + txt;
                }
            return txt;
        }

        /// <summary>
        /// Creates a new handler and client on every call; each API method wraps the result in a
        /// using block, so the client and its handler are disposed when that request ends.
        /// </summary>
        private HttpClient buildHttpClient()
        {
            HttpClientHandler clienthandler = new HttpClientHandler { };
            return new HttpClient(clienthandler);
        }

        /// <summary>
        /// Fetches one page of restaurants that were added (NEW_RESTAURANTS) or removed since dt.
        /// Optional arguments become query parameters in the fixed order timestamp, p, ps. Example:
        /// CLOSED_RESTAURANTS with a date and npage 1 requests
        /// "{JALNEVO_URL}/removed?timestamp=&lt;seconds&gt;&amp;p=1". A null dt sends no timestamp
        /// at all.
        /// </summary>
        public async Task<JalnevoAPI.RestaurantsResponse.RootObject> getRestaurantsAsync(
            SyncAction act,
            DateTime? dt = null,
            int? npage = null, int? npagesize = null)
        {

            JalnevoAPI.RestaurantsResponse.RootObject obj = null;

            List<KeyValuePair<string, object>> cnds = new List<KeyValuePair<string, object>>();

            using (HttpClient hct = this.buildHttpClient())
            {
                // Added new restaurants : /api/v1/restaurants?timestamp=1590961038&p=1
                // Removed/deleted restaurants : /api/v1/removed?timestamp=1590961038&p=1
                string url;
                // Any action other than NEW_RESTAURANTS, including CLOSED_RESTAURANTS, is sent to
                // the /removed endpoint.
                if (act == SyncAction.NEW_RESTAURANTS)
                {
                    url = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/restaurants", JALNEVO_URL);
                }
                else
                {
                    url = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}/removed", JALNEVO_URL);
                }
                if (dt != null)
                {
                    // The nullable date is unwrapped and sent as whole seconds through
                    // ToUnixTimeSeconds; the long is boxed into the object-typed pair.
                    cnds.Add(new KeyValuePair<string, object>("timestamp", ((DateTime)dt).ToUnixTimeSeconds()));
                }
                if (npage != null)
                {
                    // The nullable int is boxed as its underlying int, so appendParams writes a
                    // plain number such as "2".
                    cnds.Add(new KeyValuePair<string, object>("p", npage));
                }
                if (npagesize != null)
                {
                    cnds.Add(new KeyValuePair<string, object>("ps", npagesize));
                }
                // With no conditions, appendParams returns null and the URL stays bare.
                url = url + this.appendParams(cnds);

                // GetStringAsync throws HttpRequestException on a non-success status, so a failed
                // request surfaces as an exception rather than a null result.
                string rsp = await hct.GetStringAsync(url);
                obj = JsonConvert.DeserializeObject<JalnevoAPI.RestaurantsResponse.RootObject>(rsp);

            }
            return obj;
        }

        /// <summary>
        /// Parses a single restaurant from JSON text without any network call. It uses the same
        /// Restaurant shape as the items in a RootObject list.
        /// </summary>
        public static JalnevoAPI.RestaurantsResponse.Restaurant getRestaurant(string rsp)
        {
            return JsonConvert.DeserializeObject<JalnevoAPI.RestaurantsResponse.Restaurant>(rsp);
        }

        /// <summary>
        /// Parses a whole restaurants reply from JSON text, using the same type that
        /// getRestaurantsAsync produces from the network.
        /// </summary>
        public static JalnevoAPI.RestaurantsResponse.RootObject getRestaurants(string rsp)
        {
            return JsonConvert.DeserializeObject<JalnevoAPI.RestaurantsResponse.RootObject>(rsp);
        }

        /// <summary>
        /// Check if email exists
        /// </summary>
        /// <param name="eml"></param>
        /// <returns></returns>
        public async Task<JalnevoAPI.CheckUserResponse.RootObject> checkUserAsync(string eml)
        {
            JalnevoAPI.CheckUserResponse.RootObject obj = null;
            using (HttpClient hct = this.buildHttpClient())
            {
                // The email is escaped with Uri.EscapeDataString, so characters such as "+" and
                // "@" become "%2B" and "%40". A null email becomes an empty string first, because
                // EscapeDataString rejects null.
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/checkemail?email={1}",
                    JALNEVO_URL, Uri.EscapeDataString(eml ?? string.Empty));

                string rsp = await hct.GetStringAsync(url);
                // The caller decides the outcome with CheckUserResponse.isOK, which needs status 1
                // and a non-zero userid.
                obj = JsonConvert.DeserializeObject<JalnevoAPI.CheckUserResponse.RootObject>(rsp);

            }
            return obj;
        }

        /// <summary>
        /// Looks up a user by email and password, both escaped into the query the same way
        /// checkUserAsync escapes the email. Its reply carries the userid and token that the review
        /// and push calls read back from AppHelper. Test it with UserResponse.isOK and isVerified.
        /// </summary>
        public async Task<JalnevoAPI.UserResponse.RootObject> getUserAsync(string eml, string pwd)
        {
            JalnevoAPI.UserResponse.RootObject obj = null;

            using (HttpClient hct = this.buildHttpClient())
            {
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/user?email={1}&password={2}",
                    JALNEVO_URL,
                    Uri.EscapeDataString(eml ?? string.Empty),
                    Uri.EscapeDataString(pwd ?? string.Empty));

                string rsp = await hct.GetStringAsync(url);
                obj = JsonConvert.DeserializeObject<JalnevoAPI.UserResponse.RootObject>(rsp);
            }
            return obj;
        }

        /// <summary>
        /// Registers a new user by POSTing a JSON User body to /register. The reply carries userid,
        /// token and a possible error text, and is judged by RegisteredUserResponse.isOK.
        /// </summary>
        public async Task<JalnevoAPI.RegisteredUserResponse.RootObject> registerUserAsync(
            string fnme, string snme, string eml, string pwd, bool consent, string ver)
        {
            JalnevoAPI.RegisteredUserResponse.RootObject obj = null;

            using (HttpClient hct = this.buildHttpClient())
            {
                // Save a user in the db
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/register", JALNEVO_URL);

                // The API takes the opt-in as an integer, so consent true becomes 1 and false
                // becomes 0.
                RegisteredUserResponse.User u = new RegisteredUserResponse.User
                {
                    firstname = fnme,
                    lastname = snme,
                    email = eml,
                    password = pwd,
                    appversion = ver,
                    thirdpartyoptin = consent ? 1 : 0
                };

                // Property names of User become the JSON keys, so renaming a property changes what
                // the server receives.
                string jsonPara = JsonConvert.SerializeObject(u);
                var content = new StringContent(jsonPara, Encoding.UTF8, "application/json");

                // PostAsync does not throw on an error status; the body is parsed either way, so
                // failures show up through the error and success fields.
                HttpResponseMessage response = await hct.PostAsync(url, content);
                string rsp = await response.Content.ReadAsStringAsync();
                obj = JsonConvert.DeserializeObject<JalnevoAPI.RegisteredUserResponse.RootObject>(rsp);
            }

            return obj;
        }

        /// <summary>
        /// Turns Windows line breaks into HTML breaks: "a\r\nb" becomes "a&lt;br/&gt;b". A lone
        /// "\n" or "\r" is left as it is, and null or empty text is returned unchanged.
        /// </summary>
        private string plainText2HTML(string txt)
        {
            if (!string.IsNullOrEmpty(txt))
            {
                txt = txt.Replace("\r\n", "<br/>");
            }
            return txt;
        }
        
        /// <summary>
        /// Fetches news items with the same optional timestamp, p and ps query scheme as
        /// getRestaurantsAsync. It then rewrites each item's html field before returning.
        /// </summary>
        public async Task<JalnevoAPI.NewsResponse.RootObject> getNewsAsync(
            DateTime? dt = null,
            int? npage = null, int? npagesize = null)
        {

            JalnevoAPI.NewsResponse.RootObject obj = null;

            List<KeyValuePair<string, object>> cnds = new List<KeyValuePair<string, object>>();

            using (HttpClient hct = this.buildHttpClient())
            {
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/news", JALNEVO_URL);

                if (dt != null)
                {
                    cnds.Add(new KeyValuePair<string, object>("timestamp", ((DateTime)dt).ToUnixTimeSeconds()));
                }
                if (npage != null)
                {
                    cnds.Add(new KeyValuePair<string, object>("p", npage));
                }
                if (npagesize != null)
                {
                    cnds.Add(new KeyValuePair<string, object>("ps", npagesize));
                }
                url = url + this.appendParams(cnds);

                string rsp = await hct.GetStringAsync(url);
                obj = JsonConvert.DeserializeObject<JalnevoAPI.NewsResponse.RootObject>(rsp);

                // Every level is checked for null, so a reply without a news object or item list
                // is returned unchanged instead of throwing.
                if (obj != null && obj.news != null && obj.news.newsitem != null)
                    foreach (JalnevoAPI.NewsResponse.Newsitem ni in obj.news.newsitem)
                    {
                        ni.title = ni.title;
                        // Changes the deserialized item in place, so callers receive html with
                        // CRLF pairs already turned into <br/>.
                        ni.html = this.plainText2HTML(ni.html);
                    }
            }

            return obj;
        }

        /// <summary>
        /// Lists the current user's reviews, identified by the stored token and user id.
        /// </summary>
        public async Task<JalnevoAPI.ReviewsResponse.RootObject> getReviewsAsync()
        {

            JalnevoAPI.ReviewsResponse.RootObject obj = null;

            using (HttpClient hct = this.buildHttpClient())
            {
                // InvariantCulture formats the integer user id without group separators; the token
                // is inserted exactly as stored.
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/reviews?tkn={1}&userid={2}",
                    JALNEVO_URL,
                    AppHelper.userTokenSetting,
                    AppHelper.userIdSetting);

                string rsp = await hct.GetStringAsync(url);
                // GetStringAsync throws on an error status; a success reply is judged by
                // ReviewsResponse.isOK, which looks only at success.
                obj = JsonConvert.DeserializeObject<JalnevoAPI.ReviewsResponse.RootObject>(rsp);

            }

            return obj;
        }

        /// <summary>
        /// Creates a review for a place entered by hand. itemid 0 marks it as new, and restaurantid
        /// stays null because it is not linked to a listed restaurant. The rating arguments fr, sr
        /// and ar are passed through unchanged as f, s and a, with no range check here.
        /// </summary>
        public async Task<JalnevoAPI.ReviewResponse.RootObject> addReviewAsync(
            string name,
            string location,
            string county,
            DateTime dt,
            int fr, int sr, int ar,
            string cmt, bool isclubreview)
        {
            JalnevoAPI.ReviewResponse.RootObject objrv = null;

            using (HttpClient hct = this.buildHttpClient())
            {
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/review?tkn={1}&userid={2}",
                    JALNEVO_URL,
                    AppHelper.userTokenSetting,
                    AppHelper.userIdSetting);

                JalnevoAPI.ReviewsResponse.Review obj = new JalnevoAPI.ReviewsResponse.Review
                {
                    itemid = 0, // new diary item
                    restaurantid = null,
                    name = name,
                    location = location,
                    county = county,
                    date = dt.ToUnixTimeSeconds(),
                    f = fr,
                    s = sr,
                    a = ar,
                    description = cmt,
                    clubreview = isclubreview,
                };

                // The same Review class that models downloaded reviews serves as the request body,
                // so its property names are the wire format for both directions.
                string jsonPara = JsonConvert.SerializeObject(obj);
                var content = new StringContent(jsonPara, Encoding.UTF8, "application/json");
                // The body is parsed whatever the HTTP status; a server rejection is seen through
                // ReviewResponse.success and error.
                HttpResponseMessage response = await hct.PostAsync(url, content);
                string rsp = await response.Content.ReadAsStringAsync();
                objrv = JsonConvert.DeserializeObject<JalnevoAPI.ReviewResponse.RootObject>(rsp);
            }

            return objrv;
        }

        /// <summary>
        /// Creates a review linked to a known restaurant: its id and name come from rst. location
        /// and county are left unset, so they serialize as null.
        /// </summary>
        public async Task<JalnevoAPI.ReviewResponse.RootObject> addReviewAsync(
            DataHelper.Restaurant rst,
            DateTime dt,
            int fr, int sr, int ar,
            string cmt, bool isclubreview)
        {
            JalnevoAPI.ReviewResponse.RootObject objrv = null;

            using (HttpClient hct = this.buildHttpClient())
            {
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/review?tkn={1}&userid={2}",
                    JALNEVO_URL,
                    AppHelper.userTokenSetting,
                    AppHelper.userIdSetting);

                JalnevoAPI.ReviewsResponse.Review obj = new JalnevoAPI.ReviewsResponse.Review
                {
                    itemid = 0, // new diary item
                    restaurantid = rst.RestId,
                    name = rst.Name,
                    date = dt.ToUnixTimeSeconds(),
                    f = fr,
                    s = sr,
                    a = ar,
                    description = cmt,
                    clubreview = isclubreview,
                };

                string jsonPara = JsonConvert.SerializeObject(obj);
                var content = new StringContent(jsonPara, Encoding.UTF8, "application/json");
                HttpResponseMessage response = await hct.PostAsync(url, content);
                string rsp = await response.Content.ReadAsStringAsync();
                objrv = JsonConvert.DeserializeObject<JalnevoAPI.ReviewResponse.RootObject>(rsp);
            }

            return objrv;
        }

        /// <summary>
        /// Replaces an existing review with PUT. The same di.Id goes both in the URL path and in
        /// the body's itemid. di.RestId is passed through, so a hand-entered review stays unlinked
        /// and a linked one stays linked. Example: di.Id 42 sends a PUT to
        /// "{JALNEVO_URL}/review/42?tkn=...&amp;userid=...".
        /// </summary>
        public async Task<JalnevoAPI.ReviewResponse.RootObject> updateReviewAsync(
            DataHelper.DiaryItem di,
            string name,
            string location,
            string county,
            DateTime dt,
            int fr, int sr, int ar,
            string cmt,
            bool isclubreview)
        {

            JalnevoAPI.ReviewResponse.RootObject objrv = null;

            using (HttpClient hct = this.buildHttpClient())
            {
                // Review:
                // {"name":,"location":,"county":,"itemid":id,"restaurantid":null,
                // "date":unixseconds,"f":3,"s":4,"a":3,"description":txt}
                // id = itemid in new db  must be <> 0, ie previously downloaded
                // restaurantid=null for manual reviews, or the jalnevo restaurant id.
                // date = seconds
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/review/{1}?tkn={2}&userid={3}",
                    JALNEVO_URL, di.Id, AppHelper.userTokenSetting, AppHelper.userIdSetting);

                // Every field is rebuilt from the arguments, so the body fully replaces the stored
                // values rather than merging with them.
                JalnevoAPI.ReviewsResponse.Review obj = new JalnevoAPI.ReviewsResponse.Review
                {
                    itemid = di.Id,
                    restaurantid = di.RestId,
                    name = name,
                    location = location,
                    county = county,
                    date = dt.ToUnixTimeSeconds(),
                    f = fr,
                    s = sr,
                    a = ar,
                    description = cmt,
                    clubreview = isclubreview,
                };

                string jsonPara = JsonConvert.SerializeObject(obj);
                var content = new StringContent(jsonPara, Encoding.UTF8, "application/json");
                // As with the POST calls, a non-success status does not throw; check the parsed
                // success field.
                HttpResponseMessage response = await hct.PutAsync(url, content);
                string rsp = await response.Content.ReadAsStringAsync();
                objrv = JsonConvert.DeserializeObject<JalnevoAPI.ReviewResponse.RootObject>(rsp);
            }

            return objrv;
        }

        /// <summary>
        /// Update overload that keeps the diary item's own name and leaves location and county null
        /// in the body; it uses the same URL and PUT flow as the fuller overload.
        /// </summary>
        public async Task<JalnevoAPI.ReviewResponse.RootObject> updateReviewAsync(
            DataHelper.DiaryItem di,
            DateTime dt,
            int fr, int sr, int ar,
            string cmt, 
            bool isclubreview)
        {

            JalnevoAPI.ReviewResponse.RootObject objrv = null;

            using (HttpClient hct = this.buildHttpClient())
            {
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/review/{1}?tkn={2}&userid={3}",
                    JALNEVO_URL, di.Id, AppHelper.userTokenSetting, AppHelper.userIdSetting);

                JalnevoAPI.ReviewsResponse.Review obj = new JalnevoAPI.ReviewsResponse.Review
                {
                    itemid = di.Id,
                    restaurantid = di.RestId,
                    name = di.Name,
                    date = dt.ToUnixTimeSeconds(),
                    f = fr,
                    s = sr,
                    a = ar,
                    description = cmt,
                    clubreview = isclubreview,
                };


                string jsonPara = JsonConvert.SerializeObject(obj);
                var content = new StringContent(jsonPara, Encoding.UTF8, "application/json");
                HttpResponseMessage response = await hct.PutAsync(url, content);
                string rsp = await response.Content.ReadAsStringAsync();
                objrv = JsonConvert.DeserializeObject<JalnevoAPI.ReviewResponse.RootObject>(rsp);
            }

            return objrv;
        }

        /// <summary>
        /// Deletes a review by id. Unlike the other calls, it checks the HTTP status itself and
        /// only parses the body on success.
        /// </summary>
        public async Task<JalnevoAPI.ReviewResponse.RootObject> deleteReviewAsync(DataHelper.DiaryItem di)
        {
            JalnevoAPI.ReviewResponse.RootObject objrv = null;

            using (HttpClient hct = this.buildHttpClient())
            {
                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/review/{1}?tkn={2}&userid={3}",
                    JALNEVO_URL, di.Id, AppHelper.userTokenSetting, AppHelper.userIdSetting);
                
                var rsp = await hct.DeleteAsync(url);
                if (rsp.IsSuccessStatusCode)
                {
                    string response = await rsp.Content.ReadAsStringAsync();
                    objrv = JsonConvert.DeserializeObject<JalnevoAPI.ReviewResponse.RootObject>(response);
                }
                else
                {
                    // Both parts come from the response: a 404 gives the message "Not Found -
                    // NotFound", because the StatusCode enum prints its name.
                    throw new Exception(rsp.ReasonPhrase + " - " + rsp.StatusCode);
                }
            }

            return objrv;
        }


        /// <summary>
        /// Fetches the server's key/value settings list.
        /// </summary>
        public async Task<JalnevoAPI.SettingsResponse.RootObject> getSettingsAsync()
        {

            JalnevoAPI.SettingsResponse.RootObject obj = null;

            using (HttpClient hct = this.buildHttpClient())
            {

                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/settings", JALNEVO_URL);

                string rsp = await hct.GetStringAsync(url);
                obj = JsonConvert.DeserializeObject<JalnevoAPI.SettingsResponse.RootObject>(rsp);

            }

            return obj;
        }


        /// <summary>
        /// Registers this device's push token and device type with the server, with or without user
        /// identity. When the token changes, the previous token is sent alongside it as oldfbtkn.
        /// </summary>
        public async Task<JalnevoAPI.PushResponse.RootObject> registerPushTokenAsync(
                string dvid, DEVTYPE dvtyp, string ptkn, string oldptkn)
        {
            JalnevoAPI.PushResponse.RootObject tknrsp = null;

            using (HttpClient hct = this.buildHttpClient())
            {
                string url;
                // With no stored user token, the device is registered without tkn and userid in
                // the query.
                if (string.IsNullOrEmpty(AppHelper.userTokenSetting))
                {
                    url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/pushnotification", JALNEVO_URL);
                }
                else
                {
                    url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/pushnotification?tkn={1}&userid={2}",
                    JALNEVO_URL, AppHelper.userTokenSetting, AppHelper.userIdSetting);
                }

                // If the old and new tokens are the same, don't send old
                if (oldptkn == ptkn) oldptkn = null;

                // dvtyp is cast to its enum number, so APPLE is sent as 1 and ANDROID as 2. A null
                // oldptkn serializes as "oldfbtkn":null.
                JalnevoAPI.PushResponse.Token tkn = new JalnevoAPI.PushResponse.Token
                {
                    fbtkn = ptkn,
                    dvid = dvid,
                    dvtype = (int)dvtyp,
                    oldfbtkn = oldptkn
                };

                string jsonPara = JsonConvert.SerializeObject(tkn);
                var content = new StringContent(jsonPara, Encoding.UTF8, "application/json");

                // PostAsync does not throw on an error status; the outcome is read from
                // PushResponse.success.
                HttpResponseMessage response = await hct.PostAsync(url, content);
                string rsp = await response.Content.ReadAsStringAsync();
                tknrsp = JsonConvert.DeserializeObject<JalnevoAPI.PushResponse.RootObject>(rsp);
            }
            return tknrsp;
        }

        /// <summary>
        /// Fetches the list of available top lists.
        /// </summary>
        public async Task<JalnevoAPI.TopListsResponse.RootObject> getTopListsAsync()
        {
            JalnevoAPI.TopListsResponse.RootObject obj = null;

            using (HttpClient hct = this.buildHttpClient())
            {

                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/toplist", JALNEVO_URL);

                string rsp = await hct.GetStringAsync(url);
                obj = JsonConvert.DeserializeObject<JalnevoAPI.TopListsResponse.RootObject>(rsp);
            }
            return obj;
        }

        /// <summary>
        /// Fetches the items of one top list. ix goes into the URL path formatted with
        /// InvariantCulture, so ix 3 requests "{JALNEVO_URL}/toplistitems/3".
        /// </summary>
        public async Task<JalnevoAPI.TopListResponse.RootObject> getTopListAsync(int ix)
        {
            JalnevoAPI.TopListResponse.RootObject obj = null;

            using (HttpClient hct = this.buildHttpClient())
            {

                string url =
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/toplistitems/{1}", JALNEVO_URL, ix);

                string rsp = await hct.GetStringAsync(url);
                obj = JsonConvert.DeserializeObject<JalnevoAPI.TopListResponse.RootObject>(rsp);
            }
            return obj;
        }

        /// <summary>
        /// Builds a public booking link for a restaurant id. It carries no user token, and restid
        /// is inserted exactly as given.
        /// </summary>
        public static string getBookingURL(string restid)
        {

            return
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/api/v1/booking.php?id={1}",
                    JALNEVO_SITE_LIVE_URL,
                    restid
                    );
                    
        }

        /// <summary>
        /// Adds tkn and userid to a web link only when a token is stored; otherwise the URL is
        /// returned unchanged. pfx must be "?" for a URL with no query yet, or "&amp;" when one has
        /// already begun. Example: token "abc", id 7 and pfx "?" turn ".../club/otheroffers/" into
        /// ".../club/otheroffers/?tkn=abc&amp;userid=7".
        /// </summary>
        private static string appendUserIdAndToken(string url, string pfx)
        {
            string tkn = AppHelper.userTokenSetting;
            int id = AppHelper.userIdSetting;
            if (!string.IsNullOrEmpty(tkn))
            {
                url = url + pfx + "tkn=" + tkn + "&userid=" + id.ToString();
            }
            return url;
        }

        public static string getClubBookingOfferURL(string restid)
        {

            string url =
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/club/booking.php?id={1}",
                    JALNEVO_SITE_URL,
                    restid
                    );

            // The URL already has "?id=...", so the identity is joined with "&".
            return appendUserIdAndToken(url,"&");
        }

        public static string getClubPartnersURL()
        {
            string url =
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/club/restaurantpartners/",
                    JALNEVO_SITE_URL
                    );

            // No query exists yet, so "?" starts one; the same holds for the other club page links
            // below.
            return appendUserIdAndToken(url,"?");
        }

        public static string getClubJoinURL()
        {
            string url =
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/club/join/mobile.php",
                    JALNEVO_SITE_URL
                    );

            // Same pattern as the other query-free club links: "?" opens the query only when a
            // token is present.
            return appendUserIdAndToken(url,"?");
        }

        public static string getClubOtherOffersURL()
        {
            string url =
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/club/otheroffers/",
                    JALNEVO_SITE_URL
                    );

            return appendUserIdAndToken(url,"?");
        }
        public static string getClubMemberInfoURL()
        {
            string url =
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0}/club/info/platinum/",
                    JALNEVO_SITE_URL
                    );

            // The identity is added only when a token is stored, so signed-out users get the bare
            // page address.
            return appendUserIdAndToken(url,"?");
        }

        public static string getClubSendGiftMembershipURL()
        {
            string url =
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                   "{0}/send-gift/mobile.php",
                    JALNEVO_SITE_URL
                    );

            return appendUserIdAndToken(url, "?");
        }

        /// <summary>
        /// Shapes the /news reply: RootObject holds a News object whose newsitem list holds the
        /// individual items.
        /// </summary>
        public class NewsResponse
        {
            public class Newsitem
            {
                #region Properties

                public long date { get; set; }
                public string title { get; set; }
                public string image { get; set; }
                /// <summary>
                /// After getNewsAsync, this holds text whose CRLF pairs have already been turned
                /// into &lt;br/&gt;.
                /// </summary>
                public string html { get; set; }
                #endregion
            }
            public class News
            {
                #region Properties

                public List<JalnevoAPI.NewsResponse.Newsitem> newsitem { get; set; }

                #endregion
            }

            public class RootObject
            {
                #region Properties

                public int success { get; set; }
                public int total { get; set; }
                public JalnevoAPI.NewsResponse.News news { get; set; }

                #endregion

            }

            /// <summary>
            /// Success is decided by success == 1 alone; total and the item list are not checked,
            /// so a success reply can still carry no items. rsp must not be null, or the field
            /// access throws NullReferenceException.
            /// </summary>
            public static bool isOK(JalnevoAPI.NewsResponse.RootObject rsp)
            {
                return (rsp.success == 1);
            }
        }

        public class UserResponse
        {
            /// <summary>
            /// Gives names to the integer status the server returns; isVerified compares against
            /// Reg_Verified, which is 2.
            /// </summary>
            private enum UserStatus
            {
                Not_Reg = 0,
                Reg_NotVerified = 1,
                Reg_Verified = 2
            }
            public class Role
            {
                #region Properties

                public string role { get; set; }
                public string forename { get; set; }
                public string surname { get; set; }
                public long joined_date { get; set; }
                public long expires { get; set; }
                public string renewal_type { get; set; }
                #endregion
            }
            /// <summary>
            /// Sign-in reply. userid and token are the values the review and push URLs send as
            /// userid and tkn.
            /// </summary>
            public class RootObject
            {
                #region Properties
                public int userid { get; set; }
                public string token { get; set; }
                public JalnevoAPI.UserResponse.Role role { get; set; }
                public int success { get; set; }
                public int status { get; set; }
                #endregion
            }

            /// <summary>
            /// All three conditions must hold: success 1, a non-zero userid and a non-empty token.
            /// For example, success 1 with an empty token is still rejected.
            /// </summary>
            public static bool isOK(JalnevoAPI.UserResponse.RootObject rsp)
            {
                  return (rsp.success == 1 && rsp.userid != 0 && !string.IsNullOrEmpty(rsp.token));
            }

            /// <summary>
            /// Only status 2 counts as verified; 0 (not registered) and 1 (registered, not
            /// verified) both return false.
            /// </summary>
            public static bool isVerified(JalnevoAPI.UserResponse.RootObject rsp)
            {
                return (rsp.status == (int)(JalnevoAPI.UserResponse.UserStatus.Reg_Verified));
            }

        }

        public class CheckUserResponse
        {
            public class RootObject
            {
                #region Properties

                public int status { get; set; }
                public int userid { get; set; }

                #endregion
            }

            /// <summary>
            /// Needs status 1 and a non-zero userid; there is no success field in this reply.
            /// </summary>
            public static bool isOK(JalnevoAPI.CheckUserResponse.RootObject rsp)
            {
                return (rsp.status == 1 && rsp.userid != 0);
            }

        }

        public class RegisteredUserResponse
        {
            /// <summary>
            /// Same numbering as UserResponse.UserStatus, kept as a separate private copy for
            /// isVerified below.
            /// </summary>
            private enum UserStatus
            {
                Not_Reg = 0,
                Reg_NotVerified = 1,
                Reg_Verified = 2
            }

            /// <summary>
            /// Request body for /register; each property name becomes a JSON key.
            /// </summary>
            public class User
            {
                #region Properties

                public string firstname { get; set; }
                public string lastname { get; set; }
                public string email { get; set; }
                public string password { get; set; }
                public string appversion { get; set; }
                public int thirdpartyoptin { get; set; }
                #endregion
            }
            public class RootObject
            {
                #region Properties
                public int userid { get; set; }
                public string token { get; set; }
                public string error { get; set; }
                public int success { get; set; }
                public int status { get; set; }
                #endregion
            }

            public static bool isOK(JalnevoAPI.RegisteredUserResponse.RootObject rsp)
            {
                // Any non-null error fails the check, even an empty string, on top of success 1, a
                // non-zero userid and a non-empty token.
                return (rsp.error == null && rsp.success == 1 && rsp.userid != 0 && !string.IsNullOrEmpty(rsp.token));
            }

            public static bool isVerified(JalnevoAPI.RegisteredUserResponse.RootObject rsp)
            {
                // Only status 2 counts as verified.
                return (rsp.status == (int)(JalnevoAPI.RegisteredUserResponse.UserStatus.Reg_Verified));
            }

        }

        /// <summary>
        /// Shapes the restaurants reply and the single-restaurant JSON that getRestaurant parses.
        /// List-valued parts use a wrapper object: for example, Images holds the list under
        /// "image", so the JSON reads "images":{"image":[...]}.
        /// </summary>
        public class RestaurantsResponse
        {

            /// <summary>
            /// Numbers for Restaurant.status, which arrives as a plain int; cast before comparing,
            /// for example (int)STATUS.Deleted equals 3.
            /// </summary>
            public enum STATUS
            {
                Open = 1,
                Closed = 2,
                Deleted = 3,
                Hidden = 4
            }

            public class Address
            {
                #region Properties

                public string address { get; set; }
                public string location { get; set; }
                public string county { get; set; }
                public string postcode { get; set; }
                /// <summary>
                /// Coordinates are kept as the strings received, so callers must parse them before
                /// any numeric use.
                /// </summary>
                public string latitude { get; set; }
                public string longitude { get; set; }
                #endregion
            }
            public class Image
            {
                public string type { get; set; }
                public string thumbnail { get; set; }
                public string fullsize { get; set; }
            }
            public class Images
            {
                public List<JalnevoAPI.RestaurantsResponse.Image> image { get; set; }
            }
            public class Feature
            {

                #region Properties

                public string title { get; set; }
                public string detail { get; set; }
                #endregion
            }

            public class Features
            {
                #region Properties

                public List<JalnevoAPI.RestaurantsResponse.Feature> feature { get; set; }

                #endregion
            }

            /// <summary>
            /// Uses public fields instead of properties; Newtonsoft binds public fields the same
            /// way, so the JSON keys still match these names.
            /// </summary>
            public class Survey
            {
                #region Properties
                public string restaurantid;
                public int year;
                public string summary;
                public string f;
                public string s;
                public string a;
                public string price;
                public string totalmentions;
                #endregion
            }

            public class Surveys
            {
                #region Properties

                public List<JalnevoAPI.RestaurantsResponse.Survey> survey { get; set; }

                #endregion
            }

            public class Review
            {
                #region Properties
                public string title { get; set; }
                public long date { get; set; }
                public string description { get; set; }
                public double rating { get; set; }

                #endregion
            }

            public class Reviews
            {
                #region Properties

                public List<JalnevoAPI.RestaurantsResponse.Review> review { get; set; }

                #endregion
            }
            public class MenuItem
            {
                public string type { get; set; }
                public string description { get; set; }
                public string pdf { get; set; }
                public string thumbnail { get; set; }
            }

            /// <summary>
            /// Each element of Restaurant.menus wraps a single MenuItem under the key "menu".
            /// </summary>
            public class Menu
            {
                public JalnevoAPI.RestaurantsResponse.MenuItem menu { get; set; }
            }

            public class OfferItem
            {
                public string description { get; set; }
                public string contact { get; set; }
                public string terms { get; set; }
            }

            public class Offers
            {
                #region Properties

                public List<JalnevoAPI.RestaurantsResponse.OfferItem> offer { get; set; }

                #endregion
            }

            /// <summary>
            /// Club offers are reached through club.offers.offer, following the same wrapper
            /// pattern as the other lists.
            /// </summary>
            public class Club
            {
                #region Properties

                public JalnevoAPI.RestaurantsResponse.Offers offers { get; set; }

                #endregion
            }

            public class Booking 
            {
                #region Properties

                public int partner { get; set; }
                public string id { get; set; }
                #endregion

            }

            /// <summary>
            /// One restaurant record. Nested objects and lists are null when the JSON omits them,
            /// so readers must check each level before use.
            /// </summary>
            public class Restaurant
            {
                #region Properties

                public string name { get; set; }
                public string id { get; set; }
                /// <summary>
                /// Kept as a raw long exactly as received.
                /// </summary>
                public long updated { get; set; }
                public JalnevoAPI.RestaurantsResponse.Address address { get; set; }
                public string chef { get; set; }
                public string chefdescription { get; set; }
                public string owner { get; set; }
                public string ownerdescription { get; set; }
                public string stoppress { get; set; }
                public int jalnevoadvertiser { get; set; }
                public JalnevoAPI.RestaurantsResponse.Booking booking { get; set; }
                public string phone { get; set; }
                public string email { get; set; }
                public string website { get; set; }
                public string twitter { get; set; }
                public string facebook { get; set; }
                public string cuisine { get; set; }
                public string cuisineid { get; set; }
                public bool hotnewcomer { get; set; }
                public bool comingsoon { get; set; }
                /// <summary>
                /// Compare against the STATUS enum values after casting, since the JSON number is
                /// bound directly to int.
                /// </summary>
                public int status { get; set; }   // STATUS.Open, Closed, Deleted
                public JalnevoAPI.RestaurantsResponse.Images images { get; set; }
                public JalnevoAPI.RestaurantsResponse.Features features { get; set; }
                public List<JalnevoAPI.RestaurantsResponse.Menu> menus { get; set; }
                public string openinghours { get; set; }
                public string lastorders { get; set; }
                public string privatediningdescription { get; set; }
                public JalnevoAPI.RestaurantsResponse.Surveys surveys { get; set; }
                public int srarating { get; set; }
                public string strapline { get; set; }
                public JalnevoAPI.RestaurantsResponse.Reviews reviews { get; set; }
                public string breakfastopeningtime { get; set; }
                public string jalnevosays { get; set; }
                public JalnevoAPI.RestaurantsResponse.Club club { get; set; }
                #endregion
            }

            public class Restaurants
            {
                #region Properties

                public List<JalnevoAPI.RestaurantsResponse.Restaurant> restaurant { get; set; }

                #endregion
            }

            /// <summary>
            /// Top level of a restaurants page. It carries status rather than success and has no
            /// isOK helper; the list sits under restaurants.restaurant.
            /// </summary>
            public class RootObject
            {
                #region Properties

                public int status { get; set; }
                public int total { get; set; }
                public JalnevoAPI.RestaurantsResponse.Restaurants restaurants { get; set; }

                #endregion

            }

        }

        /// <summary>
        /// Review is both the shape of downloaded reviews and the request body for adding and
        /// updating, so changing a property renames a key in both directions.
        /// </summary>
        public class ReviewsResponse
        {
            public class Review
            {
                #region Properties
                public string name { get; set; }
                public string location { get; set; }
                public string county { get; set; }
                /// <summary>
                /// 0 marks a new review when posting; updates send the diary item's id.
                /// </summary>
                public int itemid { get; set; }
                /// <summary>
                /// Null for a hand-entered review, or the linked restaurant's id.
                /// </summary>
                public string restaurantid { get; set; }
                /// <summary>
                /// Unix seconds, matching what the add and update calls send.
                /// </summary>
                public long date { get; set; }
                public string description { get; set; }
                public int f { get; set; }
                public int s { get; set; }
                public int a { get; set; }
                public bool clubreview { get; set; }
                #endregion
            }
            public class Reviews
            {
                #region Properties

                public List<JalnevoAPI.ReviewsResponse.Review> review { get; set; }

                #endregion
            }

            public class RootObject
            {
                #region Properties
                public int success { get; set; }
                public string error { get; set; }
                public int total { get; set; }
                public JalnevoAPI.ReviewsResponse.Reviews reviews { get; set; }

                #endregion

            }

            /// <summary>
            /// Only success == 1 is checked; the error text and total are left to the caller.
            /// </summary>
            public static bool isOK(JalnevoAPI.ReviewsResponse.RootObject rsp)
            {
                return (rsp.success == 1);
            }
        }

        /// <summary>
        /// Shapes the /settings reply as a list of string key/value pairs under settings.setting.
        /// </summary>
        public class SettingsResponse
        {
            public class Setting
            {
                #region Properties

                public string key { get; set; }
                public string value { get; set; }

                #endregion
            }

            public class Settings
            {
                #region Properties

                public List<JalnevoAPI.SettingsResponse.Setting> setting { get; set; }

                #endregion
            }

            public class RootObject
            {
                #region Properties

                public int success { get; set; }
                public int total { get; set; }
                public JalnevoAPI.SettingsResponse.Settings settings { get; set; }

                #endregion

            }

            /// <summary>
            /// Only success == 1 is checked.
            /// </summary>
            public static bool isOK(JalnevoAPI.SettingsResponse.RootObject rsp)
            {
                return (rsp.success == 1);
            }
        }

        /// <summary>
        /// Reply to adding, updating or deleting a review; reviewid holds the id the server
        /// reports.
        /// </summary>
        public class ReviewResponse
        {
            public class RootObject
            {
                #region Properties

                public int success { get; set; }
                public string error { get; set; }
                public int reviewid { get; set; }

                #endregion

            }

            /// <summary>
            /// Only success == 1 is checked; the error text is not consulted.
            /// </summary>
            public static bool isOK(JalnevoAPI.ReviewResponse.RootObject rsp)
            {
                return (rsp.success == 1);
            }

        }


        /// <summary>
        /// Device type
        /// </summary>
        public enum DEVTYPE
        {
            /// <summary>
            /// Sent as its number in PushResponse.Token.dvtype, so these values must stay 1 and 2.
            /// </summary>
            APPLE = 1,
            ANDROID = 2
        }

        public class PushResponse
        {
            /// <summary>
            /// Request body for /pushnotification; the property names are the JSON keys sent.
            /// </summary>
            public class Token
            {   // for api
                #region Properties
                public string fbtkn { get; set; }
                public string dvid { get; set; }
                public int dvtype { get; set; }
                /// <summary>
                /// Null when the token has not changed, because registerPushTokenAsync clears it in
                /// that case.
                /// </summary>
                public string oldfbtkn { get; set; }
                #endregion
            }

            public class RootObject
            {
                #region Properties
                public int success { get; set; }
                public string error { get; set; }

                #endregion

            }

            /// <summary>
            /// Only success == 1 is checked.
            /// </summary>
            public static bool isOK(JalnevoAPI.PushResponse.RootObject rsp)
            {
                return (rsp.success == 1);
            }

        }

        /// <summary>
        /// Sync action
        /// </summary>
        public enum SyncAction
        {
            /// <summary>
            /// Chooses the endpoint in getRestaurantsAsync: 0 goes to /restaurants, and any other
            /// value goes to /removed.
            /// </summary>
            NEW_RESTAURANTS = 0,
            CLOSED_RESTAURANTS = 1
        }

        /// <summary>
        /// Shapes the reply of getTopListAsync: the items of one list under items.item.
        /// </summary>
        public class TopListResponse
        {
            public class Item
            {
                #region Properties

                public string restaurantid { get; set; }
                public string name { get; set; }
                public string description { get; set; }

                #endregion
            }

            public class Items
            {
                #region Properties

                public List<JalnevoAPI.TopListResponse.Item> item { get; set; }

                #endregion
            }

            public class RootObject
            {
                #region Properties

                public int success { get; set; }
                public int total { get; set; }
                public JalnevoAPI.TopListResponse.Items items { get; set; }

                #endregion

            }

            /// <summary>
            /// Only success == 1 is checked.
            /// </summary>
            public static bool isOK(JalnevoAPI.TopListResponse.RootObject rsp)
            {
                return (rsp.success == 1);
            }

        }


        /// <summary>
        /// Shapes the reply of getTopListsAsync: the available lists under toplists.toplist.
        /// </summary>
        public class TopListsResponse
        {
            public class Toplist
            {
                #region Properties

                public string toplistid { get; set; }
                public string name { get; set; }
                public string description { get; set; }

                #endregion
            }

            public class Toplists
            {
                #region Properties

                public List<JalnevoAPI.TopListsResponse.Toplist> toplist { get; set; }

                #endregion
            }

            public class RootObject
            {
                #region Properties

                public int success { get; set; }
                public string total { get; set; }
                public JalnevoAPI.TopListsResponse.Toplists toplists { get; set; }

                #endregion

            }

            /// <summary>
            /// Only success == 1 is checked.
            /// </summary>
            public static bool isOK(JalnevoAPI.TopListsResponse.RootObject rsp)
            {
                return (rsp.success == 1);
            }

        }

    }

}
