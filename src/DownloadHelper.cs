/*
 * Copies bundled Android asset files (stylesheets, scripts, fonts, images and HTML templates) from
 * the package's data folder into a data folder under the documents folder, keeping their subfolder
 * layout. initHTMLAssets is the entry point: it looks for one marker template and, if it is
 * missing, runs the whole copy list through copyDataFile and FileCopy. Existing target files are
 * left alone unless force is passed. downloadImage separately fetches one image over HTTP into the
 * same folder.
 */
using System;
using System.IO;
using Android.App;
using System.Net;

namespace Jalnevo
{
	public class DownloadHelper
	{
		/// <summary>
		/// Base address that image paths are appended to in downloadImage.
		/// </summary>
		static string DOMAIN = "https://www.restaurantguide.example";

		static string DATA_FOLDER = "data";
		static object m_lock = new object();

		static string ASSET_FOLDER = "data";

		/// <summary>
		/// Returns true only when this call downloaded the file; an existing file or a failed
		/// download both give false. Slashes become underscores, so "a/b.jpg" is saved as
		/// "a_b.jpg". Exceptions are logged and swallowed.
		/// </summary>
		bool downloadImage(DataHelper.Restaurant rst, string img)
		{
			bool bOK = false;
			string fnme = img.Replace("/", "_");
			string path = DownloadHelper.getDownloadPath() + "/" + fnme;
			if (!File.Exists(path))
			{
				try {
					using (var client = new WebClient()) {
						var uri = new System.Uri(DOMAIN + "/" + img);
						client.DownloadFile(uri, path);
					}
					bOK = true;
				} catch (Exception ex1) {
					System.Console.WriteLine("Calling downloadImage ex={0}", ex1.Message);
				}
			}

			return bOK;
		}

