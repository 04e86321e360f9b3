/*
 * Renders one restaurant row of a list as a Xamarin.Forms view cell, with a text block (name, pin
 * with address, strapline) and a block of rating columns for price, food, service, ambience and
 * club offer. The constructor builds every control once and arranges them for phone or tablet.
 * OnBindingContextChanged then refills those same controls from the cell's bindable properties
 * each time a new item is bound. Ratings are shown only when Year is the current year or later and
 * all three scores lie between 1 and 5. Otherwise the rating block is blanked and the cell drops
 * to its short height.
 */
using System;
using System.Net;

using Xamarin.Forms;

namespace Jalnevo
{
    /// <summary>
    /// A list cell whose displayed values come from its own bindable properties rather than from
    /// the binding context object directly, so whoever creates the cell has to set or bind those
    /// properties.
    /// </summary>
    public class RestaurantCell : ViewCell
    {
        /// <summary>
        /// Each property is registered against RestaurantCell with a default: an empty string for
        /// text, 0 for numbers, false for flags and null for Image. So an unset score fails
        /// FSAInRange, and an unset Price shows "£ -".
        /// </summary>
        public static readonly BindableProperty CuisineProperty = BindableProperty.Create("Cuisine", typeof(string), typeof (RestaurantCell), "");
        public static readonly BindableProperty LocationProperty = BindableProperty.Create("Location", typeof(string), typeof(RestaurantCell), "");
        public static readonly BindableProperty NameProperty = BindableProperty.Create("Name", typeof(string), typeof(RestaurantCell), "");
        public static readonly BindableProperty StraplineProperty = BindableProperty.Create("Strapline", typeof(string), typeof(RestaurantCell), "");
        public static readonly BindableProperty AddressProperty = BindableProperty.Create("Address", typeof(string), typeof(RestaurantCell), "");
        public static readonly BindableProperty PostcodeProperty = BindableProperty.Create("Postcode", typeof(string), typeof(RestaurantCell), "");
        public static readonly BindableProperty PriceProperty = BindableProperty.Create("Price", typeof(int), typeof(RestaurantCell), 0);
        /// <summary>
        /// Compared with the current calendar year in OnBindingContextChanged. A Year from any
        /// earlier year hides the whole rating block even when the scores are valid.
        /// </summary>
        public static readonly BindableProperty YearProperty = BindableProperty.Create("Year", typeof(int), typeof(RestaurantCell), 0);
        public static readonly BindableProperty FoodProperty = BindableProperty.Create("Food", typeof(int), typeof(RestaurantCell), 0);
        public static readonly BindableProperty ServiceProperty = BindableProperty.Create("Service", typeof(int), typeof(RestaurantCell), 0);
        public static readonly BindableProperty AmbienceProperty = BindableProperty.Create("Ambience", typeof(int), typeof(RestaurantCell), 0);
        public static readonly BindableProperty HasClubOfferProperty = BindableProperty.Create("HasClubOffer", typeof(bool), typeof(RestaurantCell), false);
        public static readonly BindableProperty ImageProperty = BindableProperty.Create("Image", typeof(string), typeof(RestaurantCell), null);
        public static readonly BindableProperty IsAdvertiserProperty = BindableProperty.Create("IsAdvertiser", typeof(bool), typeof(RestaurantCell), false);

        /// <summary>
        /// Cell heights: CELL_HEIGHT for unrated rows on any device, CELL_FULLHEIGHT for rated rows
        /// on phones, and CELL_HEIGHT_IPAD for rated rows on tablets.
        /// </summary>
        private const int CELL_HEIGHT = 86;
        private const int CELL_FULLHEIGHT = 190;
        private const int CELL_HEIGHT_IPAD = 105;

        private const int TITLE_HEIGHT = 20;
        private const int LOCATION_HEIGHT = 12;
        private const int STRAPLINE_HEIGHT = 14;
        private const int RATING_HEIGHT = 10;
        private const int PRICE_HEIGHT = 20;

        /// <summary>
        /// Size requested for the three rating images and the club icon; IMG_MARKER_HEIGHT only
        /// sets the height of the address pin.
        /// </summary>
        private const int IMG_WIDTH = 45;
        private const int IMG_HEIGHT = 45;
        private const int IMG_MARKER_HEIGHT = 10;

        /// <summary>
        /// Controls of the text block: title, pin, address line and strapline.
        /// </summary>
        private Label m_lbtitle;
        private Image m_imgpin;
        private Label m_lbfulladdress;
        private Label m_lbsummary;

