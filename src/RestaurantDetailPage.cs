using System;
using System.IO;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Net;

using Android.OS;
using Android.Webkit;
using WebView = Xamarin.Forms.WebView;

using Plugin.InAppBilling;

using static Jalnevo.DataHelper;

namespace Jalnevo
{
    public class RestaurantDetailPage : ContentPage, ILoginNotification, IChangedNotification
    {
        WebView m_wvdesc;
        StackLayout m_layout;
        Restaurant m_rst;

        public Restaurant Restaurant
        {
            get { return m_rst; }
            set { m_rst = value; }
        }

        void ILoginNotification.Success()
        {
            initControls();
        }

        async void IChangedNotification.Changed(object obj)
        {
            if (!string.IsNullOrEmpty(AppHelper.userTokenSetting))
            {
                await DataHelper.verifyUser(true);
            }
            else
            {
                await Navigation.PushAsync(new LoginStep1Page(this, LoginStep1Page.LOGIN_MODE.NORMAL));
            }
        }

        private void createControls()
        {
            if (m_rst.BookingPartner != 0)
            {
                ToolbarItems.Add(new ToolbarItem("Book", "", async () =>
                {
                    await Navigation.PushAsync(new BookingPage(m_rst));
                }));
            }
            if (AppHelper.userVerifiedSetting == true)
            {
                ToolbarItems.Add(new ToolbarItem("Add Review", "ic_chat_bubble_outline", async () =>
                {
                    await Navigation.PushAsync(new DiaryDetailPage(m_rst));
                }));
            }

            m_wvdesc = new WebView
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                WidthRequest = 1000,
                HeightRequest = 1000
            };
            m_wvdesc.Navigated += (object s, WebNavigatedEventArgs e) =>
            {
                Uri url = new Uri(e.Url);
                switch(url.Scheme)
                {
                    case "tel":
                    case "mailto":
                        initRestaurantHTML();
                        break;
                    default:
                        break;
                }
            };
            m_wvdesc.Navigating += (object s, WebNavigatingEventArgs e) =>
            {
                Uri url = new Uri(e.Url);
                if(url.Host == "app.restaurantguide.example")
                {
                    e.Cancel = true;
                    // go to the club sign up page
                    if(url.Segments.Length > 1 && url.Segments[1].Replace("/", "") == "club_join")
                    {
                        Navigation.PushAsync(new JalnevoPage("Join the Club", JalnevoAPI.getClubJoinURL(), this));
                    }
                    return;
                }
                switch (url.Scheme)
                {
                    case "http":
                    case "https":
                    case "tel":
                    case "mailto":
                        try
                        {
                            Device.OpenUri(url);
                            e.Cancel = true;
                        }
                        catch (System.Exception)
                        {

                        }
                        break;
                    default:
                        break;
                }
            };

            m_layout = new StackLayout
            {
                Spacing = 20,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    m_wvdesc
                }
            };
            
