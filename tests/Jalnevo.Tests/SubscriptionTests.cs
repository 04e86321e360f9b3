/*
 * Exercises buying and restoring the subscription against purchases registered on StandInBilling,
 * and the access checks that follow from the role and expiry settings. Purchases are cleared
 * before and after every test, so one exists only when a test calls Buy; with none, Subscribe and
 * Restore both fail. The expiry checks cover three rules: the stored expiry only moves later, a
 * later role expiry holds it up, and a past purchase that does not renew gives no access.
 */
using System;
using Jalnevo;
using Plugin.InAppBilling;
using StandIns;
using Xamarin.Forms;
using Xunit;

namespace Jalnevo.Tests
{
    public class SubscriptionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so the clear runs
        /// around every test.
        /// </summary>
        public SubscriptionTests() => StandInBilling.ClearPurchasesForTest();

        public void Dispose() => StandInBilling.ClearPurchasesForTest();

        /// <summary>
        /// Registers a purchased one-year product with a fresh token, so each call adds a distinct
        /// purchase; the returned object lets a test check the acknowledgement and the expiry taken
        /// from its date.
        /// </summary>
        static InAppBillingPurchase Buy(DateTime date, bool autoRenew = false)
        {
            var p = new InAppBillingPurchase
            {
                ProductId = "com.jalnevo.subscription.oneyear",
                TransactionDateUtc = date,
                PurchaseToken = Guid.NewGuid().ToString("N"),
                AutoRenewing = autoRenew,
                State = PurchaseState.Purchased,
            };
            StandInBilling.AddPurchaseForTest(p);
            return p;
        }