        /// <summary>
        /// Column headings of the rating block, toggled together with the values they head.
        /// </summary>
        private Label m_lbpricetitle;
        private Label m_lbfoodtitle;
        private Label m_lbservicetitle;
        private Label m_lbambiencetitle;
        private Label m_lbclubtitle;

        /// <summary>
        /// Footer labels under each rating image, plus the fixed "Offer" label of the club column.
        /// </summary>
        private Label m_lbfoodrate;
        private Label m_lbservicerate;
        private Label m_lbambiencerate;
        private Label m_lbcluboffer;

        private Label m_lbprice;
        private Label m_lbpricerange;

        /// <summary>
        /// Rating images whose sources are chosen per score; the club icon keeps one fixed source
        /// and only changes visibility.
        /// </summary>
        private Image m_imgfoodrate;
        private Image m_imgservicerate;
        private Image m_imgambiencerate;
        private Image m_imgclubicon;

        /// <summary>
        /// The CLR wrappers read and write the bindable store, so a value set here or through a
        /// binding is the same value OnBindingContextChanged later reads.
        /// </summary>
        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public string Image
        {
            get { return (string)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        public bool IsAdvertiser
        {
            get { return (bool)GetValue(IsAdvertiserProperty); }
            set { SetValue(IsAdvertiserProperty, value); }
        }

        public string Cuisine
        {
            get { return (string)GetValue(CuisineProperty); }
            set { SetValue(CuisineProperty, value); }
        }

        public string Location
        {
            get { return (string)GetValue(LocationProperty); }
            set { SetValue(LocationProperty, value); }
        }

        public string Strapline
        {
            get { return (string)GetValue(StraplineProperty); }
            set { SetValue(StraplineProperty, value); }
        }

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        public string Postcode
        {
            get { return (string)GetValue(PostcodeProperty); }
            set { SetValue(PostcodeProperty, value); }
        }

        public int Price
        {
            get { return (int)GetValue(PriceProperty); }
            set { SetValue(PriceProperty, value); }
        }

        public int Year
        {
            get { return (int)GetValue(YearProperty); }
            set { SetValue(YearProperty, value); }
        }

        public int Food
        {
            get { return (int)GetValue(FoodProperty); }
            set { SetValue(FoodProperty, value); }
        }

        public int Service
        {
            get { return (int)GetValue(ServiceProperty); }
            set { SetValue(ServiceProperty, value); }
        }

        public int Ambience
        {
            get { return (int)GetValue(AmbienceProperty); }
            set { SetValue(AmbienceProperty, value); }
        }

        public bool HasClubOffer
        {
            get { return (bool)GetValue(HasClubOfferProperty); }
            set { SetValue(HasClubOfferProperty, value); }
        }



        /// <summary>
        /// Accepts only the scores 1 to 5. For example 0, the default for an unset score, and 6
        /// both return false, which keeps the VERBOSE_RATING lookup and the "ratingN.png" names
        /// within 1..5.
        /// </summary>
        private bool FSAInRange(int val)
        {
            return val > 0 && val < 6;
        }

        /// <summary>
        /// Orchestration with populating the display variables, iserting strings and objects where relevent
        /// </summary>

        protected override void OnBindingContextChanged()
        {
            // The base call comes first so that bindings on this cell take the new context and
            // update the properties before they are read below.
            base.OnBindingContextChanged();

            // With a null context nothing is touched, and the controls keep whatever they last
            // showed.
            if (this.BindingContext != null)
            {
                // Names may hold HTML entities; for example "&amp;" is shown as "&".
                m_lbtitle.Text = WebUtility.HtmlDecode(Name);
                // Strapline, cuisine and location are merged by DataHelper.buildStrapline, and the
                // merged result is HTML-decoded as a whole.
                m_lbsummary.Text = WebUtility.HtmlDecode(DataHelper.buildStrapline(Strapline, Cuisine, Location));
                // Only the address is decoded; the postcode goes through getOutboundPostcode and is
                // joined with " - ".
                m_lbfulladdress.Text = DataHelper.buildAddress(" - ", WebUtility.HtmlDecode(Address), DataHelper.getOutboundPostcode(Postcode));

                // The grey pin marks a club offer, the red pin (as set in the constructor) any
                // other venue. This applies in both branches below.
                if (HasClubOffer)
                    m_imgpin.Source = ImageSource.FromFile("grey_pin.png");
                else
                    m_imgpin.Source = ImageSource.FromFile("red_pin.png");


                // Read on each rebind, so the year test follows the device's local date at bind
                // time.
                int curyear = DateTime.Today.Year;

                // All four tests must pass to show ratings. With Food 4, Service 5 and Ambience 0
                // the last test fails, so the short, unrated layout is used.
                if (Year >= curyear && FSAInRange(Food) && FSAInRange(Service) && FSAInRange(Ambience))
                {
                    //rate  
                    m_lbpricetitle.IsVisible = m_lbfoodtitle.IsVisible = m_lbservicetitle.IsVisible = m_lbambiencetitle.IsVisible = true;
                    // Scores are 1..5 here, so VERBOSE_RATING is indexed from 1 and needs at least
                    // six entries. Index 0 is never read by this code.
                    m_lbfoodrate.Text = DataHelper.VERBOSE_RATING[Food];
                    // The image file name is built from the score. For example Food 4 loads
                    // "rating4.png", so one file per score from 1 to 5 must exist.
                    m_imgfoodrate.Source = ImageSource.FromFile("rating" + Food + ".png");

                    m_lbservicerate.Text = DataHelper.VERBOSE_RATING[Service];
                    m_imgservicerate.Source = ImageSource.FromFile("rating" + Service + ".png");

                    m_lbambiencerate.Text = DataHelper.VERBOSE_RATING[Ambience];
                    m_imgambiencerate.Source = ImageSource.FromFile("rating" + Ambience + ".png");

                    // The club column starts hidden in the constructor and is shown only here,
                    // for rated venues with an offer.
                    m_lbclubtitle.IsVisible = m_imgclubicon.IsVisible = m_lbcluboffer.IsVisible = HasClubOffer;

                    // A Price of 0 or below counts as unknown. Both labels then show dashes, and
                    // getPriceRange is only called with positive prices.
                    if (Price > 0)
                    {
                        // The number is appended without formatting, so a Price of 35 shows as
                        // "£35".
                        m_lbprice.Text = "£" + Price;
                        m_lbpricerange.Text = DataHelper.getPriceRange(Price);
                    }
                    else
                    {
                        m_lbprice.Text = "£ -";
                        m_lbpricerange.Text = "-";
                    }

                    // Rated rows grow to the tablet or full phone height. The idiom is checked
                    // again here because the height differs per device.
                    Height = Device.Idiom == TargetIdiom.Tablet ? CELL_HEIGHT_IPAD : CELL_FULLHEIGHT;

                }
                else
                {
                    // The titles and the club column are hidden, and the value labels and images
                    // are emptied, so they show nothing.
                    m_lbpricetitle.IsVisible = m_lbfoodtitle.IsVisible = m_lbservicetitle.IsVisible = m_lbambiencetitle.IsVisible = false;
                    m_lbclubtitle.IsVisible = m_imgclubicon.IsVisible = m_lbcluboffer.IsVisible = false;
                    // Setting Text and Source to null clears them, so hidden and blank controls
                    // still keep their places in the absolute layout.
                    m_lbprice.Text = m_lbpricerange.Text = m_lbfoodrate.Text = m_lbservicerate.Text = m_lbambiencerate.Text = null;
                    m_imgfoodrate.Source = m_imgservicerate.Source = m_imgambiencerate.Source = null;

                    // Without a rating block, the club offer is instead shown as a prefix on the
                    // strapline. For example a summary "X" becomes "Club Offer - X", with the
                    // prefix in black and the rest in the span's default colour.
                    if(HasClubOffer)
                    {
                        FormattedString fs = new FormattedString() ;
                        fs.Spans.Add(new Span { Text = "Club Offer - ", ForegroundColor = Color.Black });
                        // Takes the decoded strapline that was already put into m_lbsummary.Text
                        // earlier in this method.
                        fs.Spans.Add(new Span { Text = m_lbsummary.Text });

                        m_lbsummary.FormattedText = fs;
                    }

                    // Unrated rows use the short height on both phones and tablets.
                    Height = CELL_HEIGHT;
                }
            }
        }


        /// <summary>
        /// Puts a header, a middle view and a footer into rows 0, 1 and 2 of the given grid column.
        /// </summary>
        private void addRatingRow(Grid grid, int col, Label lbhdr, View vw, Label lbftr)
        {
            grid.Children.Add(lbhdr, col, 0);
            grid.Children.Add(vw, col, 1);
            grid.Children.Add(lbftr, col, 2);
        }


        /// <summary>
        /// Builds the whole control tree once. OnBindingContextChanged only changes text, sources,
        /// visibility and height, and never adds or removes controls.
        /// </summary>
        public RestaurantCell()
        {
            m_lbtitle = new Label
            {
                FontSize = 20,
                TextColor = JalnevoHelper.Black,
                Margin = new Thickness(0, 6, 0, 0),
                LineBreakMode = LineBreakMode.TailTruncation,
            };

            m_imgpin = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = IMG_MARKER_HEIGHT
            };
            // Red is the starting pin; OnBindingContextChanged then picks grey or red for each
            // bound item.
            m_imgpin.Source = ImageSource.FromFile("red_pin.png");

            m_lbfulladdress = new Label
            {
                FontSize = 12,
                TextColor = JalnevoHelper.Grey,
                LineBreakMode = LineBreakMode.TailTruncation,
            };

            // The fixed height of 34 makes word-wrapped strapline text stay inside one box.
            m_lbsummary = new Label
            {
                FontSize = 14,
                TextColor = JalnevoHelper.VeryDarkGrey,
                LineBreakMode = LineBreakMode.WordWrap,
                HeightRequest = 34
            };


            // Rating controls are placed by absolute bounds in device-independent units, since the
            // flags are None. Columns start at x 0, 60, 130, 200 and 270, each 60 wide. Rows are
            // the heading at y 0 (15 high), the image at y 15 (60 high) and the footer at y 75 (15
            // high).
            m_lbpricetitle = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 10,
                TextColor = JalnevoHelper.Grey,
                Text = "Price"
            };
            AbsoluteLayout.SetLayoutBounds(m_lbpricetitle, new Rectangle(0, 0, 60, 15));
            AbsoluteLayout.SetLayoutFlags(m_lbpricetitle, AbsoluteLayoutFlags.None);

            m_lbprice = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 20,
                TextColor = JalnevoHelper.VeryDarkGrey
            };
            // The price column has no image; its amount sits at y 28, 26 high, within the image
            // row's band.
            AbsoluteLayout.SetLayoutBounds(m_lbprice, new Rectangle(0, 28, 60, 26));
            AbsoluteLayout.SetLayoutFlags(m_lbprice, AbsoluteLayoutFlags.None);