            Content = m_layout;
        }

        private string getCarouselImages()
        {
            string strimgs = "";
            List<string> lstimgs = DataHelper.getRestaurantImages(m_rst);
            if(lstimgs != null && lstimgs.Count > 0)
            {
                string strdownpath = DataHelper.getDownloadImageRestaurantPath(m_rst);
                foreach (string strimg in lstimgs)
                {
                    // File from restaurant folder doesn't exit, look in the default folder
                    if (File.Exists(Path.Combine(strdownpath, strimg)))
                    {
                        strimgs += string.Format("<div class=\"item\"><img src=\"Images/{0}/{1}\" /></div>", m_rst.RestId, strimg);
                    }
                    else
                    {
                        strimgs += string.Format("<div class=\"item\"><img src=\"{0}\" /></div>", strimg);
                    }
                }
            }
            return strimgs;
        }

        private string buildSlider(JalnevoAPI.RestaurantsResponse.Restaurant rst, bool main, string type)
        {
            string strhtml = "";
            foreach (JalnevoAPI.RestaurantsResponse.Image srvimg in rst.images.image)
            {
                if (srvimg.type == type)
                {
                    if (main)
                        strhtml += string.Format("<li><div class='full_bg_img center_img w100p h400' style='background-image:url(\"{0}\");'></div></li>\r\n", srvimg.fullsize);
                    else
                        strhtml += string.Format("<li><div class='full_bg_img center_img w100p h80' style='background-image:url(\"{0}\");'></div></li>\r\n", srvimg.thumbnail);
                }
            }
            return strhtml;
        }

        private string buildFeatures(JalnevoAPI.RestaurantsResponse.Restaurant rst)
        {
            string stritmhtml = "";
            foreach (JalnevoAPI.RestaurantsResponse.Feature feat in rst.features.feature)
            {
                if (!string.IsNullOrEmpty(feat.detail))
                {
                    stritmhtml += string.Format("<div class=\"col-lg-3\"><label>{0}</label><span>{1}</span></div>\r\n", feat.title, feat.detail);
                }
            }
            return stritmhtml;
        }

        private string buildMenus(JalnevoAPI.RestaurantsResponse.Restaurant rst)
        {
            string strhtml = "";
            foreach (JalnevoAPI.RestaurantsResponse.Menu menu in rst.menus)
            {
                JalnevoAPI.RestaurantsResponse.MenuItem men = menu.menu;
                string strmenu = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_menu_template.html");
                strmenu = strmenu.Replace("{PDF}", men.pdf);
                strmenu = strmenu.Replace("{THUMBNAIL}", men.thumbnail);
                strmenu = strmenu.Replace("{DESCRIPTION}", men.description);
                strhtml += strmenu;
            }

            return strhtml;
        }

        private string buildSurveyTab(JalnevoAPI.RestaurantsResponse.Survey srv, int tabid)
        {
            return string.Format("<li class=\"tab-link{0}\" data-tab=\"tab-{1}\"><a>{2}</a></li>", tabid == 1 ? " current" : "", tabid, srv.year);
        }

        private string buildInfoItem(bool itm, string tle, string icn)
        {
            string strhtml = "";
            if (itm)
            {
                strhtml = string.Format("<span><i class=\"fa fa-{1}\"></i> {0} |</span>", tle, icn);
            }
            return strhtml;
        }

        private string buildSRAInfoItem(int nrate)
        {
            string strhtml = "";
            if (nrate > 0)
            {
                strhtml = string.Format("<span>{0}<i class=\"fa fa-star\"></i> SRA Rating |</span>", nrate);
            }
            return strhtml;
        }

        private string buildSurveyControl(JalnevoAPI.RestaurantsResponse.Survey srv, string srvhtml, string srvrthtml, int tabid)
        {
            string strhtml = string.Copy(srvhtml);
            // read in the survey rating template
            string strrthtml = "";
            string strtemp = strhtml.Replace("{TABID}", tabid.ToString()).
                                Replace("{CURRENT}", tabid == 1 ? " current" : "").
                                Replace("{SUMMARY}", srv.summary).Replace("{SURVEY_MSG_2021_DISPLAY}", srv.year==2021?"block":"none");
            int nfood, nservice, nambience;
            int nprice = 0;
            if(int.TryParse(srv.f, out nfood) && int.TryParse(srv.s, out nservice) && int.TryParse(srv.a, out nambience))
            {
                strrthtml = string.Copy(srvrthtml);
                int.TryParse(srv.price, out nprice);
                if (nprice > 0)
                {
                    strrthtml = strrthtml.Replace("{PRICE}", srv.price);
                    strrthtml = strrthtml.Replace("{PRICE_RANGE}", DataHelper.getPriceRange(int.Parse(srv.price)));
                }
                else
                {
                    strrthtml = strrthtml.Replace("{PRICE}", "-");
                    strrthtml = strrthtml.Replace("{PRICE_RANGE}", "-");
                }
                strrthtml = strrthtml.Replace("{FOOD}", nfood.ToString());
                strrthtml = strrthtml.Replace("{FOOD_VERBOSE}", DataHelper.VERBOSE_RATING[nfood]);
                strrthtml = strrthtml.Replace("{FOOD_PIE}", PIE_RATING[nfood].ToString());
                strrthtml = strrthtml.Replace("{SERVICE}", nservice.ToString());
                strrthtml = strrthtml.Replace("{SERVICE_VERBOSE}", DataHelper.VERBOSE_RATING[nservice]);
                strrthtml = strrthtml.Replace("{SERVICE_PIE}", PIE_RATING[nservice].ToString());
                strrthtml = strrthtml.Replace("{AMBIENCE}", nambience.ToString());
                strrthtml = strrthtml.Replace("{AMBIENCE_VERBOSE}", DataHelper.VERBOSE_RATING[nambience]);
                strrthtml = strrthtml.Replace("{AMBIENCE_PIE}", PIE_RATING[nambience].ToString());
            }
            return strtemp.Replace("{SURVEY_RATING_HTML}", strrthtml);
        }

        private string buildChefImage(JalnevoAPI.RestaurantsResponse.Restaurant rst)
        {
            string striconhtml = "";
            if (rst.images == null)
                return striconhtml;
            foreach (JalnevoAPI.RestaurantsResponse.Image img in rst.images.image)
            {
                if (img.type == "CHEF")
                {
                    striconhtml += string.Format("<div class=\"image\" style=\"background-image:url({0});\"></div>", img.fullsize);
                    break;
                }
            }
            return striconhtml;
        }

        private void initRestaurantHTML()
        {
            DownloadHelper.initHTMLAssets();
            // we will need at least one full document
            JalnevoAPI.RestaurantsResponse.Restaurant rst = JalnevoAPI.getRestaurant(m_rst.Response);
            // read in the restaurant template
            string strhtml = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_template.html");
            strhtml = strhtml.Replace("{CITY}", m_rst.Location);
            strhtml = strhtml.Replace("{CUISINE}", m_rst.Cuisine);
            strhtml = strhtml.Replace("{TITLE}", m_rst.Name);
            strhtml = strhtml.Replace("{ADDRESS}", m_rst.Address);
            strhtml = strhtml.Replace("{POSTCODE}", DataHelper.getOutboundPostcode(m_rst.Postcode));
            strhtml = strhtml.Replace("{FULLADDRESS}", DataHelper.buildAddress(", ", m_rst.Address, m_rst.Location, m_rst.Postcode));
            strhtml = strhtml.Replace("{STRAPLINE}", DataHelper.buildStrapline(m_rst.Strapline, m_rst.Cuisine, m_rst.Location));
            strhtml = strhtml.Replace("{LAT}", m_rst.Latitude.ToString());
            strhtml = strhtml.Replace("{LNG}", m_rst.Longitude.ToString());
            string strtemp = string.Empty;
            // replace hours html
            strtemp = string.Empty;
            if (!string.IsNullOrEmpty(rst.openinghours))
            {
                strtemp = string.Format("<span><i class='fa fa-clock-o'></i> {0}</span>", rst.openinghours);
            }
            strhtml = strhtml.Replace("{OPENING_HOURS_HTML}", strtemp);
            // replace the offer html
            strtemp = string.Empty;
            if (m_rst.HasClubOffer && JalnevoHelper.hasClubAccess())
            {
                if (!string.IsNullOrEmpty(m_rst.ClubOfferTerms))
                {
                    strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_club_slimbar_template.html");
                }
                else
                {
                    strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_club_slimbar_simple_template.html");
                }
                strhtml = strhtml.Replace("{CLUB_SLIMBAR_HTML}", strtemp);

                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_club_offer_template.html");
                strtemp = strtemp.Replace("{TITLE}", m_rst.Name);
                strtemp = strtemp.Replace("{CLUBOFFER_DESCRIPTION}", m_rst.ClubOfferDescription);
                strtemp = strtemp.Replace("{CLUBOFFER_TERMS_DISPLAY}", string.IsNullOrEmpty(m_rst.ClubOfferTerms) ? "none" : "block");
                strhtml = strhtml.Replace("{CLUB_OFFER_HTML}", strtemp);
                // replace the club modal html
                if (!string.IsNullOrEmpty(m_rst.ClubOfferTerms))
                {
                    strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_club_modal_template.html");
                    strtemp = strtemp.Replace("{TITLE}", m_rst.Name);
                    strtemp = strtemp.Replace("{CLUBOFFER_DESCRIPTION}", m_rst.ClubOfferDescription);
                    strtemp = strtemp.Replace("{CLUBOFFER_CONTACT_DISPLAY}", string.IsNullOrEmpty(m_rst.ClubOfferContact) ? "none" : "block");
                    strtemp = strtemp.Replace("{CLUBOFFER_CONTACT}", " Contact: " + m_rst.ClubOfferContact);
                    strtemp = strtemp.Replace("{CLUBOFFER_TERMS}", m_rst.ClubOfferTerms);
                    strhtml = strhtml.Replace("{CLUB_MODAL_HTML}", strtemp);
                }
                else
                {
                    strhtml = strhtml.Replace("{CLUB_MODAL_HTML}", "");
                }
            }
            else if (JalnevoHelper.hasClubAccess())
            {
                // replace the club offer html
                strhtml = strhtml.Replace("{CLUB_SLIMBAR_HTML}", "");
                strhtml = strhtml.Replace("{CLUB_OFFER_HTML}", "");
                strhtml = strhtml.Replace("{CLUB_MODAL_HTML}", "");
            }
            else
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_nonclub_slimbar_template.html");
                strhtml = strhtml.Replace("{CLUB_SLIMBAR_HTML}", strtemp);
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_nonclub_offer_template.html");
                strhtml = strhtml.Replace("{CLUB_OFFER_HTML}", strtemp);
                strhtml = strhtml.Replace("{CLUB_MODAL_HTML}", "");
            }
            // replace the closed html
            strtemp = string.Empty;
            if (m_rst.Status == (int)JalnevoAPI.RestaurantsResponse.STATUS.Closed)
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_closed_template.html");
            }
            strhtml = strhtml.Replace("{CLOSED_HTML}", strtemp);
            // replace the stoppress html
            strtemp = string.Empty;
            if (!string.IsNullOrEmpty(rst.stoppress))
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_stoppress_template.html");
                strtemp = strtemp.Replace("{STOPPRESS}", rst.stoppress);
            }
            strhtml = strhtml.Replace("{STOPPRESS_HTML}", strtemp);
            // replace the jalnevo says html
            strtemp = string.Empty;
            if (!string.IsNullOrEmpty(rst.jalnevosays))
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_jalnevosays_template.html");
                strtemp = strtemp.Replace("{JALNEVOSAYS}", rst.jalnevosays);
            }
            strhtml = strhtml.Replace("{JALNEVOSAYS_HTML}", strtemp);
            // replace the phone html
            strtemp = string.Empty;
            if (!string.IsNullOrEmpty(rst.phone))
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_phone_template.html");
                strtemp = strtemp.Replace("{TEL}", rst.phone);
            }
            strhtml = strhtml.Replace("{PHONE_HTML}", strtemp);
            // replace the email html
            strtemp = string.Empty;
            if (!string.IsNullOrEmpty(rst.email))
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_email_template.html");
                // fix the email address so that iOS wraps the address
                string strwbremail = rst.email;
                strwbremail = strwbremail.Replace("@", "@<wbr>");
                strtemp = strtemp.Replace("{EMAIL}", rst.email);
                strtemp = strtemp.Replace("{EMAIL_WBR}", strwbremail);
                strtemp = strtemp.Replace("{TITLE}", m_rst.Name);
            }
            strhtml = strhtml.Replace("{EMAIL_HTML}", strtemp);
            // replace the website html
            strtemp = string.Empty;
            string strdisp;
            if (!string.IsNullOrEmpty(rst.website))
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_website_template.html");
                strtemp = strtemp.Replace("{WEBSITE}", rst.website);
                string strurl = rst.website;
                if (!strurl.StartsWith("http"))
                {
                    strurl = "http://" + strurl;
                }
                strtemp = strtemp.Replace("{HTTP_WEBSITE}", strurl);
                strtemp = strtemp.Replace("{TITLE}", m_rst.Name);
                // do the top website html which is always shown
                strdisp = string.Format("<a class='website' href='{0}' target='blank'><span itemprop='website'><i class='fa fa-globe'></i> {1}</span></a><br />", strurl, rst.website);

                strhtml = strhtml.Replace("{WEBSITE_TOP_HTML}", strdisp);
            }
            else
            {
                strhtml = strhtml.Replace("{WEBSITE_TOP_HTML}", "");
            }
            strhtml = strhtml.Replace("{WEBSITE_HTML}", strtemp);
            // replace the opening hours html
            strtemp = string.Empty;
            if (!string.IsNullOrEmpty(rst.openinghours))
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_openinghours_template.html");
                strtemp = strtemp.Replace("{OPENING_HOURS}", rst.openinghours);
            }
            strhtml = strhtml.Replace("{OPENINGHOURS_HTML}", strtemp);
            // replace the rating html
            int nyear = DateTime.Today.Year;
            strtemp = string.Empty;
            if (m_rst.Year >= nyear)
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_rating_template.html");
                if (m_rst.Price > 0)
                {
                    strtemp = strtemp.Replace("{PRICE}", m_rst.Price.ToString());
                    strtemp = strtemp.Replace("{PRICE_RANGE}", DataHelper.getPriceRange(m_rst.Price));
                }
                else
                {
                    strtemp = strtemp.Replace("{PRICE}", "-");
                    strtemp = strtemp.Replace("{PRICE_RANGE}", "-");
                }
                strtemp = strtemp.Replace("{FOOD}", m_rst.Food.ToString());
                strtemp = strtemp.Replace("{SERVICE}", m_rst.Service.ToString());
                strtemp = strtemp.Replace("{AMBIENCE}", m_rst.Ambience.ToString());
                strtemp = strtemp.Replace("{FOOD_VERBOSE}", DataHelper.VERBOSE_RATING[m_rst.Food]);
                strtemp = strtemp.Replace("{SERVICE_VERBOSE}", DataHelper.VERBOSE_RATING[m_rst.Service]);
                strtemp = strtemp.Replace("{AMBIENCE_VERBOSE}", DataHelper.VERBOSE_RATING[m_rst.Ambience]);
                strtemp = strtemp.Replace("{FOOD_PIE}", PIE_RATING[m_rst.Food].ToString());
                strtemp = strtemp.Replace("{SERVICE_PIE}", PIE_RATING[m_rst.Service].ToString());
                strtemp = strtemp.Replace("{AMBIENCE_PIE}", PIE_RATING[m_rst.Ambience].ToString());
            }
            strhtml = strhtml.Replace("{RATING_HTML}", strtemp);
            // replace the slider html
            strtemp = string.Empty;
            if ((rst.images != null) && (rst.images.image.Count > 0))
            {
                foreach (JalnevoAPI.RestaurantsResponse.Image slrimg in rst.images.image)
                {
                    if(slrimg.type == "MAIN")
                    {
                        strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_slider_template.html");
                        strtemp = strtemp.Replace("{SLIDER_MAIN_IMAGES}", buildSlider(rst, true, "MAIN"));
                        strtemp = strtemp.Replace("{SLIDER_THUMBNAIL_IMAGES}", buildSlider(rst, false, "MAIN"));
                        break;
                    }
                }
            }
            strhtml = strhtml.Replace("{SLIDER_HTML}", strtemp);
            // replace the survey html
            strtemp = string.Empty;
            if ((rst.surveys != null) && (rst.surveys.survey.Count > 0))
            {
                string strsrvhtml = File.ReadAllText(DownloadHelper.getDownloadPath() + "/survey_template.html");
                string strsrvrthtml = File.ReadAllText(DownloadHelper.getDownloadPath() + "/survey_rating_template.html");

                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_survey_template.html");
                string strsrvtabs = string.Empty;
                string strsrvs = string.Empty;

                int ntab = 1;
                foreach (JalnevoAPI.RestaurantsResponse.Survey srv in rst.surveys.survey)
                {
                    strsrvtabs += buildSurveyTab(srv, ntab);
                    strsrvs += buildSurveyControl(srv, strsrvhtml, strsrvrthtml, ntab);
                    ntab++;
                    if(ntab > 3)
                    {
                        break;
                    }
                }
                strtemp = strtemp.Replace("{SURVEY_TABS_HTML}", strsrvtabs);
                strtemp = strtemp.Replace("{SURVEYS_HTML}", strsrvs);
            }
            strhtml = strhtml.Replace("{SURVEY_HTML}", strtemp);
            // replace the owner description
            strtemp = string.Empty;
            if (!string.IsNullOrEmpty(rst.ownerdescription))
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_owner_template.html");
                strtemp = strtemp.Replace("{OWNERDESCRIPTION}", rst.ownerdescription);
            }
            strhtml = strhtml.Replace("{OWNERDESCRIPTION_HTML}", strtemp);
            // replace the features html
            strtemp = string.Empty;
            if ((rst.features != null) && (rst.features.feature.Count>0))
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_feature_template.html");
                strtemp = strtemp.Replace("{FEATURES}", buildFeatures(rst));
            }
            strhtml = strhtml.Replace("{FEATURES_HTML}", strtemp);
            // replace the info html
            strtemp = string.Empty;
            if (rst.hotnewcomer || rst.comingsoon || rst.srarating > 0)
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_info_template.html");
                strtemp = strtemp.Replace("{HOTNEWCOMER}", buildInfoItem(rst.hotnewcomer, "Hot Newcomer", "sun-o"));
                strtemp = strtemp.Replace("{COMINGSOON}", buildInfoItem(rst.comingsoon, "Coming Soon", "exclamation"));
                if (rst.srarating > 0)
                {
                    strtemp = strtemp.Replace("{SRA}", buildSRAInfoItem(rst.srarating));
                }
                else
                {
                    strtemp = strtemp.Replace("{SRA}", "");
                }
            }
            strhtml = strhtml.Replace("{INFO_HTML}", strtemp);
            // replace the private dining html
            strtemp = string.Empty;
            if (!string.IsNullOrEmpty(rst.privatediningdescription))
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_privatedining_template.html");
                strtemp = strtemp.Replace("{PRIVATEDININGDESCRIPTION}", rst.privatediningdescription);
                if ((rst.images != null) && (rst.images.image.Count > 0))
                {
                    strtemp = strtemp.Replace("{SLIDER_MAIN_IMAGES}", buildSlider(rst, true, "PRIVATEROOM"));
                    strtemp = strtemp.Replace("{SLIDER_THUMBNAIL_IMAGES}", buildSlider(rst, false, "PRIVATEROOM"));
                }
            }
            strhtml = strhtml.Replace("{PRIVATEDININGDESCRIPTION_HTML}", strtemp);
            // replace the chef html
            strtemp = string.Empty;
            if (!string.IsNullOrEmpty(rst.chefdescription))
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_chef_template.html");
                strtemp = strtemp.Replace("{CHEFDESCRIPTION}", rst.chefdescription);
                strtemp = strtemp.Replace("{CHEFIMAGE}", buildChefImage(rst));
            }
            strhtml = strhtml.Replace("{CHEFDESCRIPTION_HTML}", strtemp);
            // replace the menu html
            strtemp = string.Empty;
            if ((rst.menus != null) && (rst.menus.Count > 0))
            {
                strtemp = File.ReadAllText(DownloadHelper.getDownloadPath() + "/restaurant_menus_template.html");
                strtemp = strtemp.Replace("{MENUS}", buildMenus(rst));
            }
            strhtml = strhtml.Replace("{MENUS_HTML}", strtemp);
            HtmlWebViewSource htmls = new HtmlWebViewSource();
            htmls.Html = strhtml;
#if DEBUG
            if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1)
            {
                Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
            }
#endif
            htmls.BaseUrl = "file:///android_asset/data/";

            m_wvdesc.Source = htmls;
            m_wvdesc.HorizontalOptions = LayoutOptions.FillAndExpand;
            m_wvdesc.VerticalOptions = LayoutOptions.FillAndExpand;
        }

        private void initControls()
        {
            initRestaurantHTML();
        }

        public RestaurantDetailPage(DataHelper.Restaurant rst)
        {
            Title = WebUtility.HtmlDecode(rst.Name);
            this.m_rst = DataHelper.RestaurantById(rst.Id);

            createControls();
            initControls();
        }

        #region ContentPage overrides

        protected override void OnAppearing()
        {
            base.OnAppearing();
            AppHelper.trackPageView("Restaurant Detail - " + Title);
        }

        #endregion

        private static int[] PIE_RATING = { 0, 20, 40, 60, 80, 100 };
    }
}
