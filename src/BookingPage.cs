using Xamarin.Forms;
using System.Net;
using Android.OS;

namespace Jalnevo
{
    public class BookingPage : ContentPage
    {
        public DataHelper.Restaurant Restaurant {
			set { m_rst = value; }
			get { return m_rst; }
		}

        public BookingPage(DataHelper.Restaurant rst) : base()
        {
			m_rst = rst;
            Title = WebUtility.HtmlDecode(rst.Name);
            createControls();
            initControls();
		}

		private void createControls() {
			m_wvdesc = new WebView() {
				  VerticalOptions = LayoutOptions.CenterAndExpand,
                  HorizontalOptions = LayoutOptions.CenterAndExpand,
                  WidthRequest = 1000,
                  HeightRequest = 1000,
            };
            
            m_layout = new StackLayout() {
                         VerticalOptions = LayoutOptions.FillAndExpand,
                         Spacing = 20,
			};
            m_layout.Children.Add(m_wvdesc);

            Content = m_layout;
        }

        private void initBookingHTML() {
#if DEBUG
            if (Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1) {
               Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
            }
#endif
			
            m_wvdesc.Source = JalnevoAPI.getBookingURL(m_rst.RestId);
			
            m_wvdesc.HorizontalOptions = LayoutOptions.FillAndExpand;
            m_wvdesc.VerticalOptions = LayoutOptions.FillAndExpand;
        }

		private void initControls() {
			initBookingHTML();
        }

        protected override void OnAppearing() {
            base.OnAppearing();
            AppHelper.trackPageView("Booking - "+this.Title);
		}

        Xamarin.Forms.WebView m_wvdesc = null;
        Xamarin.Forms.StackLayout m_layout = null;

        DataHelper.Restaurant m_rst = null;
	}
}
