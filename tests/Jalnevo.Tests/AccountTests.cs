/*
 * Drives the app through a text-command host that runs commands such as tap, type, pick, answer,
 * refresh, back and action, and checks both the rendered screen text and the server's Store state.
 * Accounts are mostly made directly on TestApp.Store by Account, which can verify them by fetching
 * the recorded verification link over HTTP and give them a role through SetRole. The tests then
 * sign in through the UI with SignIn. Every test starts from ContentTests.Tabs(), and some call
 * TestApp.Restart to see what a later start does with the saved settings. Push registration is
 * checked through ThisDevice, and each test ends by requiring host.Errors to be empty.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Jalnevo;
using StandIns;
using StandIns.Launcher;
using Xunit;

namespace Jalnevo.Tests
{
    /// <summary>Sign in, register, the My Account tab, the diary and MyAccountPage against the web
    /// service stand-in.</summary>
    public class AccountTests
    {
        /// <summary>
        /// One password shared by every account, so SignIn and Register can type it without being
        /// passed it.
        /// </summary>
        const string PWD = "pw-1";

        /// <summary>
        /// Ten hex characters of a fresh GUID give each test an address not yet in the shared
        /// Store, whose Register refuses an address that is already registered.
        /// </summary>
        static string NewEmail() => "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.org";

        /// <summary>Opens the link the stand-in "emailed" to a new account.</summary>
        static void ClickVerificationLink(string email)
        {
            using var http = new HttpClient();
            // The link points at the server's /verify path, so verification goes through HTTP
            // rather than a direct Store call. The call blocks on .Result, and
            // EnsureSuccessStatusCode throws on a non-success reply, which fails the test.
            http.GetAsync(TestApp.Store.VerificationLink(email)).Result.EnsureSuccessStatusCode();
        }

        /// <summary>An account made on the service's web site (not through the app).</summary>
        static string Account(bool verified, string role = null, DateTime? expires = null)
        {
            var email = NewEmail();
            // Registering directly leaves the account at status 1 (unverified) with no role. The
            // returned object is ignored, since only the email is needed afterwards.
            TestApp.Store.Register("Ann", "Lee", email, PWD, TestApp.ServerUrl);
            if (verified)
                ClickVerificationLink(email);
            // SetRole also stamps the join time as now. A null expires stores RoleExpires as 0.
            if (role != null)
                TestApp.Store.SetRole(email, role, expires);
            return email;
        }

        /// <summary>Signs in from the My Account tab's join page; ends on the tab.</summary>
        static string SignIn(Host host, string email)
        {
            // The order matters: Next checks the email before the password entry is shown. The
            // screen after OK is returned so callers can assert on the tab.
            host.Do("tap My Account");
            host.Do("tap Login");
            host.Do("type Email: " + email);
            host.Do("tap Next");
            host.Do("type Password: " + PWD);
            return host.Do("tap OK");
        }

        /// <summary>Registers from the My Account tab's join page; ends on the open "verify" message.</summary>
        static string Register(Host host, string email)
        {
            // Same flow as SignIn, but Next leads to the name and password fields and Sign Up. The
            // returned screen still has the verify alert open.
            host.Do("tap My Account");
            host.Do("tap Create a free account");
            host.Do("type Email: " + email);
            host.Do("tap Next");
            host.Do("type Forename: Ann");
            host.Do("type Surname: Lee");
            host.Do("type Password: " + PWD);
            return host.Do("tap Sign Up");
        }

        /// <summary>
        /// Single throws if the Store has no record or several records for this app's device id.
        /// RegisterPush removes older records with the same dvid, so a successful registration
        /// leaves exactly one.
        /// </summary>
        static JalnevoServer.Store.Device ThisDevice() => TestApp.Store.Devices.Single(d => d.dvid == AppHelper.pushNotificationDevice);

        static void Answer(Host host, string screen, string alert, string button = "Close")
        {
            // Contains makes the alert text a prefix match, so callers may pass only the start of
            // a long message. The answer command then dismisses the alert with the given button.
            Assert.Contains("[alert] " + alert, screen);
            host.Do("answer " + button);
        }

        [Fact]
        public void SignInChecksTheEmailThenThePasswordAndReturnsToTheRootWithTheUser()
        {
            var email = Account(verified: true);
            var host = ContentTests.Tabs();
            host.Do("tap My Account");
            host.Do("tap Login");
            // Swapping @ for a dot gives an address without @, which must be rejected with an
            // alert before the password step appears.
            host.Do("type Email: " + email.Replace('@', '.'));
            Answer(host, host.Do("tap Next"), "Invalid email: Please enter a valid email address");
            host.Do("type Email: " + email);
            Assert.Contains("[entry] Password", host.Do("tap Next"));
            // The password is checked twice: first left empty, which gives a local prompt, then
            // wrong, which gives the service's refusal.
            Answer(host, host.Do("tap OK"), "Invalid password: Please enter a password");
            host.Do("type Password: wrong");
            Answer(host, host.Do("tap OK"), "Incorrect password");
            host.Do("type Password: " + PWD);

            var screen = host.Do("tap OK");
            Assert.Contains("[toolbar] Add Diary Entry", screen);
            // A single page on the current tab's navigation stack shows that sign-in returned to
            // the tab's root page rather than leaving the login pages stacked.
            Assert.Single(((Xamarin.Forms.TabbedPage)Xamarin.Forms.Application.Current.MainPage).CurrentPage.Navigation.NavigationStack);
            Assert.DoesNotContain("[alert]", screen);
            Assert.Equal(email, AppHelper.userEmailSetting);
            Assert.True(AppHelper.userVerifiedSetting);
            Assert.False(string.IsNullOrEmpty(AppHelper.userTokenSetting));
            // Signing in must re-register this device's push token under the new user's id.
            Assert.Equal(AppHelper.userIdSetting, ThisDevice().UserId);
            Assert.Equal(HostDevice.PushToken, ThisDevice().fbtkn);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void RegisteringAsksForEveryFieldThenShowsTheVerifyMessage()
        {
            var host = ContentTests.Tabs();
            var email = NewEmail();
            host.Do("tap My Account");
            host.Do("tap Create a free account");
            host.Do("type Email: " + email);
            Assert.Contains("[button] Sign Up", host.Do("tap Next"));
            host.Do("type Forename: Ann");
            host.Do("type Password: " + PWD);
            // The surname is left out on purpose, so Sign Up must refuse with Missing information
            // before anything is registered.
            Answer(host, host.Do("tap Sign Up"), "Missing information");
            host.Do("type Surname: Lee");

            Answer(host, host.Do("tap Sign Up"), "Verify your account");
            Assert.Equal(email, AppHelper.userEmailSetting);
            Assert.False(AppHelper.userVerifiedSetting);
            // Even an unverified account gets the device registered under its user id.
            Assert.Equal(AppHelper.userIdSetting, ThisDevice().UserId);
            Assert.Contains("[alert] Verification: Please verify your email address", host.Screen());
            Assert.NotNull(TestApp.Store.VerificationLink(email));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AccountTabShowsTheMemberPanelAndTheDiaryNewestAfterRefresh()
        {
            // Role C with an expiry date makes the account a club member, whose panel has the
            // Other offers link.
            var email = Account(true, "C", new DateTime(2027, 6, 30));
            var host = ContentTests.Tabs();
            var screen = SignIn(host, email);
            Assert.Contains("[heading] Hello Ann", screen);
            Assert.Contains("[link] Other offers", screen); // the club member's panel
            Assert.Contains("ANN LEE", ContentTests.Html());

            // an entry added elsewhere (e.g. on the web site) shows after pulling the list
            var added = Task.Run(() => new JalnevoAPI().addReviewAsync("The Pie Shop", "Ludlow", "Shropshire", new DateTime(2026, 12, 1), 4, 3, 3, "Good pies", false)).Result;
            Assert.True(JalnevoAPI.ReviewResponse.isOK(added));
            Assert.DoesNotContain("The Pie Shop", host.Screen());
            screen = host.Do("refresh");
            Assert.Contains("[label] Your diary entries", screen);
            Assert.Contains("[row] The Pie Shop", screen);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AFreeMemberWhoJoinsTheClubOnItsPageSeesTheClubPanelOnComingBack()
        {
            var email = Account(true, "F");
            var host = ContentTests.Tabs();
            Assert.DoesNotContain("[link] Other offers", SignIn(host, email));
            Assert.StartsWith("[page] Join the Club", host.Do("tap Join the Club"));
            // The role changes on the server while the app shows the Join page. Following the
            // page's link back must make the app re-read the role and show the club panel.
            TestApp.Store.SetRole(email, "C", new DateTime(2027, 6, 30)); // joined on the club's web site
            Assert.Contains("[link] Other offers", host.Do("tap https://app.jalnevo.example/"));
            Assert.Equal("C", AppHelper.userRoleSetting);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void DiaryAddsEditsAndDeletesEntriesForGuideAndUnlistedRestaurants()
        {
            var host = ContentTests.Tabs();
            SignIn(host, Account(true));

            host.Do("tap Add Diary Entry");
            host.Do("type Search restaurants: Kaiseki");
            host.Do("tap Kaiseki Mori");
            // Validation runs in a fixed order: the review text first, then all three ratings.
            Answer(host, host.Do("tap Save"), "Review: Please enter your review");
            host.Do("type Write your review: Precise & seasonal");
            Answer(host, host.Do("tap Save"), "Review: Please select a food, service and ambience rating");
            host.Do("pick Food: 5 (Exceptional)");
            host.Do("pick Service: 4 (Very Good)");
            host.Do("pick Ambience: 4 (Very Good)");
            Answer(host, host.Do("tap Save"), "Add review: Your review has been added");

            // An unlisted restaurant needs its name, location and county typed in, since no guide
            // restaurant is picked.
            host.Do("tap Restaurant not listed");
            host.Do("type Restaurant name: The Pie Shop");
            host.Do("type Location: Ludlow");
            host.Do("type County: Shropshire");
            host.Do("type Write your review: Good pies");
            host.Do("pick Food: 3 (Good)");
            host.Do("pick Service: 3 (Good)");
            host.Do("pick Ambience: 2 (Average)");
            Answer(host, host.Do("tap Save"), "Add review: Your review has been added");
            var screen = host.Do("back");
            Assert.Contains("[row] The Pie Shop", screen);
            Assert.Contains("[row] Kaiseki Mori", screen);

            // Reopening an entry must show its saved rating and text. The & in the text checks
            // that the text survives the HTML encoding done when reviews are listed.
            screen = host.Do("tap Kaiseki Mori");
            Assert.Contains("[picker] Food: 5 (Exceptional)", screen);
            Assert.Contains("[editor] Write your review: Precise & seasonal", screen);
            host.Do("pick Service: 3 (Good)");
            Answer(host, host.Do("tap Save"), "Save review: Your review has been saved");
            Assert.Contains("[entry] Location: Ludlow", host.Do("tap The Pie Shop"));
            host.Do("type Restaurant name: The Ludlow Pie Shop");
            Answer(host, host.Do("tap Save"), "Save review: Your review has been saved");

            // Refresh fetches the diary again, so the rename and the changed rating are seen as
            // stored on the server, not as edited locally.
            screen = host.Do("refresh");
            Assert.Contains("[row] The Ludlow Pie Shop", screen);
            Assert.Contains("[picker] Service: 3 (Good)", host.Do("tap Kaiseki Mori"));
            host.Do("back");
            // Deleting is done through the row's context action, not the entry page.
            host.Do("action Delete Kaiseki Mori");
            screen = host.Do("refresh");
            Assert.DoesNotContain("Kaiseki Mori", screen);
            Assert.Contains("[row] The Ludlow Pie Shop", screen);
            Assert.Empty(host.Errors);
        }

        /// <summary>
        /// Each row gives a role, then the expected Access and Expires cells, and whether the
        /// purchase and restore buttons appear. Only the club member has no purchase rows.
        /// </summary>
        [Theory]
        [InlineData(null, "Limited", "Never", true)]
        [InlineData("F", "Free", "Never", true)]
        [InlineData("C", "Platinum Club", "2027-06-30", false)]
        public void MyAccountPageShowsAccessAndExpiryAndLogoutRegistersTheDeviceAnonymously(string role, string access, string expires, bool purchaseRows)
        {
            // Only role C gets an expiry date. The others pass null, which is stored as 0 and
            // expected to show as Never.
            var email = Account(true, role, role == "C" ? DateTime.Parse(expires) : null);
            var host = ContentTests.Tabs();
            SignIn(host, email);

            var screen = host.Do("tap My Account"); // the tab's toolbar
            Assert.StartsWith("[page] My Account", screen);
            Assert.Contains("[cell] Access | " + access, screen);
            // The expected date is formatted with the current culture's short date pattern,
            // matching how the page is expected to print it.
            Assert.Contains("[cell] Expires | " + (expires == "Never" ? expires : DateTime.Parse(expires).ToShortDateString()), screen);
            Assert.Equal(purchaseRows, screen.Contains("[button] Purchase subscription") && screen.Contains("[button] Restore subscription"));
            Assert.Contains("[cell] Email | " + email, screen);
            Assert.Contains("[cell] Verified | Yes", screen);

            screen = host.Do("tap Logout");
            Assert.Contains("[link] Login", screen);
            Assert.Null(AppHelper.userTokenSetting);
            Assert.Null(AppHelper.userRoleSetting);
            // Logging out keeps the device registered but with no user id, that is, anonymously.
            Assert.Null(ThisDevice().UserId);

            screen = host.Do("tap My Account");
            Assert.Contains("[button] Login", screen);
            Assert.DoesNotContain("[cell] Email", screen);
            Assert.Contains("[cell] Access | Limited", screen);
            Assert.Empty(host.Errors);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ALaterStartReverifiesTheUserOnTheAccountTab(bool linkClicked)
        {
            var email = NewEmail();
            var host = ContentTests.Tabs();
            Answer(host, Register(host, email), "Verify your account");
            // After the registration alert, the account tab raises its own verification message,
            // which also has to be dismissed.
            host.Do("answer OK"); // the account tab's verification message
            if (linkClicked)
                ClickVerificationLink(email);

            // Restart starts the app again at the given location with the saved settings. Any
            // alert shown at start is dismissed so the tab can be tapped.
            host = TestApp.Restart((TestApp.LAT, TestApp.LNG));
            if (host.Screen().Contains("[alert]"))
                host.Do("answer Close");
            var screen = host.Do("tap My Account");
            // The tab must re-check verification with the server, so the saved flag follows
            // whether the link was clicked.
            Assert.Equal(linkClicked, AppHelper.userVerifiedSetting);
            Assert.Equal(!linkClicked, screen.Contains("[alert] Verification: Please verify your email address"));
            if (!linkClicked)
            {
                host.Do("answer OK");
                Answer(host, host.Do("tap Add Diary Entry"), "Add review: To add a review you must login to your verified");
            }
            else
                Assert.StartsWith("[page] Add Diary Entry", host.Do("tap Add Diary Entry"));

            host.Do("tap Top Lists");
            host.Do("tap Best for food");
            // The restaurant page from a top list offers Add Review only to a verified user.
            Assert.Equal(linkClicked, host.Do("tap Kaiseki Mori").Contains("[toolbar] Add Review"));
            if (linkClicked) // the diary entry page, as from the diary
                Assert.Contains("[editor] Write your review", host.Do("tap Add Review"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ALaterStartRegistersItsNewPushTokenForTheSameDeviceAndUser()
        {
            var host = ContentTests.Tabs();
            SignIn(host, Account(true));
            // The device id and first push token are kept, to compare against after the restart.
            string device = AppHelper.pushNotificationDevice, first = HostDevice.PushToken;
            Assert.Equal(first, ThisDevice().fbtkn);

            // After the restart the host hands out a new push token while the app keeps the same
            // device id.
            TestApp.Restart((TestApp.LAT, TestApp.LNG));
            Assert.Equal(device, AppHelper.pushNotificationDevice);
            Assert.NotEqual(first, HostDevice.PushToken);
            Assert.Equal(HostDevice.PushToken, AppHelper.pushNotificationToken);
            var dv = ThisDevice();
            Assert.Equal(HostDevice.PushToken, dv.fbtkn);
            // The new registration must carry the previous token as oldfbtkn and still belong to
            // the signed-in user.
            Assert.Equal(first, dv.oldfbtkn);
            Assert.Equal(AppHelper.userIdSetting, dv.UserId);
        }
    }
}
