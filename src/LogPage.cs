/*
 * Shows a diagnostic screen and keeps a running text log in the shared AppHelper.logText.
 * Logger.writeLog appends timestamped lines to that text. LogPage reads it once, when it is built,
 * and shows it below a header of app version, account, sync and culture values. The header is
 * built fresh on each construction and is never written back to the stored log. The Clear toolbar
 * item empties both the stored text and the editor, so the header disappears too.
 */
using System;
using Xamarin.Forms;

namespace Jalnevo
{
  public class LogPage : ContentPage
  {
    Editor m_ed;
    ScrollView m_sv;

    public LogPage()
    {
      ToolbarItems.Add(new ToolbarItem("Clear", null, () => 
        {
          // Clears the stored log and the editor together, so the screen matches what later
          // entries will be appended to.
          AppHelper.logText = "";
          m_ed.Text = "";
        }, 
        ToolbarItemOrder.Default, 0));

      m_sv = new ScrollView();

      m_ed = new Editor
      {
        FontSize = 10,
        HeightRequest = 400,
      };

      string sHdr = String.Format("If you are experiencing issues, please copy and email your log to support@restaurantguide.example\n\n");

      var context = Android.App.Application.Context;
      string l_sver = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
      sHdr += String.Format("Version: {0}\n", l_sver);

      l_sver = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode.ToString();
      sHdr += String.Format("Version code: {0}\n", l_sver);
      sHdr += String.Format("isDatabaseLoaded: {0}\n", AppHelper.isDatabaseLoaded);
      sHdr += String.Format("UserId: {0}\n", AppHelper.userIdSetting);
      sHdr += String.Format("userEmail: {0}\n", AppHelper.userEmailSetting);

      // A zero day count is taken to mean no subscription expiry is stored, so "not set" is
      // printed instead of a date.
      if(AppHelper.subscriptionExpiresDaysSetting == 0)
        sHdr += String.Format("subscriptionExpires: not set\n");
      else
        sHdr += String.Format("subscriptionExpires: {0}\n", AppHelper.subscriptionExpiresSetting.ToShortDateString());

      sHdr += String.Format("getLastSyncd New: {0}\n", AppHelper.getLastSyncdSetting(JalnevoAPI.SyncAction.NEW_RESTAURANTS));
      sHdr += String.Format("getLastSyncd Closed: {0}\n", AppHelper.getLastSyncdSetting(JalnevoAPI.SyncAction.CLOSED_RESTAURANTS));
      sHdr += String.Format("userVerified: {0}\n", AppHelper.userVerifiedSetting);
      // Only whether a token exists is written, never the token value itself.
      sHdr += String.Format("userToken: {0}\n", String.IsNullOrEmpty(AppHelper.userTokenSetting) ? "not set" : "set");
      sHdr += String.Format("userRole: {0}\n", AppHelper.userRoleSetting);

      // The role expiry line is left out entirely when its day count is zero.
      if(AppHelper.userRoleExpiresDaysSetting != 0)
        sHdr += String.Format("userRoleExpiry: {0}\n", AppHelper.userRoleExpiresSetting.ToShortDateString());

      sHdr += String.Format("\n");

      System.Globalization.CultureInfo l_ci = System.Globalization.CultureInfo.CurrentCulture;

      if(l_ci != null)
      { 
        sHdr += String.Format("Culture: {0}\n", l_ci.Name);
        sHdr += String.Format("\n");
      }

      // The editor holds the log as it stood at construction; entries written afterwards appear
      // only when the page is opened again.
      m_ed.Text = sHdr + AppHelper.logText;

      StackLayout st = new StackLayout { VerticalOptions = LayoutOptions.Start};
      st.Children.Add(m_ed);

      Content = st;
    }
  }

  public class Logger
  {
    public static void writeLog(string txt)
    { 
      string lsLog = AppHelper.logText;

      // Once the stored log exceeds 100 lines, the whole log is discarded rather than trimmed.
      // With 100 lines, the log is kept and this entry makes 101. On the next call the split
      // yields more than 100 parts, so that call starts again from empty.
      if(!String.IsNullOrEmpty(lsLog))
      { 
        var vals = lsLog.Split('\n');

        if(vals.Length > 100)
          lsLog = "";
      }

      // The separator is added only between entries, so an empty or just-discarded log begins with
      // no blank line.
      if(!String.IsNullOrEmpty(lsLog))
        lsLog += "\n";

      // Each entry is prefixed with a day/month/two-digit-year date and a 24-hour time whose hour
      // and minute are separated by a dot.
      lsLog += String.Format("{0:dd/MM/yy HH.mm} {1}", DateTime.Now, txt);

      AppHelper.logText = lsLog;
    }
  }
}
