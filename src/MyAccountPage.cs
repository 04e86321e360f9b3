/*
 * Shows account details as a table with a Subscription section and an Account section. Which rows
 * appear depends on the stored user settings. The constructor builds the fixed rows, then creates
 * the optional cells separately and calls updateControls. That method calls
 * updateSubscriptionControls, and together they insert or remove the optional cells and set the
 * label text. The refresh runs again after a successful login and after a restore attempt that
 * does not throw. Logging out clears the settings, leaves the page and re-registers the push
 * token.
 */
using System;
using Android.Webkit;
using Xamarin.Forms;
using System.Collections.Generic;

namespace Jalnevo
{
  public class MyAccountPage : ContentPage, IChangedNotification, ILoginNotification
  {
    TableSection m_tslogout;
    Label m_lbemail;
    Label m_lbacc;
    Label m_lbexp;
    Label m_lbverf;
    Button m_btnrestore;
    Button m_btnloginorout;
    TableSection m_tssub;
    ViewCell m_vcpurchase;
    ViewCell m_vcrestore;
    ViewCell m_vcemail;
    ViewCell m_vcverf;

    void updateSubscriptionControls()
    {
      string l_role;
      string l_expires;
      bool l_canChange = true;
      DateTime l_expiry = AppHelper.userRoleExpiresSetting;

      // Checks run in order, so club access wins over free access, which wins over a paid
      // subscription. An expiry with zero ticks is shown as "Never". Only club access hides the
      // purchase and restore rows.
      if (JalnevoHelper.hasClubAccess())
      {
        l_role = "Platinum Club";
        l_expires = l_expiry.Ticks == 0 ? "Never" : l_expiry.ToShortDateString();
        l_canChange = false;
      }
      else if (JalnevoHelper.hasFullFreeAccess())
      {
        l_role = "Free";
        l_expires = l_expiry.Ticks == 0 ? "Never" : l_expiry.ToShortDateString();
      }
      else if (JalnevoHelper.hasSubscriptionAccess())
      { 
        l_role = "Subscription";
        l_expires = AppHelper.subscriptionExpiresSetting.ToShortDateString();
      }
      else
      { 
        l_role = "Limited";
        l_expires = "Never";
      }

      if(l_canChange)
      { 
        // Positions 2 and 3 follow the fixed Access and Expires rows, keeping purchase above
        // restore. The Contains checks stop a cell being added twice across refreshes.
        if (!m_tssub.Contains(m_vcpurchase))
          m_tssub.Insert(2, m_vcpurchase);
        if (!m_tssub.Contains(m_vcrestore))
          m_tssub.Insert(3, m_vcrestore);
      }
      else
      { 
        m_tssub.Remove(m_vcpurchase);
        m_tssub.Remove(m_vcrestore);
      }

      m_lbacc.Text = l_role;
      m_lbexp.Text = l_expires;
    }

    void updateControls()
    {
      updateSubscriptionControls();

      // A non-empty token is what marks the user as logged in. In that case the Email and Verified
      // rows go above the login/logout button.
      if (!String.IsNullOrEmpty(AppHelper.userTokenSetting))
      {
        m_tslogout.Insert(0, m_vcemail);
        m_tslogout.Insert(1, m_vcverf);
        m_lbemail.Text = AppHelper.userEmailSetting;
        m_lbverf.Text = AppHelper.userVerifiedSetting ? "Yes" : "No";
        m_btnloginorout.Text = "Logout";
      }
      else
      {
        m_tslogout.Remove(m_vcemail);
        m_tslogout.Remove(m_vcverf);
        m_lbemail.Text = "";
        m_lbverf.Text = "";
        m_btnloginorout.Text = "Login";
      }
    }

    void ILoginNotification.Success()
    {
      updateControls();
    }

    void IChangedNotification.Changed(Object obj)
    {
    }

    /// <summary>
    /// The caption label has a fixed width of 100, so values in different rows line up in one
    /// column.
    /// </summary>
    ViewCell buildViewCell(string txt, View vw)
    {
      var l_lb = new Label
      {
        WidthRequest = 100,
        VerticalOptions = LayoutOptions.CenterAndExpand,
        Text = txt,
      };

      return new ViewCell
      {
        View = new StackLayout
        {
          Orientation = StackOrientation.Horizontal,
          Padding = new Thickness(15,0,0,0),
          Children = { l_lb, vw }
        }
      };
    }

