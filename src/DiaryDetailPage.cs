/*
 * Shows a form for writing a new restaurant review or editing an existing one: a date, food,
 * service and ambience ratings, a club-review switch and free text. Constructors given a DiaryItem
 * store it in m_di so Save updates it, while constructors given a Restaurant leave m_di null so
 * Save adds a new review. Both save paths validate the form first, turn picker indexes back into 1
 * to 5 ratings with calcRating, call the API and, on success, show a message and pop the page. A
 * successful add always flags the club list as changed, while an update flags it only when the
 * date moved.
 */
using System;
using Xamarin.Forms;
using System.Net;
using System.Threading.Tasks;

namespace Jalnevo {
	public class DiaryDetailPage : ContentPage
	{
		MyClubPage m_pge;
		DataHelper.Restaurant m_rst;
		DataHelper.DiaryItem m_di;

		DatePicker m_dtpker;
		Picker m_food;
		Picker m_service;
		Picker m_ambience;
		Switch m_clubreview;
		PlaceholderEditor m_review;
		Button m_btnsave;

		/// <summary>
		/// Builds a rating picker whose first item is blank, followed by 5 down to 1, so a rating r
		/// sits at index 6 - r; for example rating 4 selects index 2, and rating 0 selects the
		/// blank item.
		/// </summary>
		Picker build5to1Picker(string tle, int rte)
		{
			var pkr = new Picker() {
				Title = tle,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			pkr.BackgroundColor = Color.White;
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

		/// <summary>
		/// Puts a white label in column 0 and the given control in column 1 of the same row.
		/// </summary>
		void addGridRow(Grid grid, int row, string txt, View pkr)
		{
			var lbl = new Label() { 
				Text = txt, Margin = new Thickness(10, 0, 0, 0),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				TextColor = Color.White
			};
			grid.Children.Add(lbl, 0, row);
			grid.Children.Add(pkr, 1, row);

		}

		ViewCell buildEditorViewCell(Editor edt)
		{
			return new ViewCell() {
				View = edt
			};
		}

		/// <summary>
		/// The text is checked before the ratings, so at most one alert appears; index 0 is the
		/// blank item, meaning no rating was chosen.
		/// </summary>
		bool validateForm()
		{
			bool bValid = true;

			// Review cannot be empty
			if (string.IsNullOrEmpty(m_review.Text))
			{
				this.DisplayAlert("Review", "Please enter your review", "Close");
				bValid = false;
			}
			else if ((m_food.SelectedIndex == 0) || (m_service.SelectedIndex == 0) || (m_ambience.SelectedIndex == 0))
			{
				this.DisplayAlert("Review", "Please select a food, service and ambience rating", "Close");
				bValid = false;
			}

			return bValid;
		}

		/// <summary>
		/// Reverses the index mapping of build5to1Picker: index 1 gives 5 and index 5 gives 1.
		/// Index 0 would give 6, but validateForm rejects it before any save calls this.
		/// </summary>
		int calcRating(int ix)
		{
			return 6 - ix;
		}

		/// <summary>
		/// Creates a review for m_rst; any exception from validation or the API is caught here and
		/// shown as an alert, so it never reaches the async void click handler.
		/// </summary>
		async Task addReview() {
			try {
				if (this.validateForm()) {
					var api = new JalnevoAPI();
					var rsp = await api.addReviewAsync(m_rst, m_dtpker.Date, this.calcRating(m_food.SelectedIndex), this.calcRating(m_service.SelectedIndex), this.calcRating(m_ambience.SelectedIndex), m_review.Text, m_clubreview.IsToggled);
					if (JalnevoAPI.ReviewResponse.isOK(rsp))
					{
						await this.DisplayAlert("Add review", "Your review has been added", "Close");
						await this.Navigation.PopAsync();
						// Marks the club data as changed so the new entry is taken into account.
						JalnevoHelper.isMyClubDirty = true;
					}
					else
                    {
						await this.DisplayAlert("Save review", "We were unable to save your review (err=" + rsp.error, "Close");
					}
				}
			} catch (Exception ex) {
				await this.DisplayAlert("Save review", "We were unable to save your review (" + ex.Message + ")", "Close");
            }
		}

		/// <summary>
		/// Saves edits to m_di; on success it also writes the saved values back into that same
		/// object, so the caller's item shows them without another fetch.
		/// </summary>
		async Task updateReview()
		{
			try
			{
				if (this.validateForm()) {
					var api = new JalnevoAPI();
					var rsp = await api.updateReviewAsync(m_di, m_dtpker.Date, this.calcRating(m_food.SelectedIndex), this.calcRating(m_service.SelectedIndex), this.calcRating(m_ambience.SelectedIndex), m_review.Text, m_clubreview.IsToggled);
					if (JalnevoAPI.ReviewResponse.isOK(rsp))
					{
						// The old date is compared before m_di is overwritten; only a date change
						// sets the dirty flag, and other edits rely on the in-place update below.
						if (m_di.Date != m_dtpker.Date)
                        {
							JalnevoHelper.isMyClubDirty = true;
						}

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
		/// Editing constructor: fills the controls from the diary item and sets m_di, which makes
		/// Save update instead of add.
		/// </summary>
		public DiaryDetailPage(MyClubPage pge, DataHelper.DiaryItem di)
			: this(di.Name, di.Date, di.Note, di.Food, di.Service, di.Ambience, di.IsClubReview)
        {
			m_pge = pge;
			m_di = di;
		}

		/// <summary>
		/// New-review constructor: today's date, no text and blank ratings; m_di stays null, so
		/// Save adds a review for rst.
		/// </summary>
		public DiaryDetailPage(MyClubPage pge, DataHelper.Restaurant rst)
            : this(rst.Name, DateTime.Today, null, 0, 0, 0, false)
        {
			m_pge = pge;
			m_rst = rst;
		}

		/// <summary>
		/// Same as the constructor above but keeps no MyClubPage reference.
		/// </summary>
		public DiaryDetailPage(DataHelper.Restaurant rst)
			: this(rst.Name, DateTime.Today, null, 0, 0, 0, false)
		{
			m_rst = rst;
		}

		/// <summary>
		/// Chooses update or add only by whether a constructor set m_di.
		/// </summary>
		async void OnSaveButtonClicked(object sender, EventArgs e)
		{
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
		/// Every other constructor chains to this one, which builds all controls; F, S and A are
		/// ratings from 0 to 5, where 0 leaves the picker blank.
		/// </summary>
		public DiaryDetailPage(string tle, DateTime dt, string nte, int F, int S, int A, bool isclubreview)
		{
			// Names arrive HTML-encoded, e.g. "&amp;" is shown as "&".
			this.Title = WebUtility.HtmlDecode(tle);
			this.Icon = "ic_speaker_notes";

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

			// Five fixed 40-unit rows, one per labelled control; the label column is fixed at 100
			// units wide.
			Grid g = new Grid();
			g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
			g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
			g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
			g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
			g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });

			this.addGridRow(g, 0, "Date", m_dtpker);
			this.addGridRow(g, 1, "Food", m_food);
			this.addGridRow(g, 2, "Service", m_service);
			this.addGridRow(g, 3, "Ambience", m_ambience);
			this.addGridRow(g, 4, "Club Review", m_clubreview);

			this.m_btnsave = new Button
			{
				Text = "Save",
				BackgroundColor = Color.White,
				BorderWidth = 1,
				BorderColor = JalnevoHelper.Grey,
				Margin = new Thickness(10, 0, 10, 0)
			};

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

			// The stacked grid, editor and button are wrapped by the shared helper before becoming
			// the page content.
			this.Content = JalnevoHelper.buildLayoutWithBackground(st);
		}

	}
}
