/*
 * Checks the Search tab and the rules beneath it. The tab lists and pins the restaurants near the
 * device and greys out for a user without access. The tests also cover the filter flyout and its
 * description line, location and name searches, the full-screen map, and reuse of list rows. The
 * tests that drive a Host read its screen lines through Lines. The rule tests load the bundled
 * data with LoadBundledData and call DataHelper.searchRestaurantsNearLocation directly at one
 * fixed point, Soho, so their counts and first names depend on that data. StartAsClubMember is
 * shared with other test classes as the way to reach the Search tab signed in with access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using StandIns;
using StandIns.Launcher;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xunit;

namespace Jalnevo.Tests
{
    public class SearchTests
    {
        /// <summary>The lines of one kind on the screen, without their [kind] prefix.</summary>
        internal static List<string> Lines(string screen, string kind) =>
            screen.Split('\n').Where(l => l.StartsWith("[" + kind + "] ")).Select(l => l.Substring(kind.Length + 3)).ToList();

        /// <summary>A first run by a verified club member (role given by the test) who signs in
        /// through the app's own link back from the club web page; ends on the Search tab.</summary>
        internal static Host StartAsClubMember(string first = "Ann")
        {
            // A unique address per call keeps this account from clashing with those made by
            // earlier tests in the shared store.
            var email = first.ToLowerInvariant() + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.org";
            TestApp.Store.Register(first, "Lee", email, "pw1234", TestApp.ServerUrl);
            using (var http = new HttpClient())
                http.GetStringAsync(TestApp.Store.VerificationLink(email)).Wait();
            // The account gets role C before the app starts, so the sign-in below already carries
            // it.
            TestApp.Store.SetRole(email, "C", null);
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            host.Do("tap Close");
            host.Do("answer Close");
            host.Do("tap My Account");
            host.Do("tap Join the Club");
            // Signs in through the link back from the club web page, with the address and password
            // in its query.
            host.Do("tap https://app.jalnevo.example/login?email=" + email + "&pwd=pw1234");
            host.Do("tap Search");
            return host;
        }

        /// <summary>
        /// Without sign-in the search still lists and pins the nearest restaurants, but the list is
        /// disabled and an alert offers a subscription.
        /// </summary>
        [Fact]
        public void SearchTabListsAndPinsTheNearestButIsGreyedWithoutAccess()
        {
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            var screen = host.Do("tap Close");
            var rows = Lines(screen, "row");
            // The default search returns forty restaurants, and the list and the map carry the
            // same forty.
            Assert.Equal(40, rows.Count);
            Assert.StartsWith("The Copper Kettle | 14 Larkspur Row - W1F | British, Modern restaurant in London | Price | £68 | £££ | Food | Very Good", rows[0]);
            // A restaurant without ratings ends its row after the cuisine line, with no price or
            // rating fields.
            Assert.Equal("The Fishery | 6 Marsham Court - SW1P | Fish & chips restaurant in London", rows.Single(r => r.StartsWith("The Fishery")));
            var pins = Lines(screen, "pin");
            Assert.Equal(40, pins.Count);
            // A pin's title joins the name, a club offer note where there is one, and the price
            // band.
            Assert.Equal("The Copper Kettle with Club offer - £££", pins[0]);
            Assert.Equal("Kaiseki Mori - £££££", pins[1]);
            Assert.Contains("[list] (disabled)", screen);
            Assert.Contains("[alert] Limited version: You have not paid", screen);

            // Answering Subscribe opens the subscription page; closing that page brings the
            // limited-version alert back.
            screen = host.Do("answer Subscribe");
            Assert.StartsWith("[page] Subscription", screen);
            Assert.Contains("[alert] Limited version", host.Do("tap Close"));
            host.Do("answer Close");
            // On the disabled list, taps and scrolls only say that the list is disabled, and the
            // zoom button answers with an alert.
            Assert.Contains("the list is disabled", host.Do("tap Kaiseki Mori"));
            Assert.Contains("the list is disabled", host.Do("scroll"));
            Assert.Contains("[alert] Free version: Subscribe to unlock the map zoom feature.", host.Do("tap (ic_zoom_out_map.png)"));
            Assert.Empty(host.Errors);
        }

        [Theory]
        [InlineData(false, true, "[alert] Current location: We're unable to find your current location.")]
        [InlineData(true, false, "[alert] Oops!!: We're unable to work out your current location.")]
        public void WithoutAFixOrPermissionTheSearchSaysSo(bool fix, bool permission, string alert)
        {
            // A null position leaves the device with no fix, and permission false leaves no
            // provider; each case gives its own alert and an empty list.
            var host = TestApp.Start(fix ? (TestApp.LAT, TestApp.LNG) : null, permission);
            var screen = host.Do("tap Close");
            Assert.Contains(alert, screen);
            Assert.Empty(Lines(screen, "row"));
        }

        [Fact]
        public void TheSearchHearsTheDeviceOnlyWhileShownAndAFixThatComesLater()
        {
            var host = TestApp.Start(null);
            host.Do("tap Close");
            host.Do("answer Close");
            // The second answer closes the location alert raised by the missing fix.
            host.Do("answer Close");
            // A fix that arrives later, while the Search tab is shown, is heard and fills the list
            // around it.
            HostDevice.Position = (TestApp.LAT, TestApp.LNG);
            Assert.StartsWith("The Copper Kettle", Lines(host.Do("screen"), "row")[0]);

            host.Do("tap News");
            // This move happens while another tab is shown, so it is missed and the search on menu
            // close still centres on the old point. Setting the same position again once Search is
            // back is heard, and the nearest restaurant changes.
            HostDevice.Position = (51.5033, -0.1130);
            host.Do("tap Search");
            host.Do("answer Close");
            host.Do("menu");
            Assert.StartsWith("The Copper Kettle", Lines(host.Do("menu close"), "row")[0]);
            HostDevice.Position = (51.5033, -0.1130);
            host.Do("menu");
            Assert.StartsWith("Waterloo Wine Rooms", Lines(host.Do("menu close"), "row")[0]);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ScrollingToTheLastRowLoadsTheNextPageOnlyInDistanceOrderWithoutRadius()
        {
            var host = StartAsClubMember();
            // With access the list is enabled and shows the first forty.
            Assert.DoesNotContain("[list] (disabled)", host.Screen());
            Assert.Equal(40, Lines(host.Screen(), "row").Count);
            // Scrolling to the last row loads the next page; only 42 lie within the widest search,
            // so two more arrive.
            Assert.Equal(42, Lines(host.Do("scroll"), "row").Count);

            host.Do("menu");
            // Ordering by price turns paging off, so scrolling leaves the list at forty.
            host.Do("pick Order by: Price");
            Assert.Equal(40, Lines(host.Do("menu close"), "row").Count);
            Assert.Equal(40, Lines(host.Do("scroll"), "row").Count);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void TheFilterFlyoutSearchesAgainOnCloseAndDescribesTheFilter()
        {
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            host.Do("tap Close");
            host.Do("answer Close");
            host.Do("menu");
            host.Do("pick Order by: Food rating");
            host.Do("pick Max Price: £££ (under £75)");
            host.Do("pick Food: 4 (Very Good)");
            var screen = host.Do("tap Partners");
            Assert.Contains("[switch] Partners: on", screen);
            // Refresh reruns the search with the sort, price, food and partner choices, and the
            // label above the map describes them.
            screen = host.Do("tap Refresh");
            Assert.Contains("[label] Sorted by Food rating Filtered by Club PartnersPrice (£££) Food (4)", screen);
            Assert.Equal(new[] { "The Copper Kettle", "La Petite Cour", "The Barley Loft", "The Porcelain Room", "Casa Albarino" },
                Lines(screen, "row").Select(r => r.Split(" | ")[0]));

            // Turning Partners off and resetting price and food leaves only the cuisine in the
            // description; closing the menu searches again without Refresh.
            host.Do("menu");
            host.Do("tap Partners");
            host.Do("pick Max Price: No Max");
            host.Do("pick Food: Any");
            host.Do("pick Cuisine: Italian");
            screen = host.Do("menu close");
            Assert.Contains("[label] Sorted by Food rating Filtered by Cuisine (Italian)", screen);
            Assert.Equal(new[] { "Trattoria Lucchese", "Pasta Fresca", "Pimlico Pasta" }, Lines(screen, "row").Select(r => r.Split(" | ")[0]));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void LocationSearchFindsPlacesThenStationsThenRestaurantNames()
        {
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            host.Do("tap Close");
            host.Do("answer Close");
            host.Do("tap Location");
            // Typed text is matched against places, with the current-location row listed first.
            var screen = host.Do("type Search locations: Cov");
            Assert.Equal(new[] { "Current location", "Covent Garden, London, UK" }, Lines(screen, "row"));
            screen = host.Do("tap Covent Garden");
            Assert.StartsWith("[page] Near Covent Garden", screen);
            Assert.StartsWith("Marlow & Finch", Lines(screen, "row")[0]);
            host.Do("answer Close");

            host.Do("tap Location");
            // A station name matches a station row labelled Tube.
            Assert.Equal(new[] { "Current location", "Piccadilly Circus | Tube" }, Lines(host.Do("type Search locations: Picc"), "row"));
            Assert.StartsWith("Golden Lotus", Lines(host.Do("tap Piccadilly Circus"), "row")[0]);
            host.Do("answer Close");
            host.Do("tap Location");
            // Current location searches around the device's fix, shown as the map's centre.
            screen = host.Do("tap Current location");
            Assert.StartsWith("[page] Current Location", screen);
            Assert.Contains("[map] 51.5136,-0.1365 ", screen);
            host.Do("answer Close");

            host.Do("tap Location");
            // Switching the segment to restaurant names changes the search box; the lower-case
            // "lotus" still finds the name.
            screen = host.Do("tap Restaurant name");
            Assert.Contains("[segment] *Restaurant name", screen);
            Assert.Contains("[search] Search restaurants: ", screen);
            Assert.Equal(new[] { "Golden Lotus | 62 Gerrard Court, W1D 5PR, London" }, Lines(host.Do("type Search restaurants: lotus"), "row"));
            Assert.StartsWith("[page] Golden Lotus", host.Do("tap Golden Lotus"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void TheFullScreenMapSearchesTheRegionItIsPannedTo()
        {
            var host = StartAsClubMember();
            // The zoom button hides the list and shows the map full screen; panning searches the
            // region now shown, so only pins inside it remain.
            var screen = host.Do("tap (ic_zoom_out_map.png)");
            Assert.DoesNotContain("[row]", screen);
            screen = host.Do("pan 51.5033,-0.1130");
            Assert.Equal(new[] { "Waterloo Wine Rooms - £££" }, Lines(screen, "pin"));
            // Leaving full screen lists the restaurants of the panned region, and a further pan
            // searches again.
            screen = host.Do("tap (ic_zoom_out_map.png)");
            Assert.Equal(new[] { "Waterloo Wine Rooms" }, Lines(screen, "row").Select(r => r.Split(" | ")[0]));
            Assert.Equal(new[] { "Waterloo Wine Rooms - £££" }, Lines(host.Do("pan 51.5136,-0.1365"), "pin"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ARowTappedShowsAlonePinnedAndItsPinsInfoWindowOrASecondTapOpensIt()
        {
            var host = StartAsClubMember();
            // Tapping a row shows that restaurant alone on the map, centred on its position;
            // tapping its pin and then its info window opens the page.
            var screen = host.Do("tap Golden Lotus");
            Assert.Equal(new[] { "Golden Lotus - £" }, Lines(screen, "pin"));
            Assert.Contains("[map] 51.5115,-0.1318 ", screen);
            host.Do("pin Golden Lotus");
            Assert.StartsWith("[page] Golden Lotus", host.Do("info Golden Lotus"));
            Assert.StartsWith("[page] Search", host.Do("back"));
            // A second tap on the row that was tapped last opens the page directly.
            Assert.StartsWith("[page] Golden Lotus", host.Do("tap Golden Lotus"));
            host.Do("back");

            // Tapping a different row in between changes which row counts as tapped last, so the
            // page opens only on the second tap of the same row.
            host.Do("tap Lima Verde");
            host.Do("tap Kaiseki Mori");
            Assert.StartsWith("[page] Kaiseki Mori", host.Do("tap Kaiseki Mori"));
            Assert.StartsWith("[page] Search", host.Do("back"));
            Assert.Empty(host.Errors);
        }

        /// <summary>The text of each visible label and the file of each visible image, in order.</summary>
        static IEnumerable<string> Shown(View v) =>
            !v.IsVisible ? Enumerable.Empty<string>()
            : v is Layout<View> ly ? ly.Children.SelectMany(Shown)
            : new[] { v is Label l ? l.FormattedText?.ToString() ?? l.Text : ((FileImageSource)((Image)v).Source)?.File };

        [Fact]
        public void ARowReboundToAnotherRestaurantShowsWhatANewRowShows()
        {
            // Builds the map page directly; the list is the third child of the detail page's stack
            // layout.
            LoadBundledData();
            var list = (ListView)((StackLayout)((ContentPage)((NavigationPage)new RestaurantsOnMapPage().Detail).CurrentPage).Content).Children[2];
            // Real records come from one search at the fixed point; lowering one record's Year
            // makes it last year's.
            var found = DataHelper.searchRestaurantsNearLocation(Soho, new DataHelper.Filter(), out _, 40);
            found.Single(r => r.Name == "La Petite Cour").Year--;
            // rated with and without a club offer, last year's with and without one
            var rsts = new[] { "The Copper Kettle", "Kaiseki Mori", "La Petite Cour", "The Fishery" }.Select(n => found.Single(r => r.Name == n)).ToList();
            // Every ordered pair is tried, a restaurant rebound to itself included, making sixteen
            // cases.
            foreach (var first in rsts)
                foreach (var then in rsts)
                {
                    // a list that recycles its rows binds one row to another restaurant
                    var row = (ViewCell)list.ItemTemplate.CreateContent();
                    // A row bound to one restaurant and then to another must show the same as a
                    // row bound once to the second.
                    row.BindingContext = first;
                    row.BindingContext = then;
                    var fresh = (ViewCell)list.ItemTemplate.CreateContent();
                    fresh.BindingContext = then;
                    // Shown lists only the visible labels and images, in order, so a label left
                    // visible by the first binding makes the two sequences differ.
                    Assert.Equal(Shown(fresh.View), Shown(row.View));
                }
        }

        // ---- the rules the search rests on ----

        static readonly DataHelper.Location Soho = new DataHelper.Location(TestApp.LAT, TestApp.LNG);

        /// <summary>
        /// Starts the activity and loads the bundled databases. The main looper then runs until
        /// idle so the asynchronous load finishes. Last, the bundled surveys are made this year's.
        /// Every direct DataHelper test calls it first.
        /// </summary>
        static void LoadBundledData()
        {
            TestApp.StartActivity();
            new DataHelper().initDatabasesAsync(new ProgressBar());
            MainLooper.RunUntilIdle();
            TestApp.SurveysOfThisYear();
        }

        static List<string> Names(List<DataHelper.Restaurant> found) => found.Select(r => r.Name).ToList();

        [Theory]
        // the radius triples from half a mile until nmax are found or it passes the 30 mile cap
        [InlineData(1, 1, 7)]
        [InlineData(40, 40, 42)]
        [InlineData(80, 42, 42)]
        public void TheRadiusWidensUntilEnoughAreFoundOrTheCapIsReached(int nmax, int count, int total)
        {
            LoadBundledData();
            // t counts the matches in the radius where the search stopped, before the list is cut
            // to nmax: 7 for nmax 1, and 42 for both 40 and 80.
            var found = DataHelper.searchRestaurantsNearLocation(Soho, new DataHelper.Filter(), out int t, nmax);
            Assert.Equal(count, found.Count);
            Assert.Equal(total, t);
            Assert.Equal("The Copper Kettle", found[0].Name);
            // A null location gives null rather than an empty list.
            Assert.Null(DataHelper.searchRestaurantsNearLocation(null, new DataHelper.Filter(), out t, nmax));
        }

        [Theory]
        // a fixed radius or a map span is one query, never cut to nmax
        [InlineData(1, 0, 2, 6, 14)]
        [InlineData(0, 0.02, 2, 6, 6)]
        public void AFixedRadiusOrMapSpanSearchesOnceAndKeepsAllItFinds(double radius, double span, int nmax, int count, int total)
        {
            LoadBundledData();
            // A span of 0 leaves MapSpan null, so the first case searches only the fixed radius.
            // nmax is 2 in both cases, yet six come back.
            var flt = new DataHelper.Filter { Radius = radius, MapSpan = span > 0 ? new MapSpan(new Position(TestApp.LAT, TestApp.LNG), span, span) : null };
            var found = DataHelper.searchRestaurantsNearLocation(Soho, flt, out int t, nmax);
            Assert.Equal(count, found.Count);
            Assert.Equal(total, t);
        }

        [Theory]
        // the nearest five, reordered; ties keep their distance order
        [InlineData(DataHelper.SORTBY.DISTANCE, "The Copper Kettle|Kaiseki Mori|Golden Lotus|Lima Verde|Fitzrovia Noodle Bar")]
        [InlineData(DataHelper.SORTBY.PRICE, "Kaiseki Mori|The Copper Kettle|Lima Verde|Golden Lotus|Fitzrovia Noodle Bar")]
        [InlineData(DataHelper.SORTBY.FOOD, "Kaiseki Mori|The Copper Kettle|Lima Verde|Golden Lotus|Fitzrovia Noodle Bar")]
        [InlineData(DataHelper.SORTBY.SERVICE, "Kaiseki Mori|The Copper Kettle|Lima Verde|Fitzrovia Noodle Bar|Golden Lotus")]
        [InlineData(DataHelper.SORTBY.AMBIENCE, "The Copper Kettle|Kaiseki Mori|Lima Verde|Fitzrovia Noodle Bar|Golden Lotus")]
        public void EachSortOrderReordersTheNearest(DataHelper.SORTBY sort, string names)
        {
            LoadBundledData();
            // With nmax 5 only the five nearest are sorted, so only the order changes between
            // cases, never the set.
            var found = DataHelper.searchRestaurantsNearLocation(Soho, new DataHelper.Filter { SortBy = sort }, out _, 5);
            Assert.Equal(names.Split('|'), Names(found));
        }

        [Theory]
        [InlineData("MaxPrice=60", 28, "Golden Lotus")]
        [InlineData("MinPrice=100", 1, "Kaiseki Mori")]
        [InlineData("MinPrice=100,MaxPrice=45", 40, "The Copper Kettle")]
        [InlineData("MinFood=5", 2, "Kaiseki Mori")]
        [InlineData("MinService=5", 3, "Kaiseki Mori")]
        [InlineData("MinAmbience=5", 2, "Marlow & Finch")]
        [InlineData("CuisineId=119", 3, "Trattoria Lucchese")]
        [InlineData("ClubOffers=1", 8, "The Copper Kettle")]
        public void EachFilterNarrowsTheSearch(string filter, int count, string first)
        {
            LoadBundledData();
            var flt = new DataHelper.Filter();
            // Each pair names a Filter property set by reflection. A bool property takes "1" as
            // true and anything else as false, while other properties are parsed as int:
            // "ClubOffers=1" sets true and "MinFood=5" sets 5.
            foreach (var kv in filter.Split(',').Select(s => s.Split('=')))
            {
                var prop = typeof(DataHelper.Filter).GetProperty(kv[0]);
                prop.SetValue(flt, prop.PropertyType == typeof(bool) ? (object)(kv[1] == "1") : int.Parse(kv[1]));
            }
            var found = DataHelper.searchRestaurantsNearLocation(Soho, flt, out _, 40);
            Assert.Equal(count, found.Count);
            Assert.Equal(first, found[0].Name);
            // Restates the filter rules for every result. A maximum alone requires a known price
            // below it, and a minimum alone a price above it. When both are set, neither bound
            // applies, as the case with minimum 100 and maximum 45 returning all forty shows.
            // Ratings are lower bounds, and cuisine and club offer apply only when set.
            Assert.All(found, r => Assert.True(
                (flt.MaxPrice == 0 || flt.MinPrice != 0 || (r.Price > 0 && r.Price < flt.MaxPrice))
                && (flt.MinPrice == 0 || flt.MaxPrice != 0 || r.Price > flt.MinPrice)
                && r.Food >= flt.MinFood && r.Service >= flt.MinService && r.Ambience >= flt.MinAmbience
                && (flt.CuisineId == 0 || r.CuisineId == flt.CuisineId) && (!flt.ClubOffers || r.HasClubOffer), r.Name));
        }

        [Theory]
        [InlineData(-1, "£")]
        [InlineData(45, "££")]
        [InlineData(60, "£££")]
        [InlineData(75, "££££")]
        [InlineData(100, "£££££")]
        public void PricesFallInTheirBands(int price, string band)
        {
            // Each case pins one band: an unknown price of -1 falls in the lowest band, and 45,
            // 60, 75 and 100 each reach the next.
            Assert.Equal(band, DataHelper.getPriceRange(price));
        }

        [Theory]
        [InlineData("", "Sorted by Distance")]
        [InlineData("Sort=Price,All within=1 mile", "Sorted by Price Within (1 mile) ")]
        [InlineData("Price=£££££ (Over £100),Service=5 (Exceptional),Ambience=1 (Poor)", "Sorted by Distance Filtered by Price (£££££) Service (5) Ambience (1) ")]
        public void TheLineAboveTheMapDescribesTheFilter(string choices, string description)
        {
            LoadBundledData();
            var page = new RestaurantsOnMapPage();
            // The filter table is the first child of the master page's stack layout, and its
            // cells' stack layouts hold the pickers, found by title.
            var table = (TableView)((StackLayout)((ContentPage)page.Master).Content).Children[0];
            var controls = table.Root.SelectMany(s => s).OfType<ViewCell>().Select(c => c.View).OfType<StackLayout>().SelectMany(l => l.Children).ToList();
            foreach (var choice in choices.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split('=')))
            {
                var picker = controls.OfType<Picker>().Single(p => p.Title == choice[0]);
                // A label not among the picker's items gives IndexOf -1, which leaves the picker
                // with no selection.
                picker.SelectedIndex = picker.Items.IndexOf(choice[1]);
            }
            // Opening and then closing the flyout runs the close handling, which rewrites the
            // description in the first child of the detail page's content.
            page.IsPresented = true;
            page.IsPresented = false;
            var detail = (ContentPage)((NavigationPage)page.Detail).CurrentPage;
            // Each filter part ends with a space; with no choices only the sort remains, with no
            // trailing space.
            Assert.Equal(description, ((Label)((StackLayout)detail.Content).Children[0]).Text);
        }
    }
}
