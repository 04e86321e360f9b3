/*
 * Checks the start-up work: remote settings are loaded once the tabs show, and a later start runs
 * a background sync that adds new restaurants and applies closures. RestartAndSync polls both
 * last-sync marks until each reaches the newest seeded change, so tests read the database only
 * after both passes. TestApp.Store is changed before a restart to give the sync something to
 * apply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Jalnevo;
using StandIns.Launcher;
using Xunit;
using static Jalnevo.JalnevoAPI;

namespace Jalnevo.Tests
{
    /// <summary>The start-up work: remote settings, the background sync of restaurants.</summary>
    public class SyncTests
    {
        // the stand-in's seed: the newest change, and the newest closure (Golden Lotus, 20009)
        const long NEWEST = 1796468400, NEWEST_CLOSED = 1796115600;

        /// <summary>
        /// The last-sync mark for one action in Unix seconds, so it compares directly with NEWEST
        /// and NEWEST_CLOSED.
        /// </summary>
        static long Synced(SyncAction act) => JalnevoHelper.ToUnixTimeSeconds(AppHelper.getLastSyncdSetting(act));

        /// <summary>A later start: waits (bounded) until its background sync has run both passes.</summary>
        static Host RestartAndSync()
        {
            var host = TestApp.Restart((TestApp.LAT, TestApp.LNG));
            var sw = Stopwatch.StartNew();
            // Both marks must reach the seed; the loop asks the host for its screen every 100 ms
            // and fails after 30 seconds.
            while (Synced(SyncAction.NEW_RESTAURANTS) < NEWEST || Synced(SyncAction.CLOSED_RESTAURANTS) < NEWEST_CLOSED)
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "the background sync did not finish");
                host.Do("screen");
                Thread.Sleep(100);
            }
            return host;
        }

        [Fact]
        public void StartUpLoadsTheSettingsAndALaterStartSyncsTheNewRestaurants()
        {
            var host = ContentTests.Tabs();
            host.Do("tap Top Lists");
            host.Do("tap Hot newcomers");
            // The newcomer is not in the local data yet, so tapping it leaves the list page open.
            Assert.StartsWith("[page] Hot newcomers", host.Do("tap Harbour & Vine")); // not in the guide yet
            host.Do("tap My Account");
            Assert.Equal("25", AppHelper.getSetting("club_monthly_fee", null));
            // The fee comes from the remote settings and is rendered into the My Account HTML with
            // an escaped pound sign.
            Assert.Contains("&pound;25 a month", ContentTests.Html());

            host = RestartAndSync();
            // every open bundled restaurant (all but Golden Lotus) and the three openings
            var found = DataHelper.searchRestaurantsNearLocation(new DataHelper.Location(TestApp.LAT, TestApp.LNG), new DataHelper.Filter(), out _, 100);
            Assert.Equal(Enumerable.Range(20001, 42).Where(i => i != 20009).Concat(new[] { 20051, 20052, 20053 }),
                found.Select(r => int.Parse(r.RestId)).OrderBy(i => i));

            if (host.Screen().Contains("[alert]"))
                host.Do("answer Close");
            host.Do("tap Top Lists");
            host.Do("tap Hot newcomers");
            var screen = host.Do("tap Harbour & Vine");
            Assert.StartsWith("[page] Harbour & Vine", screen);
            Assert.Contains("[link] 020 7946 0151", screen);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ClosedRestaurantsLeaveTheSearchesAndOnesTheGuideNeverHeldStayOut()
        {
            TestApp.Start((TestApp.LAT, TestApp.LNG));
            TestApp.Store.SetRestaurantStatus("19870", 2); // closed again: it counts as changed now
            RestartAndSync();

            var lotus = DataHelper.RestaurantByRestId("20009");
            Assert.Equal(2, lotus.Status);
            Assert.Empty(DataHelper.searchRestaurants("Golden Lotus"));
            var near = DataHelper.searchRestaurantsNearLocation(new DataHelper.Location(lotus.Latitude, lotus.Longitude), new DataHelper.Filter(), out _, 10);
            Assert.Equal(10, near.Count);
            Assert.DoesNotContain(near, r => r.RestId == "20009");
            // 19870 was never in the local data, so its closure adds no row.
            Assert.Null(DataHelper.RestaurantByRestId("19870"));
            // Closing 19870 again made it the newest closure, so the closed mark passes NEWEST.
            Assert.True(Synced(SyncAction.CLOSED_RESTAURANTS) > NEWEST);
        }

        [Fact]
        public void TheSyncPagesThroughMoreChangesThanAPageHolds()
        {
            // 130 ids from 40001 to 40130, more than one page holds; latitudes spread by id % 100
            // times 0.001, so 40130 gives 55.93.
            var ids = Enumerable.Range(1, 130).Select(i => (40000 + i).ToString()).ToList();
            try
            {
                foreach (var id in ids)
                    TestApp.Store.AddRestaurant(id, "Northern Table " + id, 55.9 + int.Parse(id) % 100 * 0.001, -3.19);
                TestApp.Start((TestApp.LAT, TestApp.LNG));
                RestartAndSync();

                Assert.Equal(ids, DataHelper.searchRestaurants("Northern Table").Select(r => r.RestId));
                Assert.True(Synced(SyncAction.NEW_RESTAURANTS) > NEWEST);
                // each record's lookup has closed its connection again
                var dbfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jalnevo2023.db3");
                // Counts the descriptors under /proc/self/fd that point at the database file; at
                // most one may remain open after the sync.
                Assert.InRange(new DirectoryInfo("/proc/self/fd").GetFileSystemInfos().Count(f => f.LinkTarget == dbfile), 0, 1);
            }
            finally
            {
                // later syncs (of other tests) then only see them as removed
                foreach (var id in ids)
                    TestApp.Store.SetRestaurantStatus(id, 3);
            }
        }
    }
}
