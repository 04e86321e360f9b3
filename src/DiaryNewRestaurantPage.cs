/*
 * Shows a form for a diary review of a restaurant entered by hand: name, location and county
 * entries, a date, three pickers rated 5 down to 1, a club-review switch and a review editor. One
 * page serves both adding and editing. The public constructor given a DiaryItem fills the form
 * from it and keeps it in m_di, the other starts blank on today's date, and both chain to the
 * private constructor that builds the controls. On Save the form is validated and the values go to
 * JalnevoAPI. On success an alert is shown and the page is popped, after the edits are copied into
 * the kept item or JalnevoHelper.isMyClubDirty is set so the club list reloads.
 */
using System;
using Xamarin.Forms;
using System.Net;
using System.Threading.Tasks;

namespace Jalnevo {
	/// <summary>
	/// A diary entry for a restaurant that is not in the guide: its name, location and county are
	/// typed in.
	/// </summary>
	public class DiaryNewRestaurantPage : ContentPage
	{
		MyClubPage m_pge;
		/// <summary>
		/// Null for a new entry, which is how OnSaveButtonClicked chooses add over update. After a
		/// successful update its fields are overwritten in place.
		/// </summary>
		DataHelper.DiaryItem m_di;

		Entry m_name;
		Entry m_location;
		Entry m_county;
		DatePicker m_dtpker;
		Picker m_food;
		Picker m_service;
		Picker m_ambience;
		Switch m_clubreview;
		PlaceholderEditor m_review;
		Button m_btnsave;

