/*
 * Drives the app's start-up through the test host: a first run shows Welcome while the bundled
 * restaurants load, then the subscription offer, whose Close opens the four tabs. A load that
 * stopped part-way is completed on the next start. A start after a finished load opens Search
 * directly.
 */
using System;
using System.IO;
using System.Linq;
using Jalnevo;
using Xunit;

namespace Jalnevo.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstRunLoadsTheDataThenOffersTheSubscriptionWhoseCloseLeadsToTheTabs()
        {
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            // The flag is already set when Start returns, so the load finished before the
            // subscription page appeared.
            Assert.True(AppHelper.isDatabaseLoaded);
            var welcome = Assert.Single(host.Passed);
            Assert.StartsWith("[page] Welcome", welcome);
            // The Welcome text holds one progress line, such as "73%"; trimming the percent sign
            // and parsing gives 73, which must exceed 50.
            Assert.True(int.Parse(Assert.Single(SearchTests.Lines(welcome, "progress")).TrimEnd('%')) > 50);
            var screen = host.Screen();
            Assert.StartsWith("[page] Subscription", screen);

            screen = host.Do("tap Close");
            Assert.Contains("[tab] *Search", screen);
            Assert.Contains("[tab] News", screen);
            Assert.Contains("[tab] Top Lists", screen);
            Assert.Contains("[tab] My Account", screen);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AFirstLoadThatStoppedPartWayIsCompletedOnTheNextStartWithoutDuplicates()
        {
            var asset = Path.Combine(AppContext.BaseDirectory, "Assets", "data", "rest.json");
            var bundled = File.ReadAllText(asset);
            try
            {
                File.WriteAllText(asset, bundled.Replace("\n", "\r\n")); // as a checkout with CRLF line ends has it
                TestApp.Start((TestApp.LAT, TestApp.LNG));
                // the first load stopped after 20 restaurants
                using (var db = new SQLite.SQLiteConnection(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jalnevo2023.db3")))
                    db.Execute("DELETE FROM Restaurant WHERE Id > 20");
                // Clearing the flag makes the restart treat the load as unfinished, so it shows
                // Welcome again and adds back the deleted rows.
                AppHelper.isDatabaseLoaded = false;

                var host = TestApp.Restart((TestApp.LAT, TestApp.LNG));
                Assert.StartsWith("[page] Welcome", Assert.Single(host.Passed));
                Assert.True(AppHelper.isDatabaseLoaded);
                // The 42 ids 20001 to 20042 all have five digits, so string order equals numeric
                // order, and a row loaded twice would fail the comparison.
                Assert.Equal(Enumerable.Range(20001, 42).Select(i => i.ToString()),
                    DataHelper.searchRestaurants(null).Select(r => r.RestId).OrderBy(i => i));
            }
            finally
            {
                File.WriteAllText(asset, bundled);
            }
        }

        [Fact]
        public void ALaterStartGoesStraightToTheTabs()
        {
            TestApp.Start((TestApp.LAT, TestApp.LNG));
            // The first Start finished the load, so this restart skips both Welcome and the offer.
            var host = TestApp.Restart((TestApp.LAT, TestApp.LNG));
            var screen = host.Screen();
            Assert.StartsWith("[page] Search", screen);
            Assert.Contains("[tab] My Account", screen);
        }
    }
}
