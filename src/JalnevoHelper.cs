/*
 * Static helpers shared across the app: page selection at startup, copying login and registration
 * responses into AppHelper settings, deciding access from the stored role and subscription expiry,
 * push-token registration, date and text conversions, and a background-image layout wrapper. Login
 * and registration write the user settings that the access checks later read, and any change of
 * user or role sets the club-dirty flag. Everything is static, so all callers share the same flag
 * and the same AppHelper-backed state.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Jalnevo
{
	/// <summary>
	/// A WebView subclass that adds no members or behaviour of its own.
	/// </summary>
	public class TransparentWebView: WebView {
	    public TransparentWebView() : base() {
        }
  
	}

    public class JalnevoHelper
    {
        public static readonly Color Black = Color.FromHex("000000");
        public static readonly Color LightGrey = Color.FromHex("FAFAFA");
        public static readonly Color Grey = Color.FromHex("898989");
        public static readonly Color DarkGrey = Color.FromHex("999999");
        public static readonly Color VeryDarkGrey = Color.FromHex("333333");


		public const string DBLOADED_KEY = "DBLOADED_2023";
    	public const string USEREMAIL_KEY = "EMAIL";
		public const string USERID_KEY = "USERID";
		public const string USERVERIFIED_KEY = "USERVERIFIED";
		public const string USERPWD_KEY = "USERPWD";
	    public const string USERROLE_KEY = "USERROLE";
		public const string USERROLEFORENAME_KEY = "USERROLEFORENAME";
        public const string USERROLESURNAME_KEY = "USERROLESURNAME";
        public const string USERROLEEXPIRY_KEY = "USERROLEEXPIRY";
		public const string ROLEJOINEDDAYS_KEY = "ROLEJOINEDDAYS";
		public const string USERTOKEN_KEY = "USERTOKEN";
		public const string PUSHTKN_KEY = "PUSHTKN";
        public const string SUBSCRIPTIONEXPIREDATE_KEY = "SUBSCRIPTIONEXPIREDATE";
        public const string SUBSCRIPTIONEXPIREDATEINDAYS_KEY = "SUBSCRIPTIONEXPIREDATEINDAYS";
        public const string SUBSCRIPTIONEXPIREDATECONVERTED_KEY = "SUBSCRIPTIONEXPIREDATECONVERTED";
        public const string ROLEEXPIREDATECONVERTED_KEY = "ROLEEXPIREDATECONVERTED";
        public const string ROLEEXPIREDATEINDAYS_KEY = "ROLEEXPIREDATEINDAYS";
        public const string LASTSYNCDATE_KEY = "LASTSYNCDATE";
        public const string LASTCLOSEDSYNCDATE_KEY = "LASTCLOSEDSYNCDATE";
        public const string LOG_KEY = "LOG";
        public const string AUTORENEWAL_KEY = "AUTORENEWAL";

        public const string CLUB_MONTHLY_FEE = "club_monthly_fee";
        public const string CLUB_YEARLY_FEE = "club_yearly_fee";

        /// <summary>
        /// Backing field for isMyClubDirty; the code here only ever sets it to true, whenever the
        /// signed-in user, verification or role may have changed.
        /// </summary>
        static bool m_myclubdirty = false;
        public static bool isMyClubDirty {
			get {
          	  return m_myclubdirty;
            }
		    set {
              m_myclubdirty = value;
            }
		}

		static string m_log = null;

		/// <summary>
		/// Chooses the first page: the welcome flow until AppHelper reports the database as loaded,
		/// the root page after that.
		/// </summary>
		public static Page GetMainPage()
		{
  		  if ( !AppHelper.isDatabaseLoaded ) {
			  return new WelcomePage();
		  }
	      return new RootPage();
		}

		/// <summary>
		/// Logs the user out locally by blanking identity, token and role, then marks club data
		/// dirty so it is rebuilt for the next user.
		/// </summary>
		public static void clearUserSettings() {
			AppHelper.userIdSetting = 0;
            AppHelper.userEmailSetting = null;
            AppHelper.userPwdSetting = null;
            AppHelper.userVerifiedSetting = false;
            AppHelper.userTokenSetting = null;
            AppHelper.userRoleSetting = null;
            AppHelper.userRoleExpiresDaysSetting = 0;

            isMyClubDirty = true;
        }

        /// <summary>
        /// Takes a login response. It snapshots the current id, verified flag, role and role-expiry
        /// days before overwriting them, so the comparison at the end can tell whether club data
        /// must be reset. With a null role, every role field is cleared.
        /// </summary>
        public static void userSettings(JalnevoAPI.UserResponse.RootObject rsp, string eml, string pwd) {
          var CurrUserId = AppHelper.userIdSetting;
          var CurrVerified = AppHelper.userVerifiedSetting;
          var CurrUserRoleExpiresDays = AppHelper.userRoleExpiresDaysSetting;
          var CurrUserRole = AppHelper.userRoleSetting;

          AppHelper.userIdSetting = rsp.userid;
		  AppHelper.userVerifiedSetting = JalnevoAPI.UserResponse.isVerified(rsp);
          AppHelper.userEmailSetting = eml;
          AppHelper.userPwdSetting = pwd;
          AppHelper.userVerifiedSetting = JalnevoAPI.UserResponse.isVerified(rsp);
          AppHelper.userTokenSetting = rsp.token;
        
          if ( rsp.role != null ) {
             AppHelper.userRoleSetting = rsp.role.role;
			 AppHelper.userRoleForenameSetting = rsp.role.forename;
			 AppHelper.userRoleSurnameSetting = rsp.role.surname;

			 // A zero expiry or joined timestamp means none was sent, so the matching days setting
			 // is zeroed instead of converting a timestamp.
			 if ( rsp.role.expires != 0 ) {
			   AppHelper.userRoleExpiresSetting = FromUnixTimeSeconds(rsp.role.expires);
             } else {
               AppHelper.userRoleExpiresDaysSetting = 0;
             }

             if ( rsp.role.joined_date != 0 ) {
               AppHelper.userRoleJoinedSetting = FromUnixTimeSeconds(rsp.role.joined_date);
             } else {
               AppHelper.userRoleJoinedDaysSetting = 0;
             }
		  } else {
			AppHelper.userRoleForenameSetting = null;
			AppHelper.userRoleSurnameSetting =  null;
            AppHelper.userRoleJoinedDaysSetting = 0;
            AppHelper.userRoleSetting = null;
            AppHelper.userRoleExpiresDaysSetting = 0;
          }

          // RESET CLUB DATA 
          if ( CurrUserId != AppHelper.userIdSetting || 
               CurrVerified != AppHelper.userVerifiedSetting || 
			   CurrUserRole != AppHelper.userRoleSetting ||
               CurrUserRoleExpiresDays != AppHelper.userRoleExpiresDaysSetting ) {
				   isMyClubDirty = true;
          }
        }


        /// <summary>
        /// Takes a registration response. The role becomes an empty string rather than null, which
        /// no access check accepts, and club data is always marked dirty.
        /// </summary>
        public static void userSettings(JalnevoAPI.RegisteredUserResponse.RootObject rsp, string eml, string pwd) {
          AppHelper.userEmailSetting = eml;
          AppHelper.userIdSetting = rsp.userid;
          AppHelper.userPwdSetting = pwd;
          AppHelper.userVerifiedSetting = JalnevoAPI.RegisteredUserResponse.isVerified(rsp);
          AppHelper.userTokenSetting = rsp.token;
          AppHelper.userRoleSetting = "";
          AppHelper.userRoleExpiresDaysSetting = 0;

          // RESET CLUB DATA 
          isMyClubDirty = true;
        }

		/// <summary>
		/// Whitespace-only or null input returns false before any search. For example, "Club News"
		/// contains "news" under OrdinalIgnoreCase.
		/// </summary>
		public static bool Contains(string input, string findMe, StringComparison comparisonType) {
		    return !String.IsNullOrWhiteSpace(input) && input.IndexOf(findMe, comparisonType) > -1;
		}


        /// <summary>
        /// The cast truncates toward zero, so ticks for 1.9 days give 1.
        /// </summary>
        public static int TicksToDays(long tks) {
		  TimeSpan ts = TimeSpan.FromTicks(tks);
          return (int)ts.TotalDays;
		}

        /// <summary>
        /// One day is 864,000,000,000 ticks.
        /// </summary>
        public static long DaysToTicks(int dys) {
            TimeSpan ts = TimeSpan.FromDays(dys);
            return ts.Ticks;
        }

        /// <summary>
        /// Expects year-month-day numbers joined by hyphens. A wrong part count returns null. A
        /// non-numeric part or an impossible date such as month 13 throws; the catch logs it and
        /// returns null.
        /// </summary>
        public static DateTime? YYYYMMDDtoDate(string dte) {
            DateTime? dt = null;
            try {
               if ( !string.IsNullOrEmpty(dte)) {
                  var parts = dte.Split(new Char[] { '-' });
                  if ( parts.Length == 3 ) {
                   dt = new DateTime(Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]), Convert.ToInt32(parts[2]));
                  }
               }
            }
            catch (Exception) {
                Logger.writeLog("Failed to convert expiry date="+dte);
            }

            return dt;
        }

		/// <summary>
		/// Cuts the title at its last colon, or at its last hyphen when there is no colon past
		/// position 0. For example, "Episode 4: The Dish" becomes "Episode 4". A separator at index
		/// 0 is ignored, so nothing is emptied.
		/// </summary>
		public static string cleanTitle(string tle) {
			// remove everything after the ending colon or hyphen in the title
			// test for last occurence of colon
			int lastIndex = tle.LastIndexOf(':');
			if ( lastIndex > 0 ) {
			   tle = tle.Substring(0,lastIndex);
            } else {
              // find last dash  
			  lastIndex = tle.LastIndexOf('-');
              if ( lastIndex > 0 ) {
 			    tle = tle.Substring(0,lastIndex);
              }
            }
			return tle.Trim();
		}


	    /// <summary>
	    /// Drops the subscribe prompt and everything after it, then turns newlines into HTML line
	    /// breaks. Trimming before the replacement keeps trailing newlines from becoming trailing
	    /// breaks.
	    /// </summary>
	    public static string cleanVideoDescription(string desc) {
			// remove everything from the subscribe prompt onwards
			int lastIndex = desc.LastIndexOf("Click here to subscribe");
			if ( lastIndex > 0 ) {
			   desc = desc.Substring(0,lastIndex);
            } 
			desc = desc.Trim();
			desc = desc.Replace("\n", "<br/>");
			return desc.Trim();
		}

		/// <summary>
		/// Keeps the result within nlen characters including the ellipsis. For example, nlen 10 on
		/// "Hello wonderful" gives "Hello w...". nlen must be at least 3 for the substring length
		/// to be non-negative.
		/// </summary>
		public static string trimtoNCharacters(string txt, int nlen, bool crlf = false) {
			if (crlf) {
				txt = txt.Replace("\n"," ");
			}
			if ( txt.Length > nlen ) {
				txt = txt.Substring(0,nlen-3)+"...";
			}
			return txt;
		}

		/// <summary>
		/// Case-insensitive; only roles C and S qualify, and a null role fails.
		/// </summary>
		public static bool hasClubAccess() {
			bool valid = false;
			if ( AppHelper.userRoleSetting != null ) {
				string role = AppHelper.userRoleSetting.ToUpper();
				if ( role == "C" || role == "S" ) {
					valid = true;
				}
			}
			return valid;
		}

		/// <summary>
		/// Like hasClubAccess but also accepts role F.
		/// </summary>
		public static bool hasFullFreeAccess() {
			bool valid = false;
			if ( AppHelper.userRoleSetting != null ) {
				string role = AppHelper.userRoleSetting.ToUpper();
				if ( role == "F" || role == "C" || role == "S" ) {
					valid = true;
				}
			}
			return valid;
		}

		public static bool hasSubscriptionAccess() {
			bool valid = false;
			// Both conditions must hold: a positive stored day count, and an expiry date of today
			// or later.
			if ( AppHelper.subscriptionExpiresDaysSetting > 0 && DateTime.Compare(AppHelper.subscriptionExpiresSetting,DateTime.Today) >= 0 ) {
				valid = true;
			}
			return valid;
		}

	    public static bool hasFullAccess() {
		  // A free-access role counts only when its expiry-days setting is 0. Otherwise, access
		  // needs a live subscription.
		  return ((hasFullFreeAccess() && AppHelper.userRoleExpiresDaysSetting == 0) || JalnevoHelper.hasSubscriptionAccess()) ? true : false;
		}

		/// <summary>
		/// Re-registers only when forced, or when a non-null current token differs from the saved
		/// one. The old token is sent along with the new one. The new token is saved before the
		/// server call.
		/// </summary>
		public static async Task registerPushToken(bool force=false) {
	        var CurrPushToken  = Firebase.Iid.FirebaseInstanceId.Instance.Token;
            var SavedPushToken = AppHelper.pushNotificationToken;

            if (force || (CurrPushToken != null && (SavedPushToken == null || CurrPushToken != SavedPushToken))) {
				// token has changed so this need reregistering

				// save to app settings
				AppHelper.pushNotificationToken = CurrPushToken;

				// get device id
				var CurrDeviceId  = AppHelper.pushNotificationDevice;
				// The device id is generated once as a GUID and persisted, so every later
				// registration reuses the same id.
				if (String.IsNullOrEmpty(CurrDeviceId)) {
				  CurrDeviceId = System.Guid.NewGuid().ToString();
				  AppHelper.pushNotificationDevice = CurrDeviceId;
				}

				// send token and device id to server
                JalnevoAPI.DEVTYPE devType = JalnevoAPI.DEVTYPE.ANDROID;

                JalnevoAPI api = new JalnevoAPI();
                await api.registerPushTokenAsync(CurrDeviceId, devType, CurrPushToken, SavedPushToken);
            }
		}

        /// <summary>
        /// The result carries no time-zone kind. For example, 86400 gives exactly one day after the
        /// epoch start.
        /// </summary>
        public static DateTime FromUnixTimeSeconds(long secs) {
           var dt = new DateTime(1970, 1, 1, 0, 0, 0);
           return dt.AddSeconds(secs);
        }

        public static long ToUnixTimeSeconds(DateTime dt) {
            DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0);
            long unixTimeStampInTicks = (dt - unixStart).Ticks;
            // Integer division truncates toward zero, dropping any fraction of a second.
            return unixTimeStampInTicks / TimeSpan.TicksPerSecond;
        }

	    /// <summary>
	    /// Proportional bounds (0,0,1,1) with all flags make both the image and the scroll view
	    /// fill the whole AbsoluteLayout. The image is added first, so it is drawn beneath the
	    /// scrolling content. AspectFill crops the image instead of leaving bars.
	    /// </summary>
	    public static Layout buildLayoutWithBackground(Layout layout) {
          var bkgImage = new Image {
                       Source = "subbkg.jpg",
                       Aspect = Aspect.AspectFill
                    };
          AbsoluteLayout.SetLayoutFlags(bkgImage, AbsoluteLayoutFlags.All);
          AbsoluteLayout.SetLayoutBounds(bkgImage, new Rectangle (0, 0, 1, 1));

          var scrl = new ScrollView() {
                  };
          AbsoluteLayout.SetLayoutFlags(scrl,AbsoluteLayoutFlags.All);
		  AbsoluteLayout.SetLayoutBounds(scrl, new Rectangle (0, 0, 1, 1));
		  scrl.Content = layout;

                var al = new AbsoluteLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions=LayoutOptions.FillAndExpand,
				};
                al.Children.Add(bkgImage);
                al.Children.Add(scrl);

		 return al;

	    }
	}
}
