/*
 * Checks the restaurant detail page: the HTML it builds from a record, its toolbar and headings,
 * the links it hands to the device, the club join and booking pages, sign-in through a link back
 * from a club web page, and the native views behind the custom controls. Shown finds the top page
 * through the modal, tab, navigation and master-detail layers. Find searches the logical tree for
 * a control, and Native fetches the platform view its renderer made, so assertions read what the
 * Android view actually holds. Lines and StartAsClubMember come from SearchTests through the
 * static using.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Android.Webkit;
using StandIns;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static Jalnevo.Tests.SearchTests;

namespace Jalnevo.Tests
{
    public class RestaurantPageTests
    {
        /// <summary>The page on top: the modal page, else the current tab's current page.</summary>
        static Page Shown()
        {
            Page p = Application.Current.MainPage;
            // Only the last modal page is taken, as it covers everything beneath it.
            if (p.Navigation.ModalStack.Count > 0)
                p = p.Navigation.ModalStack.Last();
            // Loops because the containers can nest, for example a tab holding a navigation page
            // whose current page is a master-detail page; it stops at the first page that is none
            // of the three.
            for (; ; )
            {
                if (p is TabbedPage tp) p = tp.CurrentPage;
                else if (p is NavigationPage np) p = np.CurrentPage;
                else if (p is MasterDetailPage md) p = md.Detail;
                else return p;
            }
        }

        /// <summary>
        /// Returns the first match in depth-first order, the element itself before its children, or
        /// null when nothing matches.
        /// </summary>
        static T Find<T>(Element e) where T : Element =>
            e as T ?? ((IElementController)e).LogicalChildren.Select(Find<T>).FirstOrDefault(c => c != null);

        /// <summary>
        /// The ?. gives null instead of throwing when the element has no renderer; as V also gives
        /// null when the renderer's view is of another type.
        /// </summary>
        static V Native<V>(Element e) where V : class => Renderers.Get(e)?.View as V;

        /// <summary>The HTML the shown page's web view holds.</summary>
        static string Html() => Native<Android.Webkit.WebView>(Find<Xamarin.Forms.WebView>(Shown())).Data;

        [Fact]
        public void RestaurantPageShowsTheRecordSendsLinksOutAndOffersTheClubAndBooking()
        {
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            host.Do("tap Close");
            host.Do("answer Close");
            host.Do("tap Location");
            host.Do("tap Restaurant name");
            host.Do("type Search restaurants: Lantern");
            // The Location segment leads to a restaurant-name search; tapping the single result
            // opens its detail page.
            var screen = host.Do("tap The Lantern House");
            Assert.Equal(new[] { "Book" }, Lines(screen, "toolbar"));
            // The section headings must appear in exactly this order.
            Assert.Equal(new[] { "The Lantern House", "Ratings", "Club offers", "Jalnevo says", "Survey", "From the owner", "The chef", "Features", "Menus", "Private dining", "Contact" },
                Lines(screen, "heading"));
            var html = Html();
            Assert.Contains("<b>Food</b> 4 Very Good", html);
            Assert.Contains("&pound;78</span> <span>££££", html);
            // Three survey years appear but the oldest year does not, which matches the limit of
            // three survey tabs in the theory below.
            foreach (var part in new[] { "<a>2026</a>", "<a>2025</a>", "<a>2024</a>", "Opening hours: Daily 12pm-10.30pm", "Stop press:</b> Closed for refurbishment",
                "Hot Newcomer", "3<i class=\"fa fa-star\"></i> SRA Rating", "Mara Quinn cooks", "The Library seats 14", "hello@<wbr>lanternhouse.example" })
                Assert.Contains(part, html);
            Assert.DoesNotContain("<a>2023</a>", html);
            // A guest sees the join offer twice on the page, and both copies point at the same
            // join address.
            Assert.Equal(2, Lines(screen, "link").Count(l => l == "Join the Club -> https://app.restaurantguide.example/club_join"));

            // Phone, email and menu links leave the app as tel:, mailto: and web addresses for the
            // device to open.
            Assert.StartsWith("[opened] tel:020 7946 0131", host.Do("tap 020 7946 0131"));
            // The tap matches the first part of the address, which the HTML splits with <wbr> so
            // that it can wrap.
            Assert.StartsWith("[opened] mailto:hello@lanternhouse.example", host.Do("tap hello@"));
            Assert.StartsWith("[opened] https://www.lanternhouse.example/lunch.pdf", host.Do("tap Set lunch"));

            screen = host.Do("tap Join the Club");
            Assert.StartsWith("[page] Join the Club", screen);
            Assert.Contains("[web] https://www.jalnevo.example/club/join/mobile.php", screen);
            // the club page hands a link back into the app to the restaurant page, which asks a guest to log in
            Assert.StartsWith("[page] Login", host.Do("tap https://app.jalnevo.example/login"));
            host.Do("back");
            Assert.Contains("[web] https://www.jalnevo.example/api/v1/booking.php?id=20031", host.Do("tap Book"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AClubMemberSeesTheClubOfferInsteadOfTheJoinBars()
        {
            // The member has role C, so the page shows the club offer and no join links.
            var host = StartAsClubMember();
            host.Do("tap Location");
            host.Do("tap Restaurant name");
            host.Do("type Search restaurants: Copper");
            var screen = host.Do("tap The Copper Kettle");
            Assert.Contains("[heading] Club offer at The Copper Kettle", screen);
            Assert.DoesNotContain("club_join", screen);
            var html = Html();
            Assert.Contains("Club offer available <button", html);
            Assert.Contains("<p>10% off the food bill, Sunday to Thursday.</p>", html);
            Assert.Contains("Mention the club when booking. Not valid in December.", html);
            Assert.Empty(host.Errors);
        }

        [Theory]
        // ratings only for this year's survey, up to three survey tabs, the closed notice for a closed record,
        // the chef without a picture for a record without images
        [InlineData("20001", null, true, "&pound;68</span> <span>£££|Opening hours: Mon-Sat 12pm-11pm|<a>2026</a>|<a>2025</a>", "This restaurant has closed|<h2>Menus</h2>")]
        [InlineData("20022", null, false, "<a>2025</a>|Fish & chips restaurant in London|<b>Food</b> 3 Good", "<h2>Ratings</h2>|Opening hours|<h2>The chef</h2>")]
        [InlineData("20009", "Status=2", false, "This restaurant has closed.|<h2>Ratings</h2>", "<h2>Menus</h2>")]
        [InlineData("20031", "Response=replace(Response, '\"images\"', '\"none\"')", true, "<h2>The chef</h2>|Mara Quinn cooks", "background-image")]
        public void TheRestaurantHtmlFollowsTheRecord(string restId, string change, bool book, string shown, string hidden)
        {
            // Builds the page directly, with no Host. The bundled data is loaded as the app does
            // it and its surveys are made this year's, then an optional change is made to the
            // record before the page reads it.
            TestApp.StartActivity();
            new DataHelper().initDatabasesAsync(new ProgressBar());
            MainLooper.RunUntilIdle();
            TestApp.SurveysOfThisYear();
            // A null change leaves the bundled record as it is; otherwise the SET clause from the
            // case is applied to that one RestId in the database file under local application
            // data.
            if (change != null)
                using (var db = new SQLite.SQLiteConnection(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jalnevo2023.db3")))
                    db.Execute("UPDATE Restaurant SET " + change + " WHERE RestId=?", restId);
            var page = new RestaurantDetailPage(DataHelper.RestaurantByRestId(restId));
            var html = ((HtmlWebViewSource)Find<Xamarin.Forms.WebView>(page).Source).Html;
            // shown and hidden each hold '|'-separated fragments, and every fragment is checked on
            // its own.
            Assert.All(shown.Split('|'), s => Assert.Contains(s, html));
            Assert.All(hidden.Split('|'), s => Assert.DoesNotContain(s, html));
            // book says whether the record offers booking; the Book toolbar item must be present
            // exactly then.
            Assert.Equal(book, page.ToolbarItems.Any(t => t.Text == "Book"));
        }

        [Theory]
        [InlineData("pw1234", "[page] My Account")]
        [InlineData("wrong", "[page] Login")]
        public void AClubWebPageLinkBackIntoTheAppSignsTheMemberIn(string pwd, string after)
        {
            // A fresh address per run keeps this registration from clashing with accounts left in
            // the shared store by earlier runs.
            var email = "bo" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.org";
            TestApp.Store.Register("Bo", "Ray", email, "pw1234", TestApp.ServerUrl);
            using (var http = new HttpClient())
                http.GetStringAsync(TestApp.Store.VerificationLink(email)).Wait();
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            host.Do("tap Close");
            host.Do("answer Close");
            host.Do("tap My Account");
            Assert.Contains("[web] https://www.jalnevo.example/club/join/mobile.php\n", host.Do("tap Join the Club"));
            Assert.Contains("[web] https://www.jalnevo.example/club/info/", host.Do("tap https://www.jalnevo.example/club/info/"));
            // The link back carries the address and password in its query. With the right password
            // the app signs in and shows My Account; with a wrong one it stays on Login.
            var screen = host.Do("tap https://app.jalnevo.example/autologin?email=" + email + "&pwd=" + pwd);
            Assert.StartsWith(after, screen);
            if (pwd == "pw1234")
            {
                Assert.Contains("[heading] Hello", screen);
                Assert.NotEmpty(AppHelper.userTokenSetting);
                // Once signed in, the join page opens with the token and the user id appended.
                Assert.Contains("[web] https://www.jalnevo.example/club/join/mobile.php?tkn=" + AppHelper.userTokenSetting + "&userid=" + AppHelper.userIdSetting, host.Do("tap Join the Club"));
            }
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void TheCustomControlsNativePartsCarryTheirSettings()
        {
            var host = StartAsClubMember();
            // Club-offer markers must use one drawable and all others another; the next assertion
            // requires at least one offer marker, so this check cannot pass on an empty map.
            var map = Native<Android.Gms.Maps.MapView>(Find<HardenMap>(Shown())).Map;
            Assert.All(map.Markers, m => Assert.Equal(m.Title.Contains("with Club offer") ? Droid.Resource.Drawable.map_marker_mobay : Droid.Resource.Drawable.map_marker_harden, m.Icon.ResourceId));
            Assert.Contains(map.Markers, m => m.Icon.ResourceId == Droid.Resource.Drawable.map_marker_mobay);

            host.Do("tap Location");
            // The native radio group is taken here and read after the tap; then the first button's
            // text is blue and the second's white.
            var segments = Native<Android.Widget.RadioGroup>(Find<SegmentedControl>(Shown()));
            host.Do("tap Restaurant name");
            Assert.Equal(new[] { Color.Blue.ToAndroid().ToArgb, Color.White.ToAndroid().ToArgb },
                Enumerable.Range(0, 2).Select(i => ((Android.Widget.RadioButton)segments.GetChildAt(i)).TextColor.ToArgb));
            host.Do("type Search restaurants: Copper");
            host.Do("tap The Copper Kettle");
            host.Do("tap Add Review");
            // The review editor's native EditText carries the placeholder text as its hint, in the
            // app's grey.
            var hint = Native<Android.Widget.EditText>(Find<PlaceholderEditor>(Shown()));
            Assert.Equal("Write your review", hint.Hint);
            Assert.Equal(JalnevoHelper.Grey.ToAndroid().ToArgb, hint.HintTextColor.ToArgb);

            host.Do("tap My Account");
            var member = Native<Android.Webkit.WebView>(Find<FullHeightWebView>(Shown()));
            // The member page's web view must use the control's own client, not the stock Forms
            // one.
            Assert.DoesNotContain("Forms", member.WebViewClient.GetType().Name);
            // another full-height web view beside it leaves its links to it
            Renderers.AttachAll(new FullHeightWebView(), Droid.MainActivity.thisMainActivity);
            // The link still opens in the app, so the second view did not take over its handling.
            Assert.StartsWith("[page] Club Partners", host.Do("tap Club partners"));
            Assert.Empty(host.Errors);

            // A fresh start shows the first page, whose transparent web view must have a zero ARGB
            // background.
            host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            Assert.Equal(0, Native<Android.Webkit.WebView>(Find<TransparentWebView>(Shown())).BackgroundColor.ToArgb);
            Assert.Empty(host.Errors);
        }
    }
}
