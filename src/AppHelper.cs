/*
 * Stores the app's user, subscription, role, push and sync state in the default SharedPreferences
 * of the running MainActivity's base context, and adds a few string helpers and a network-activity
 * counter. Most values have a getter and setter pair plus a static property wrapping them: the
 * getter reads with a default, and the setter writes through an editor committed with Apply. Dates
 * are kept as day counts converted through JalnevoHelper. The subscription and role expiry setters
 * drop a new day count unless it beats the stored one, with different rules for zero. Every
 * accessor needs MainActivity.thisMainActivity to be set before it is called.
 */
using Android.Net;
using Android.Preferences;
using Android.Content.PM;
using Android.Content;
using Android.Locations;
using Jalnevo;
using Jalnevo.Droid;
using System;
using System.Linq;
using System.Text;
using Android.Graphics;
using static Jalnevo.JalnevoAPI;

namespace Jalnevo
{
	/// <summary>
	/// All members are static, so the settings and the activity counter are shared by every caller
	/// in the process.
	/// </summary>
	public class AppHelper
	{
        /// <summary>
        /// Count of network operations in progress: pushNetworkActivity raises it and
        /// popNetworkActivity lowers it, and the branches at 0 mark the first start and the last
        /// finish of overlapping operations.
        /// </summary>
        private static int m_netact=0;

        /// <summary>
        /// Returns defvalue both when the key is missing and when it holds an empty string, so a
        /// value cleared through setSetting also reads back as defvalue. The preferences object is
        /// disposed once the string has been read.
        /// </summary>
        public static string getSetting(string ky, string defvalue) {
            string v;
            using (ISharedPreferences settings = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext)) {
                v = settings.GetString(ky,null);
            }
            if (string.IsNullOrEmpty(v)) {
                v=defvalue;
            }
            return v;
        }

        public const string VERSION="DROID_180702";

		public static void setSetting(string ky,string value)
		{
            ISharedPreferencesEditor editor;
			editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
			// A null value is stored as an empty string, which getSetting then treats as absent.
			editor.PutString(ky,(value==null?string.Empty:value));
			// Apply updates the in-memory preferences at once and writes to disk in the
			// background, so any getter here sees the new value straight away.
			editor.Apply();
		}
        public static bool userVerifiedSetting { get { return getuserVerifiedSetting(); } set { setuserVerifiedSetting(value); } }
        public static bool isDatabaseLoaded { get { return getisDatabaseLoaded(); } set { setisDatabaseLoaded(value); } }
        public static bool getisDatabaseLoaded()
        {
            // A missing flag reads as false, so the database counts as not loaded until
            // setisDatabaseLoaded(true) has run.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetBoolean("DBLOADED_2023",false);
        }
		public static void setisDatabaseLoaded(bool val)
		{
            ISharedPreferencesEditor editor;
			editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
			editor.PutBoolean("DBLOADED_2023", val);
			editor.Apply();
		}
        public static int userIdSetting { get { return getuserIdSetting(); } set { setuserIdSetting(value); } }

        public static int getuserIdSetting()
        {
            // Returns 0 when no user id has been stored.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetInt("USERID",0);
        }
        public static void setuserIdSetting(int val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutInt("USERID", val);
            editor.Apply();
        }

        public static void clearExpiresTicksSetting()
        {
            setsubscriptionExpiresDaysSetting(0);
        }

        public static bool hasConvertedSubscriptionExpiresSetting { get{ return gethasConvertedSubscriptionExpiresSetting();} set{ sethasConvertedSubscriptionExpiresSetting(value);} }

        public static bool gethasConvertedSubscriptionExpiresSetting()
        {
            // This flag and the role flag below read as false until they are set.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetBoolean("SUBSCRIPTIONEXPIREDATECONVERTED", false);
        }
        public static void sethasConvertedSubscriptionExpiresSetting(bool val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutBoolean("SUBSCRIPTIONEXPIREDATECONVERTED", val);
            editor.Apply();
        }

        public static bool hasConverteduserRoleExpirySetting { get { return gethasConverteduserRoleExpirySetting(); } set { sethasConverteduserRoleExpirySetting(value); } }