		Picker build5to1Picker(string tle, int rte)
		{
			var pkr = new Picker() {
				Title = tle,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			pkr.BackgroundColor = Color.White;
			// Index 0 is a blank item meaning unrated, and indices 1 to 5 hold the ratings 5 down
			// to 1. For example, a rating of 4 gives index 6 - 4 = 2, "4 (Very Good)", and 0 keeps
			// the blank item; a rating above 5 maps onto no rating item.
			pkr.Items.Add("");
			pkr.Items.Add("5 (Exceptional)");
			pkr.Items.Add("4 (Very Good)");
			pkr.Items.Add("3 (Good)");
			pkr.Items.Add("2 (Average)");
			pkr.Items.Add("1 (Poor)");

			// controls are rated 0-5, picker is index 0-5
			pkr.SelectedIndex = (rte == 0) ? 0 : (6 - rte);
			return pkr;
		}

		Entry buildEntry(string plh, string txt)
		{
			return new Entry {
				Placeholder = plh,
				Text = txt,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Color.White,
				TextColor = Color.Black
			};
		}

		void addGridRow(Grid grid, int row, string txt, View pkr)
		{
			var lbl = new Label() { 
				Text = txt, Margin = new Thickness(10, 0, 0, 0),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				TextColor = Color.White
			};
			// The label goes in column 0, which the constructor sets to 100 wide, and the control
			// goes in column 1 of the same row.
			grid.Children.Add(lbl, 0, row);
			grid.Children.Add(pkr, 1, row);
		}

		bool validateForm()
		{
			bool bValid = true;

			// Review cannot be empty
			if (string.IsNullOrEmpty(m_review.Text))
			{
				// The alert is not awaited, so the method returns false at once while the alert is
				// still showing.
				this.DisplayAlert("Review", "Please enter your review", "Close");
				bValid = false;
			}
			else if ((m_food.SelectedIndex == 0) || (m_service.SelectedIndex == 0) || (m_ambience.SelectedIndex == 0))
			{
				// Index 0 is the blank item, so each of the three ratings must have been picked.
				// This also keeps calcRating from ever receiving index 0.
				this.DisplayAlert("Review", "Please select a food, service and ambience rating", "Close");
				bValid = false;
			}

			return bValid;
		}

		/// <summary>
		/// Inverse of the picker mapping: index 1 gives 5, index 5 gives 1.
		/// </summary>
		int calcRating(int ix)
		{
			// Only reached after validateForm has rejected index 0, which would give 6 here. For
			// example, index 3 gives 3 and index 5 gives 1.
			return 6 - ix;
		}

		async Task addReview() {
			try {
				if (this.validateForm()) {
					var api = new JalnevoAPI();
					// All three ratings go through calcRating, so the API receives values from 1
					// to 5 rather than picker indices.
					var rsp = await api.addReviewAsync(m_name.Text, m_location.Text, m_county.Text, m_dtpker.Date, this.calcRating(m_food.SelectedIndex), this.calcRating(m_service.SelectedIndex), this.calcRating(m_ambience.SelectedIndex), m_review.Text, m_clubreview.IsToggled);
					if (JalnevoAPI.ReviewResponse.isOK(rsp))
					{
						await this.DisplayAlert("Add review", "Your review has been added", "Close");
						// The alert is awaited before the page is popped, so the confirmation
						// appears over this page. The dirty flag is only set once the API has
						// reported success.
						await this.Navigation.PopAsync();
						JalnevoHelper.isMyClubDirty = true;
					}
					else
					{
						await this.DisplayAlert("Save review", "We were unable to save your review (err=" + rsp.error, "Close");
					}
				}
			} catch (Exception ex) {
				// Catches failures thrown by the API call or the alerts, so none escapes the async
				// void click handler.
				await this.DisplayAlert("Save review", "We were unable to save your review (" + ex.Message + ")", "Close");
			}
		}

		async Task updateReview()
		{
			try
			{
				if (this.validateForm()) {
					var api = new JalnevoAPI();
					var rsp = await api.updateReviewAsync(m_di, m_name.Text, m_location.Text, m_county.Text, m_dtpker.Date, this.calcRating(m_food.SelectedIndex), this.calcRating(m_service.SelectedIndex), this.calcRating(m_ambience.SelectedIndex), m_review.Text, m_clubreview.IsToggled);
					if (JalnevoAPI.ReviewResponse.isOK(rsp))
					{
						// The list shows the name and the date, and is ordered by date, so a change
						// to either reloads it; other fields are copied into the shown item.
						if (m_di.Date != m_dtpker.Date || m_di.Name != m_name.Text)
						{
							JalnevoHelper.isMyClubDirty = true;
						}

						// The copy has to come after the change check above. Once copied, the
						// item's name and date always equal the form's, and the check could never
						// fire.
						m_di.Name = m_name.Text;
						m_di.Location = m_location.Text;
						m_di.County = m_county.Text;
						m_di.Date = m_dtpker.Date;
						m_di.Food = this.calcRating(m_food.SelectedIndex);
						m_di.Service = this.calcRating(m_service.SelectedIndex);
						m_di.Ambience = this.calcRating(m_ambience.SelectedIndex);
						m_di.Note = m_review.Text;
						m_di.IsClubReview = m_clubreview.IsToggled;

						await this.DisplayAlert("Save review", "Your review has been saved", "Close");
						await this.Navigation.PopAsync();
					}
					else
					{
						await this.DisplayAlert("Save review", "We were unable to save your changes (err=" + rsp.error, "Close");
					}
				}
			}
			catch (Exception ex)
			{
				await this.DisplayAlert("Save review", "We were unable to save your changes (" + ex.Message + ")", "Close");
			}
		}

		/// <summary>
		/// The chained constructor runs first and builds every control from the item's values; only
		/// after that are the page and the item kept.
		/// </summary>
		public DiaryNewRestaurantPage(MyClubPage pge, DataHelper.DiaryItem di)
			: this(di.Name, di.Location, di.County, di.Date, di.Note, di.Food, di.Service, di.Ambience, di.IsClubReview)
		{
			m_pge = pge;
			m_di = di;
		}

		/// <summary>
		/// Zero ratings leave every picker on its blank item. m_di stays null, so saving adds a new
		/// entry.
		/// </summary>
		public DiaryNewRestaurantPage(MyClubPage pge)
			: this(null, null, null, DateTime.Today, null, 0, 0, 0, false)
		{
			m_pge = pge;
		}

		/// <summary>
		/// Editing an existing diary item when there is one; otherwise a new one is added.
		/// </summary>
		async void OnSaveButtonClicked(object sender, EventArgs e)
		{
			// Both paths catch their own exceptions, so awaiting them here leaves nothing
			// unobserved in this async void handler.
			if (m_di != null)
			{
				await this.updateReview();
			}
			else
			{
				await this.addReview();
			}
		}

		/// <summary>
		/// Ratings F, S and A are expected as 0 to 5, where 0 means unrated.
		/// </summary>
		DiaryNewRestaurantPage(string nme, string loc, string cnty, DateTime dt, string nte, int F, int S, int A, bool isclubreview)
		{
			// The name may hold HTML entities, so it is decoded for the title; for example, "Fish
			// &amp; Chips" is shown as "Fish & Chips".
			this.Title = string.IsNullOrEmpty(nme) ? "New Restaurant" : WebUtility.HtmlDecode(nme);
			this.Icon = "ic_speaker_notes";

			this.m_name = this.buildEntry("Restaurant name", nme);
			this.m_location = this.buildEntry("Location", loc);
			this.m_county = this.buildEntry("County", cnty);

			this.m_food = this.build5to1Picker("Food", F);
			this.m_service = this.build5to1Picker("Service", S);
			this.m_ambience = this.build5to1Picker("Ambience", A);

			this.m_clubreview = new Switch
			{
				WidthRequest = 100,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Margin = new Thickness(0, 2, 10, 2),
				IsToggled = isclubreview
			};

			m_review = new PlaceholderEditor
			{
				Placeholder = "Write your review",
				PlaceholderColor = JalnevoHelper.Grey,
				Text = nte,
				HeightRequest = 175,
				BackgroundColor = Color.White
			};

			m_dtpker = new DatePicker
			{
				Date = dt,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			m_dtpker.BackgroundColor = Color.White;

			Grid g = new Grid();
			// One fixed 40-unit row for each of the eight addGridRow calls below.
			for (int i = 0; i < 8; i++)
			{
				g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
			}
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });

			this.addGridRow(g, 0, "Name", m_name);
			this.addGridRow(g, 1, "Location", m_location);
			this.addGridRow(g, 2, "County", m_county);
			this.addGridRow(g, 3, "Date", m_dtpker);
			this.addGridRow(g, 4, "Food", m_food);
			this.addGridRow(g, 5, "Service", m_service);
			this.addGridRow(g, 6, "Ambience", m_ambience);
			this.addGridRow(g, 7, "Club Review", m_clubreview);

			this.m_btnsave = new Button
			{
				Text = "Save",
				BackgroundColor = Color.White,
				BorderWidth = 1,
				BorderColor = JalnevoHelper.Grey,
				Margin = new Thickness(10, 0, 10, 0)
			};

			// Subscribed once here. The handler reads m_di at click time, which the edit
			// constructor sets only after this constructor has returned.
			m_btnsave.Clicked += OnSaveButtonClicked;

			StackLayout st = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Spacing = 10,
				Padding = 15,
				Children = {
						g,
						m_review,
						m_btnsave
					}
			};

			this.Content = JalnevoHelper.buildLayoutWithBackground(st);
		}

	}
}