		/// <summary>
		/// Resolves to the documents folder plus DATA_FOLDER; every copy and download target is
		/// built from this path.
		/// </summary>
		public static string getDownloadPath()
		{
			return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), DownloadHelper.DATA_FOLDER);
		}

		static string getAssetPath()
		{
			return ASSET_FOLDER;
		}

		/// <summary>
		/// Creates the target folder if needed, then copies the asset unless the target exists and
		/// force is false; FileMode.Create overwrites any file already there.
		/// </summary>
		static void FileCopy(string sfne, string dpth, string dfne, bool force = false)
		{
			if (!Directory.Exists(dpth))
			{
				Directory.CreateDirectory(dpth);
			}

			if (force || !File.Exists(dpth + "/" + dfne))
			{
				using (Stream ss = Android.App.Application.Context.Assets.Open(sfne))
				using (Stream ds = new FileStream(dpth + "/" + dfne, FileMode.Create)) {
					ss.CopyTo(ds);
					ss.Close();
				}
				System.Console.WriteLine("copying sfne=" + sfne + " dfnme=" + dpth + "/" + dfne);
			}
		}

		/// <summary>
		/// Mirrors the asset layout on disk: fld "css_club" and fnme "club.css" read asset
		/// "data/css_club/club.css" and write "&lt;download path&gt;/css_club/club.css". A null fld
		/// keeps the file at the top level of both.
		/// </summary>
		static void copyDataFile(string fld, string fnme, bool force = false)
		{
			string sfld = DATA_FOLDER;
			string dfld = DownloadHelper.getDownloadPath();

			if (fld != null)
			{
				sfld = sfld + "/" + fld;
				dfld = dfld + "/" + fld;
			}
			sfld = sfld + "/" + fnme;

			DownloadHelper.FileCopy(sfld, dfld, fnme, force);

		}

		/// <summary>
		/// No call passes force, so running this again copies only the files that are still
		/// missing.
		/// </summary>
		static void downloadCommonFiles()
		{
			copyDataFile("js_jan", "bootstrap.min.3.3.6.js");
			copyDataFile("css_jan", "bootstrap.min.3.3.6.css");
			copyDataFile("css_jan", "circle.css");
			copyDataFile("css_jan", "flexslider.css");
			copyDataFile("css_jan", "fontawesome.min.css");
			copyDataFile("css_jan", "style-static.css");
			copyDataFile("css_club", "club.css");

			copyDataFile("fonts_new", "flexslider-icon.ttf");
			copyDataFile("fonts_new", "FontAwesome.otf");
			copyDataFile("fonts_new", "fontawesome-webfont.eot");
			copyDataFile("fonts_new", "fontawesome-webfont.svg");
			copyDataFile("fonts_new", "fontawesome-webfont.ttf");
			copyDataFile("fonts_new", "fontawesome-webfont.woff");
			copyDataFile("fonts_new", "OpenSans-Bold.ttf");
			copyDataFile("fonts_new", "OpenSans-Italic.ttf");
			copyDataFile("fonts_new", "OpenSans-Regular.ttf");
			copyDataFile("fonts_new", "OpenSans-SemiBold.ttf");
								   
			copyDataFile("js_jan", "jquery.1.11.3.min.js");
			copyDataFile("js_new", "jquery.flexslider-min.js");

			copyDataFile("img_jan", "jalnevo.svg");
			copyDataFile("img_jan", "jalnevo-white.png");
			copyDataFile("img_jan", "app-carousel-bg-img.png");
			copyDataFile("css_club", "club-logo-icon.png");
			copyDataFile("css_club", "club-small-footer.png");
			copyDataFile("css_club", "grid-1.jpg");
			copyDataFile("css_club", "grid-2.jpg");
			copyDataFile("css_club", "grid-3.jpg");
			copyDataFile("css_club", "grid-4.jpg");
			copyDataFile("css_club", "passport-1.jpg");

			copyDataFile(null, "news_template.html");
			copyDataFile(null, "survey_template.html");
			copyDataFile(null, "simple_template.html");


			copyDataFile(null, "restaurant_feature_template.html");
			copyDataFile(null, "restaurant_owner_template.html");
			copyDataFile(null, "restaurant_slider_template.html");
			copyDataFile(null, "restaurant_survey_template.html");
			copyDataFile(null, "restaurant_info_template.html");
			copyDataFile(null, "restaurant_stoppress_template.html");
			copyDataFile(null, "restaurant_chef_template.html");
			copyDataFile(null, "restaurant_menus_template.html");
			copyDataFile(null, "restaurant_privatedining_template.html");
			copyDataFile(null, "welcome_template.html");
			copyDataFile(null, "restaurant_template.html");
			copyDataFile(null, "restaurant_rating_template.html");
			copyDataFile(null, "subscription_template.html");
			copyDataFile(null, "restaurant_openinghours_template.html");
			copyDataFile(null, "restaurant_closed_template.html");
			copyDataFile(null, "survey_rating_template.html");
			copyDataFile(null, "restaurant_jalnevosays_template.html");
			copyDataFile(null, "restaurant_menu_template.html");
			copyDataFile(null, "restaurant_phone_template.html");
			copyDataFile(null, "restaurant_email_template.html");
			copyDataFile(null, "restaurant_website_template.html");
			copyDataFile(null, "restaurant_club_offer_template.html");
			copyDataFile(null, "restaurant_club_modal_template.html");
			copyDataFile(null, "restaurant_club_slimbar_template.html");
			copyDataFile(null, "restaurant_nonclub_offer_template.html");
			copyDataFile(null, "restaurant_nonclub_slimbar_template.html");
			copyDataFile(null, "myaccount_join.html");
			copyDataFile(null, "myaccount_join_subscription.html");
			copyDataFile(null, "myaccount_clubmember.html");
			copyDataFile(null, "myaccount_freemember.html");
			copyDataFile(null, "topx_template.html");
			// Copied last, and it is the marker file that initHTMLAssets checks.
			copyDataFile(null, "restaurant_club_slimbar_simple_template.html");
		}

		/// <summary>
		/// If the marker exists, the whole set is taken as present and nothing is copied. Because
		/// the marker is copied last, a run that stopped partway leaves it missing, and the next
		/// call runs the full list again, skipping files already copied.
		/// </summary>
		public static void initHTMLAssets()
		{
			string html = "restaurant_club_slimbar_simple_template.html";
			if (!File.Exists(DownloadHelper.getDownloadPath() + "/" + html))
			{
				DownloadHelper.downloadCommonFiles();
			}
		}
	}
}