        public static bool gethasConverteduserRoleExpirySetting()
        {
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetBoolean("ROLEEXPIREDATECONVERTED", false);
        }
        public static void sethasConverteduserRoleExpirySetting(bool val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutBoolean("ROLEEXPIREDATECONVERTED", val);
            editor.Apply();
        }
        public static long subscriptionExpiresTicksSettingOld { get {return getsubscriptionExpiresTicksSetting();} }
        /// <summary>
        /// Reads a raw tick count under its own key, with 0 when absent. Nothing in this class
        /// writes this key.
        /// </summary>
        private static long getsubscriptionExpiresTicksSetting()
        {
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetLong("SUBSCRIPTIONEXPIREDATE", 0);
        }
        /// <summary>
        /// The getter builds the DateTime from the combined day count of
        /// subscriptionExpiresDaysSetting. The setter goes through that property, so its rules on
        /// whether to write apply here too.
        /// </summary>
        public static DateTime subscriptionExpiresSetting { get { return new DateTime(JalnevoHelper.DaysToTicks(subscriptionExpiresDaysSetting)); } set { subscriptionExpiresDaysSetting = JalnevoHelper.TicksToDays(value.Ticks); } }
        public static bool subscriptionAutoRenewSetting { get { return getsubscriptionAutoRenewSetting(); } set { setsubscriptionAutoRenewSetting(value); } }
        public static bool getsubscriptionAutoRenewSetting()
        {
            // A missing key reads as false.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetBoolean("AUTORENEWAL", false);
        }
        public static void setsubscriptionAutoRenewSetting(bool val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutBoolean("AUTORENEWAL", val);
            editor.Apply();
        }
        public static int subscriptionExpiresDaysSetting {
            // Reports the larger of the stored subscription day count and the role expiry day
            // count, so a later role expiry also raises the subscription expiry that callers see.
            get { return Math.Max(getsubscriptionExpiresDaysSetting(), userRoleExpiresDaysSetting);}
            set 
            { 
                // The setter checks twice. Here value is compared with the raw stored subscription
                // count, and setsubscriptionExpiresDaysSetting then compares it with the combined
                // getter. For example, with subscription 100, role 300 and value 200, the first
                // check passes (200 > 100) but the second fails (200 < 300), so nothing is
                // written.
                int lastn = getsubscriptionExpiresDaysSetting(); 
                if ((lastn==0) || (value > lastn)) 
                    setsubscriptionExpiresDaysSetting(value); 
            } 
        }
        public static int getsubscriptionExpiresDaysSetting(){
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetInt("SUBSCRIPTIONEXPIREDATEINDAYS",0);
        }
        public static void setsubscriptionExpiresDaysSetting(int val) 
        {
            // The comparison uses the combined getter, not the raw stored value. A write happens
            // only when val exceeds both the subscription and the role day counts, or when the
            // larger of them is 0.
            if ((subscriptionExpiresDaysSetting == 0) || (val > subscriptionExpiresDaysSetting))
            {
                ISharedPreferencesEditor editor;
                editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
                editor.PutInt("SUBSCRIPTIONEXPIREDATEINDAYS", val);
                editor.Apply();
            }
        }
        public static bool getuserVerifiedSetting()
        {
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetBoolean("USERVERIFIED", false);
        }
        public static void setuserVerifiedSetting(bool val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutBoolean("USERVERIFIED", val);
            editor.Apply();
        }
        public static string pushNotificationToken { get { return getpushNotificationToken(); } set { setpushNotificationToken(value); } }
        public static string getpushNotificationToken()
        {
            // Returns null when no token has been stored.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetString("PUSHTKN",null);
        }
        public static void setpushNotificationToken(string val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            // Putting null through the editor removes the key, so the getter then returns null
            // again.
            editor.PutString("PUSHTKN", val);
            editor.Apply();
        }

        public static string getlogText()
        {
            // The whole log lives in one preference string and is replaced on each set.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetString("LOG",null);
        }
        public static void setlogText(string val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutString("LOG", val);
            editor.Apply();
        }
        
        public static string logText { get { return getlogText(); } set { setlogText(value); } }
        
        public static string pushNotificationDevice { get { return getpushNotificationDevice(); } set { setpushNotificationDevice(value); } }
        public static string getpushNotificationDevice()
        {
            // Returns null when no device value has been stored.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetString("PUSHDEVICE", null);
        }
        public static void setpushNotificationDevice(string val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutString("PUSHDEVICE", val);
            editor.Apply();
        }
        public static string userRoleSetting { get { return getuserRoleSetting(); } set { setuserRoleSetting(value); } }