            m_lbpricerange = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 10,
                TextColor = JalnevoHelper.Grey
            };
            // The price range label takes the footer slot of the price column, level with the
            // score footers.
            AbsoluteLayout.SetLayoutBounds(m_lbpricerange, new Rectangle(0, 75, 60, 15));
            AbsoluteLayout.SetLayoutFlags(m_lbpricerange, AbsoluteLayoutFlags.None);

            m_lbfoodtitle = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 10,
                TextColor = JalnevoHelper.Grey,
                Text = "Food"
            };
            AbsoluteLayout.SetLayoutBounds(m_lbfoodtitle, new Rectangle(60, 0, 60, 15));
            AbsoluteLayout.SetLayoutFlags(m_lbfoodtitle, AbsoluteLayoutFlags.None);

            m_lbfoodrate = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 10,
                TextColor = JalnevoHelper.Black
            };
            AbsoluteLayout.SetLayoutBounds(m_lbfoodrate, new Rectangle(60, 75, 60, 15));
            AbsoluteLayout.SetLayoutFlags(m_lbfoodrate, AbsoluteLayoutFlags.None);

            m_imgfoodrate = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = IMG_WIDTH,
                HeightRequest = IMG_HEIGHT
            };
            AbsoluteLayout.SetLayoutBounds(m_imgfoodrate, new Rectangle(60, 15, 60, 60));
            AbsoluteLayout.SetLayoutFlags(m_imgfoodrate, AbsoluteLayoutFlags.None);

            m_lbservicetitle = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 10,
                TextColor = JalnevoHelper.Grey,
                Text = "Service"
            };
            AbsoluteLayout.SetLayoutBounds(m_lbservicetitle, new Rectangle(130, 0, 60, 15));
            AbsoluteLayout.SetLayoutFlags(m_lbservicetitle, AbsoluteLayoutFlags.None);

            m_imgservicerate = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = IMG_WIDTH,
                HeightRequest = IMG_HEIGHT
            };
            AbsoluteLayout.SetLayoutBounds(m_imgservicerate, new Rectangle(130, 15, 60, 60));
            AbsoluteLayout.SetLayoutFlags(m_imgservicerate, AbsoluteLayoutFlags.None);

            m_lbservicerate = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 10,
                TextColor = JalnevoHelper.Black
            };
            AbsoluteLayout.SetLayoutBounds(m_lbservicerate, new Rectangle(130, 75, 60, 15));
            AbsoluteLayout.SetLayoutFlags(m_lbservicerate, AbsoluteLayoutFlags.None);

            m_lbambiencetitle = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 10,
                TextColor = JalnevoHelper.Grey,
                Text = "Ambience"
            };
            AbsoluteLayout.SetLayoutBounds(m_lbambiencetitle, new Rectangle(200, 0, 60, 15));
            AbsoluteLayout.SetLayoutFlags(m_lbambiencetitle, AbsoluteLayoutFlags.None);

            m_imgambiencerate = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = IMG_WIDTH,
                HeightRequest = IMG_HEIGHT
            };
            AbsoluteLayout.SetLayoutBounds(m_imgambiencerate, new Rectangle(200, 15, 60, 60));
            AbsoluteLayout.SetLayoutFlags(m_imgambiencerate, AbsoluteLayoutFlags.None);

            m_lbambiencerate = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 10,
                TextColor = JalnevoHelper.Black
            };
            AbsoluteLayout.SetLayoutBounds(m_lbambiencerate, new Rectangle(200, 75, 60, 15));
            AbsoluteLayout.SetLayoutFlags(m_lbambiencerate, AbsoluteLayoutFlags.None);

            // The whole club column starts hidden, and only the rated branch of
            // OnBindingContextChanged can make it visible.
            m_lbclubtitle = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 10,
                TextColor = JalnevoHelper.Grey,
                Text = "Club",
                IsVisible = false
            };
            AbsoluteLayout.SetLayoutBounds(m_lbclubtitle, new Rectangle(270, 0, 60, 15));
            AbsoluteLayout.SetLayoutFlags(m_lbclubtitle, AbsoluteLayoutFlags.None);

            m_imgclubicon = new Image
            {
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = IMG_WIDTH,
                HeightRequest = IMG_HEIGHT,
                IsVisible = false
            };
            // The club icon's source is set once here, so binding changes only show or hide it.
            m_imgclubicon.Source = ImageSource.FromFile("club_app.png");
            AbsoluteLayout.SetLayoutBounds(m_imgclubicon, new Rectangle(270, 15, 60, 60));
            AbsoluteLayout.SetLayoutFlags(m_imgclubicon, AbsoluteLayoutFlags.None);

            m_lbcluboffer = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = 10,
                TextColor = JalnevoHelper.Black,
                Text = "Offer",
                IsVisible = false
            };
            AbsoluteLayout.SetLayoutBounds(m_lbcluboffer, new Rectangle(270, 75, 60, 15));
            AbsoluteLayout.SetLayoutFlags(m_lbcluboffer, AbsoluteLayoutFlags.None);



            // Places the pin beside the address line, both centred vertically.
            StackLayout stackStatus = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Children = { m_imgpin, m_lbfulladdress }
            };


            // All fifteen rating controls sit here. Their positions come from the bounds attached
            // above, so the order of this list does not place them.
            AbsoluteLayout abRating = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                MinimumHeightRequest = 45,
                Padding = new Thickness(2, 2),
                Children =
                {
                    m_lbpricetitle, m_lbprice, m_lbpricerange,
                    m_lbfoodtitle, m_imgfoodrate, m_lbfoodrate,
                    m_lbservicetitle, m_imgservicerate, m_lbservicerate,
                    m_lbambiencetitle, m_imgambiencerate, m_lbambiencerate,
                    m_lbclubtitle, m_imgclubicon, m_lbcluboffer
                }
            };


            // The device idiom is chosen once at construction, so one cell keeps a single layout
            // for its whole life.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                View = new StackLayout
                {
                    Padding = new Thickness(13, 0),
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 3,
                    Children =
                    {

                        new StackLayout
                        {
                            // On tablets the text block is a 280-wide column, and the rating block
                            // takes the rest of the row to its right.
                            WidthRequest = 280,
                            Orientation = StackOrientation.Vertical,
                            Spacing = 3,
                            Children = { m_lbtitle, stackStatus, m_lbsummary }
                        },
                        abRating
                    }
                };
            }
            else
            {
                // On phones the text block and the rating block are stacked vertically in one
                // column.
                View = new StackLayout
                {
                    Padding = new Thickness(13, 0),
                    Orientation = StackOrientation.Vertical,
                    Spacing = 3,
                    Children = { m_lbtitle, stackStatus, m_lbsummary, abRating }
                };
            }
        }
    }
}