    async void OnRestoreSubscriptionClicked(object sender, System.EventArgs e)
    {
      try
      {
        // The button stays disabled while the restore runs, which blocks repeated taps. The
        // finally block re-enables it on every path, including exceptions.
        m_btnrestore.IsEnabled = false;

        if (await PurchaseHelper.RestorePurchases())
        {
          await DisplayAlert("Subscription", "Your Tablewise subscription has successfully restored.", "Close");
        }
        else
        {
          await DisplayAlert("Subscription", "Your Tablewise subscription has failed to restore.", "Close");
        }

        // The subscription rows are refreshed after either outcome, but this is skipped if the
        // restore throws.
        updateSubscriptionControls();
      }
      catch (Plugin.InAppBilling.InAppBillingPurchaseException eppe)
      {
        await DisplayAlert("Subscription", eppe.Message, "Close");
      }
      catch (Exception exc)
      {
        await DisplayAlert("Subscription", exc.Message, "Close");
      }
      finally
      {
        m_btnrestore.IsEnabled = true;
      }
    }

    async void OnLoginoroutClicked(object sender, System.EventArgs e)
    {
      if (String.IsNullOrEmpty(AppHelper.userTokenSetting))
      {
        // Passes this page as the login callback target, so a completed login can call Success and
        // refresh the controls.
        await Navigation.PushAsync(new LoginStep1Page(this, LoginStep1Page.LOGIN_MODE.NORMAL));
      }
      else
      {
        // Settings are cleared before the page is popped and before the push token is registered
        // again.
        JalnevoHelper.clearUserSettings();
        await Navigation.PopAsync();
        await JalnevoHelper.registerPushToken(true);
      }
    }

    void OnSubscriptionInfoButtonClick(object sender, System.EventArgs args)
    {
      Navigation.PushModalAsync(new SubscriptionPurchasePage(true));
    }

    public MyAccountPage()
    { 
      ToolbarItems.Add(new ToolbarItem("Log", "ic_chat_bubble_outline", async () => await Navigation.PushAsync(new LogPage()), ToolbarItemOrder.Default, 0));

      StackLayout contentView = new StackLayout
      {
        Spacing = 0,
        VerticalOptions = LayoutOptions.FillAndExpand
      };

      Button btnpurchase = new Button
      {
        Text = "Purchase subscription", 
        HorizontalOptions = LayoutOptions.Fill
      };
      btnpurchase.Clicked += OnSubscriptionInfoButtonClick;

      m_btnrestore = new Button
      {
        Text = "Restore subscription",
        HorizontalOptions = LayoutOptions.Fill
      };

      m_btnrestore.Clicked += OnRestoreSubscriptionClicked;

      m_btnloginorout = new Button
      {
        HorizontalOptions = LayoutOptions.Fill
      };

      m_btnloginorout.Clicked += OnLoginoroutClicked;

      m_lbemail = new Label
      {                  
        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
        VerticalOptions = LayoutOptions.CenterAndExpand,
      };

      m_lbacc = new Label { VerticalOptions = LayoutOptions.CenterAndExpand };
      m_lbexp = new Label { VerticalOptions = LayoutOptions.CenterAndExpand };
      m_lbverf = new Label { VerticalOptions = LayoutOptions.CenterAndExpand };

      TableView tableView = new TableView
      {
        Intent = TableIntent.Menu,
        Root = new TableRoot("My Account")
          {
            (m_tssub = new TableSection("Subscription")
            { 
              buildViewCell("Access", m_lbacc),
              buildViewCell("Expires", m_lbexp),
            }),            

            (m_tslogout = new TableSection("Account")
            { 
              new ViewCell
              {
                View = m_btnloginorout
              },
            }),
          }
      };

      // These optional cells must exist before updateControls runs, because it inserts them into
      // the table.
      m_vcpurchase = new ViewCell { View = btnpurchase };
      m_vcrestore = new ViewCell { View = m_btnrestore };
      m_vcemail = buildViewCell("Email", m_lbemail);
      m_vcverf = buildViewCell("Verified", m_lbverf);

      contentView.Children.Add(tableView);

      this.Content = contentView;

      updateControls();
    }
  }
}