        public static string getuserRoleSetting()
        {
            // Returns null when no role has been stored.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetString("USERROLE",null);
        }
        public static void setuserRoleSetting(string val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutString("USERROLE", val);
            editor.Apply();
        }
        public static string userRoleExpirySettingOld { get { return getuserRoleExpirySettingOld(); } }
        /// <summary>
        /// The getter converts the stored role day count to a DateTime. The setter passes through
        /// setuserRoleExpiresDaysSetting, so later dates replace earlier ones but an earlier
        /// non-zero date is ignored.
        /// </summary>
        public static DateTime userRoleExpiresSetting { get { return new DateTime(JalnevoHelper.DaysToTicks(userRoleExpiresDaysSetting)); } set { userRoleExpiresDaysSetting=JalnevoHelper.TicksToDays(value.Ticks); } }
        /// <summary>
        /// The role expiry also feeds subscriptionExpiresDaysSetting through its Math.Max.
        /// </summary>
        public static int userRoleExpiresDaysSetting { get { return getuserRoleExpiresDaysSetting(); } set { setuserRoleExpiresDaysSetting(value); } }

        public static int getuserRoleExpiresDaysSetting()
        {
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetInt("ROLEEXPIREDATEINDAYS",0);
        }
        public static void setuserRoleExpiresDaysSetting(int val)
        {
            // Unlike the subscription setter, this one always writes 0, which resets the role
            // expiry. Any other value is kept only if it is larger than the stored count. For
            // example, with 300 stored, 250 is ignored and 301 is written.
            int lastn = getuserRoleExpiresDaysSetting();
            if ((val == 0) || (val > lastn)) 
            {
                ISharedPreferencesEditor editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
                editor.PutInt("ROLEEXPIREDATEINDAYS", val);
                editor.Apply();
            }
        }

        public static string getuserRoleExpirySettingOld()
        {
            // Reads the expiry stored as a string under a separate key. userRoleExpirySettingOld
            // exposes only this getter, and the setter below is the only writer shown.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetString("USERROLEEXPIRY", null);
        }
        public static void setuserRoleExpirySettingOld(string val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutString("USERROLEEXPIRY", val);
            editor.Apply();
        }

        public static string userRoleForenameSetting { get { return getuserRoleForenameSetting(); } set { setuserRoleForenameSetting(value); } }

        public static string getuserRoleForenameSetting()
        {
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetString("USERROLEFORENAME", null);
        }
        public static void setuserRoleForenameSetting(string val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutString("USERROLEFORENAME", val);
            editor.Apply();
        }
        public static string userRoleSurnameSetting { get { return getuserRoleSurnameSetting(); } set { setuserRoleSurnameSetting(value); } }

        public static string getuserRoleSurnameSetting()
        {
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetString("USERROLESURNAME", null);
        }
        public static void setuserRoleSurnameSetting(string val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutString("USERROLESURNAME", val);
            editor.Apply();
        }
        /// <summary>
        /// Unlike the expiry dates, the joined date has no ordering rule: any value overwrites the
        /// stored day count.
        /// </summary>
        public static DateTime userRoleJoinedSetting { get { return new DateTime(JalnevoHelper.DaysToTicks(userRoleJoinedDaysSetting)); } set { userRoleJoinedDaysSetting=JalnevoHelper.TicksToDays(value.Ticks); } }
        public static int userRoleJoinedDaysSetting { get { return getuserRoleJoinedDaysSetting(); } set { setuserRoleJoinedDaysSetting(value); } }

        public static int getuserRoleJoinedDaysSetting()
        {
            // A missing key reads as 0 days.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetInt("ROLEJOINEDDAYS", 0);
        }
        public static void setuserRoleJoinedDaysSetting(int val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutInt("ROLEJOINEDDAYS", val);
            editor.Apply();
        }
        public static string userEmailSetting { get { return getuserEmailSetting(); } set { setuserEmailSetting(value); } }

        public static string getuserEmailSetting()
        {
            // Returns null when no email has been stored.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetString("EMAIL", null);
        }
        public static void setuserEmailSetting(string val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutString("EMAIL", val);
            editor.Apply();
        }


        public static string userTokenSetting { get { return getuserTokenSetting(); } set { setuserTokenSetting(value); } }

        public static string getuserTokenSetting()
        {
            // Returns null when no token has been stored.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetString("USERTOKEN", null);
        }
        public static void setuserTokenSetting(string val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutString("USERTOKEN", val);
            editor.Apply();
        }

        public static string userPwdSetting { get { return getuserPwdSetting(); } set { setuserPwdSetting(value); } }