        [Fact]
        public void UnpaidSubscribeFailsAndCloseGoesToTheTabsOrPopsTheModal()
        {
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            var screen = host.Screen();
            Assert.Contains("[heading] Subscription Information", screen);

            screen = host.Do("tap Subscribe Now");
            Assert.Contains("[heading] Upgrade now", screen);
            screen = host.Do("tap Subscribe for");
            Assert.Contains("[alert] Subscription: Your Harden's subscription failed to be completed.", screen);
            host.Do("answer Close");
            // A failed purchase leaves the expiry day count at zero.
            Assert.Equal(0, AppHelper.subscriptionExpiresDaysSetting);

            // the purchase page was pushed over the offer as the root: its Close resets the root
            screen = host.Do("tap Close");
            Assert.StartsWith("[page] Search", screen);
            Assert.DoesNotContain("Upgrade now", screen);
            // Leaving without a subscription lands on Search with the Limited version alert, whose
            // Subscribe answer opens the purchase page again.
            Assert.Contains("[alert] Limited version", screen);

            // This time the purchase page sits over the current root, so Close must return to the
            // same root object rather than replace it.
            var root = Application.Current.MainPage;
            Assert.Contains("[heading] Upgrade now", host.Do("answer Subscribe"));
            screen = host.Do("tap Close");
            Assert.StartsWith("[page] Search", screen);
            Assert.Same(root, Application.Current.MainPage);
            Assert.False(JalnevoHelper.hasFullAccess());
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ATestsOwnPurchaseGivesAYearAndUnlocks()
        {
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            var bought = Buy(DateTime.UtcNow);
            host.Do("tap Subscribe Now");
            var screen = host.Do("tap Subscribe for");
            Assert.Contains("Your Harden's subscription has successfully completed.", screen);

            screen = host.Do("answer Close");
            Assert.StartsWith("[page] Search", screen);
            Assert.DoesNotContain("Limited version", screen);
            Assert.True(bought.IsAcknowledged);
            // The expiry is the transaction's calendar day one year on, at midnight, so a purchase
            // made late in the day still ends at the start of that day next year.
            Assert.Equal(bought.TransactionDateUtc.Date.AddYears(1), AppHelper.subscriptionExpiresSetting);
            Assert.True(JalnevoHelper.hasFullAccess());
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void RestoreFromMyAccountFailsUnpaidAndRestoresATestsPurchase()
        {
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            // Dismisses the offer and the Limited version alert, then opens My Account.
            foreach (var c in new[] { "tap Close", "answer Close", "tap My Account", "tap My Account" })
                host.Do(c);
            var screen = host.Do("tap Restore subscription");
            Assert.Contains("[alert] Subscription: Your Tablewise subscription has failed to restore.", screen);
            Assert.Contains("[cell] Access | Limited", host.Do("answer Close"));

            // Bought 30 days ago, the purchase expires about 335 days from now; the cell shows
            // that date in the current culture's short format.
            var bought = Buy(DateTime.UtcNow.AddDays(-30));
            Assert.Contains("has successfully restored.", host.Do("tap Restore subscription"));
            screen = host.Do("answer Close");
            Assert.Contains("[cell] Access | Subscription", screen);
            Assert.Contains("[cell] Expires | " + bought.TransactionDateUtc.Date.AddYears(1).ToShortDateString(), screen);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AFirstRunRestoresATestsPurchaseAndGoesStraightToTheTabs()
        {
            // Registered before Start, the purchase is restored during the first run, so the
            // subscription offer never appears.
            Buy(DateTime.UtcNow.AddDays(-10));
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            var screen = host.Screen();
            Assert.StartsWith("[page] Search", screen);
            Assert.DoesNotContain("Limited version", screen);
            Assert.True(JalnevoHelper.hasSubscriptionAccess());
        }

        // A purchase more than a year old: only an auto-renewing one moves its expiry to the next
        // anniversary; otherwise the past expiry stands and gives no access.
        [Theory]
        [InlineData(false, -400)]
        [InlineData(true, -750)]
        public void RestoreMovesOnlyAnAutoRenewingPastExpiryIntoTheComingYear(bool autoRenew, int daysAgo)
        {
            TestApp.StartActivity();
            var bought = Buy(DateTime.Today.AddDays(daysAgo), autoRenew);
            // RestorePurchases returns a task; running the main looper until idle lets it finish,
            // and it must succeed even for a purchase long past.
            var restore = PurchaseHelper.RestorePurchases();
            MainLooper.RunUntilIdle();
            Assert.True(restore.IsCompletedSuccessfully);

            // The purchase was dated DateTime.Today, so its time is midnight and AddYears(1) needs
            // no Date to match the stored expiry.
            var bought1 = bought.TransactionDateUtc.AddYears(1);
            var exp = AppHelper.subscriptionExpiresSetting;
            if (!autoRenew)
            {
                // Bought 400 days ago without renewal, the expiry lies 35 days in the past and
                // stays there.
                Assert.Equal(bought1, exp);
                Assert.False(JalnevoHelper.hasFullAccess());
                return;
            }
            // Bought 750 days ago with renewal, the first anniversary is about 385 days past; the
            // expiry lands on the next anniversary, between tomorrow and a year from today, with
            // the same month and day.
            Assert.InRange(exp, DateTime.Today.AddDays(1), DateTime.Today.AddYears(1));
            Assert.Equal((bought1.Month, bought1.Day), (exp.Month, exp.Day));
            Assert.True(JalnevoHelper.hasFullAccess());
        }

        [Fact]
        public void TheExpirySettingsOnlyMoveLater()
        {
            TestApp.StartActivity();
            AppHelper.subscriptionExpiresDaysSetting = 100;
            // 90 is below the stored 100 and is ignored; the later 120 is accepted.
            AppHelper.subscriptionExpiresDaysSetting = 90;
            Assert.Equal(100, AppHelper.subscriptionExpiresDaysSetting);
            AppHelper.subscriptionExpiresDaysSetting = 120;
            AppHelper.clearExpiresTicksSetting();
            // After the ticks setting is cleared, writing a year-1 date still leaves the day count
            // at 120.
            AppHelper.subscriptionExpiresSetting = new DateTime(1, 2, 1);
            Assert.Equal(120, AppHelper.getsubscriptionExpiresDaysSetting());

            // the subscription reads the later of its own and the role expiry, and a later role
            // expiry blocks a subscription write below it
            AppHelper.userRoleExpiresDaysSetting = 200;
            AppHelper.userRoleExpiresDaysSetting = 190;
            // Reads the later of the subscription's 120 and the role's 200; the write of 190 was
            // ignored.
            Assert.Equal(200, AppHelper.subscriptionExpiresDaysSetting);
            AppHelper.subscriptionExpiresDaysSetting = 150;
            // 150 is below the role's 200, so the write is dropped and the subscription's own
            // value stays 120.
            Assert.Equal(120, AppHelper.getsubscriptionExpiresDaysSetting());

            // only zero lowers the role expiry
            AppHelper.userRoleExpiresDaysSetting = 0;
            Assert.Equal(120, AppHelper.subscriptionExpiresDaysSetting);
        }

        // role, role expiry (days from today), subscription expiry (days from today); then club,
        // full free, subscription and full access
        [Theory]
        [InlineData(null, null, null, false, false, false, false)]
        [InlineData("c", null, null, true, true, false, true)]
        [InlineData("S", null, null, true, true, false, true)]
        [InlineData("F", null, null, false, true, false, true)]
        [InlineData("F", -1, null, false, true, false, false)]
        [InlineData("F", 5, null, false, true, true, true)]
        [InlineData("X", null, 0, false, false, true, true)]
        [InlineData(null, null, -1, false, false, false, false)]
        public void AccessFollowsTheRoleAndTheExpiry(string role, int? roleDays, int? subDays, bool club, bool free, bool sub, bool full)
        {
            TestApp.StartActivity();
            AppHelper.userRoleSetting = role;
            if (roleDays != null)
                AppHelper.userRoleExpiresSetting = DateTime.Today.AddDays(roleDays.Value);
            if (subDays != null)
                AppHelper.subscriptionExpiresSetting = DateTime.Today.AddDays(subDays.Value);

            // Club and full-free access come from the role alone: c and S give both, F gives only
            // full free. A future role expiry adds subscription access, and a role expiry of
            // yesterday takes full access away. A subscription expiring today still counts while
            // one that expired yesterday does not, and role X gives nothing by itself.
            Assert.Equal((club, free, sub, full), (JalnevoHelper.hasClubAccess(), JalnevoHelper.hasFullFreeAccess(),
                JalnevoHelper.hasSubscriptionAccess(), JalnevoHelper.hasFullAccess()));
        }
    }
}
