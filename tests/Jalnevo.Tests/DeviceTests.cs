/*
 * Checks the Android-side helpers the app relies on: push messages turned into notifications, the
 * log page and its line limit, and LocationHelper starting, stopping and restarting updates.
 * HostDevice holds process-wide state, the posted notifications and the device position, which a
 * test sets before the app reacts. After a position change, host.Do("screen") lets queued work run
 * so the new fix reaches listeners. AppHelper.logText is static as well, so the log tests reset or
 * clear it themselves.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Jalnevo;
using Jalnevo.Droid;
using StandIns;
using Torrivan.Droid;
using Xamarin.Forms;
using Xunit;

namespace Jalnevo.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void APushMessageIsPostedAsANotificationThatOpensTheApp()
        {
            // The notification list is shared by all tests and is cleared under its own lock
            // before this test starts.
            lock (HostDevice.Notifications)
                HostDevice.Notifications.Clear();
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            // A push with an empty title and body carries data only and must post no notification.
            Assert.DoesNotContain("[notification]", host.Do("push |")); // data only
            Assert.Empty(host.Errors);
            var screen = host.Do("push Table news|A new review is up");

            Assert.Contains("[notification] Table news: A new review is up", screen);
            // Single also proves that the data-only push above added no entry.
            var n = HostDevice.Notifications.Single();
            Assert.Equal(typeof(MainActivity), n.ContentIntent.Intent.Component);
            Assert.True(n.AutoCancel);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void TheLogPageShowsTheHeaderThenTheLogAndClearEmptiesIt()
        {
            // The expected version text comes from the manifest copied to the output folder, so
            // the test follows a version change without being edited.
            var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            foreach (var c in new[] { "tap Close", "answer Close", "tap My Account", "tap My Account" })
                host.Do(c);
            var culture = CultureInfo.CurrentCulture;
            // The log page's Culture line follows the current culture. Pinning en-GB makes that
            // line known in advance, and the finally block restores the previous culture even if
            // the tap throws.
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            string screen;
            try { screen = host.Do("tap Log"); }
            finally { CultureInfo.CurrentCulture = culture; }

            Assert.Contains("Version: " + manifest.Attribute(android + "versionName").Value + "\nVersion code: "
                + manifest.Attribute(android + "versionCode").Value + "\nisDatabaseLoaded: True\n", screen);
            Assert.Contains("subscriptionExpires: not set\n", screen);
            // The log body starts at the header's last line and the blank line after it; if that
            // text is missing, IndexOf returns -1 and Substring throws, failing the test.
            var log = screen.Substring(screen.IndexOf("Culture: en-GB\n\n"));
            Assert.Contains(" RestorePurchase start\n", log);

            screen = host.Do("tap Clear");
            Assert.Contains("[editor] : \n", screen);
            Assert.Equal("", AppHelper.logText);
        }

        [Fact]
        public void TheLogRestartsOnceItHoldsMoreThanAHundredLines()
        {
            TestApp.StartActivity();
            AppHelper.logText = "";
            // 101 entries give 100 separators, so Split yields 101 pieces: the log is full but has
            // not yet restarted.
            for (int i = 1; i <= 101; i++)
                Logger.writeLog("line " + i);
            Assert.Equal(101, AppHelper.logText.Split('\n').Length);
            Assert.EndsWith(" line 101", AppHelper.logText);

            // The 102nd write finds more than a hundred lines, so the log starts over holding only
            // this entry, and no newline remains.
            Logger.writeLog("line 102");
            Assert.DoesNotContain("\n", AppHelper.logText);
            Assert.EndsWith(" line 102", AppHelper.logText);
        }

        [Fact]
        public void LocationHelperFollowsTheDeviceUntilStoppedAndAgainAfterARestart()
        {
            var host = TestApp.Start((51.5, -0.1));
            var page = Application.Current.MainPage;
            var lh = new LocationHelper();

            Assert.True(lh.startLocationUpdate(page));
            Assert.Equal((51.5, -0.1), (lh.getLastLocation().Latitude, lh.getLastLocation().Longitude));
            HostDevice.Position = (52.2, 0.12);
            // A screen command lets the new position be delivered before it is read.
            host.Do("screen");
            Assert.Equal(52.2, lh.getLastLocation().Latitude);

            // Once stopped, a later move must leave the last location at the previous fix, 52.2.
            lh.stopLocationUpdate();
            Assert.False(lh.isLocationUpdating());
            HostDevice.Position = (53.4, -2.2);
            host.Do("screen");
            Assert.Equal(52.2, lh.getLastLocation().Latitude);

            // Starting again after a stop must work and resume following the device.
            Assert.True(lh.startLocationUpdate(page));
            HostDevice.Position = (55.9, -3.2);
            host.Do("screen");
            Assert.Equal(55.9, lh.getLastLocation().Latitude);
            lh.stopLocationUpdate();
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void LocationHelperAlertsWhenNoProviderCanServe()
        {
            // With locationPermission false no provider can serve, so start returns false, no
            // location is kept, and an alert waits for the next screen.
            var host = TestApp.Start((51.5, -0.1), locationPermission: false);
            var lh = new LocationHelper();

            Assert.False(lh.startLocationUpdate(Application.Current.MainPage));
            Assert.False(lh.isLocationUpdating());
            Assert.Null(lh.getLastLocation());
            Assert.Contains("[alert] Oops!!: We're unable to work out your current location.", host.Do("screen"));
        }
    }
}