        public static string getuserPwdSetting()
        {
            // The value is read back exactly as it was stored under this key, with null when
            // absent.
            return PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetString("USERPWD", null);
        }
        public static void setuserPwdSetting(string val)
        {
            ISharedPreferencesEditor editor;
            editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
            editor.PutString("USERPWD", val);
            editor.Apply();
        }

		public static DateTime getLastSyncdSetting(SyncAction act)
		{
			// The new-restaurant sync has its own key, and every other SyncAction shares the second key. A
			// missing value becomes Unix time 0.
			return JalnevoHelper.FromUnixTimeSeconds(PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).GetLong((act==SyncAction.NEW_RESTAURANTS?"LASTSYNCDATE":"LASTCLOSEDSYNCDATE"), 0));
		}
		/// <summary>
		/// Picks the same key as getLastSyncdSetting for the action and stores the long from
		/// JalnevoHelper.ToUnixTimeSeconds, which the getter turns back with FromUnixTimeSeconds.
		/// </summary>
		public static void setLastSyncdSetting(SyncAction act, DateTime val)
		{
            ISharedPreferencesEditor editor;
			editor = PreferenceManager.GetDefaultSharedPreferences(MainActivity.thisMainActivity.BaseContext).Edit();
			editor.PutLong((act==SyncAction.NEW_RESTAURANTS?"LASTSYNCDATE":"LASTCLOSEDSYNCDATE"), JalnevoHelper.ToUnixTimeSeconds(val));
			editor.Apply();
		}
		

		/// <summary>
		/// Cuts the title at its last colon. If there is no colon past the first character, it cuts
		/// at the last hyphen instead, then trims. For example, "Show: Part 2" and "Show - Ep 3"
		/// both become "Show". A separator at index 0 is ignored because ii must be above 0, and a
		/// null title throws.
		/// </summary>
		public static string cleanTitle(string tle)
		{
			int ii = tle.LastIndexOf(':');
            if (ii > 0)
                tle = tle.Substring(0, ii);
            else
            {
                ii = tle.LastIndexOf('-');
                if (ii > 0)
                    tle = tle.Substring(0, ii);
            }
			return tle.Trim();
		}
		
		public static string cleanVideoDescription(string desc)
		{
			// LastIndexOf with a string argument compares using the current culture. A match at
			// index 0 is kept, because only ii > 0 cuts the text.
			int ii = desc.LastIndexOf("Click here to subscribe");
            if (ii > 0)
                desc = desc.Substring(0, ii);
			desc = desc.Trim();
			// Newlines become HTML line breaks after the first trim, so leading or trailing
			// newlines don't turn into stray breaks.
			desc = desc.Replace("\n", "<br/>"); 			
			return desc.Trim();
		}

		public static string trimtoNCharacters(string txt, int nlen, bool crlf=false) {
			// With crlf set, newlines become spaces first, so the length is measured on the
			// single-line text.
			if(crlf) {
				txt=txt.Replace("\n"," ");
			}
			if(txt.Length > nlen)
			{
				// The cut keeps nlen - 3 characters and adds three dots, so the result is exactly
				// nlen long. For example, nlen 10 on a 15-character string keeps 7 characters.
				// nlen must be at least 3 for Substring to accept the length.
				txt = txt.Substring(0, nlen-3)+"...";
			}
			return txt;
		}
		
		public static bool Contains(string input, string findMe, StringComparison comparisonType) {
			// A null, empty or whitespace-only input returns false before IndexOf runs. findMe
			// must not be null, since IndexOf throws on a null value.
			return !string.IsNullOrWhiteSpace(input) && input.IndexOf(findMe, comparisonType) > -1;
		}

		public static void trackPageView(string tle)
		{

		}
		
		public static void pushNetworkActivity(string msg="loading...",bool showprg=true)
		{
            // Only the first of overlapping calls, made while the count is 0, reaches the showprg
            // branch. Every call raises the count.
            if(m_netact==0) {
                if(showprg) {
                    MainActivity mx=MainActivity.thisMainActivity;
                }
            }
            m_netact ++;
		}
		
		public static void popNetworkActivity(bool hideprg=true)
		{
            // Each call must pair with an earlier pushNetworkActivity. An extra pop takes the
            // count below zero, and the zero check is then missed when the next batch finishes.
            m_netact --;
            if(m_netact==0)
            {
                if(hideprg) {
                    MainActivity mx=MainActivity.thisMainActivity;
                }
            }
		}
	}
}
