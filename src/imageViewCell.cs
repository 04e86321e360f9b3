/*
 * Displays one diary item in a list as an image next to its name and formatted date, all bound
 * from the item, with a Delete context action. Deleting calls the API and, on success, removes the
 * item from MyClubPage's list source, which must be an ObservableCollection of DiaryItem. Failures
 * are shown as alerts on an enclosing MyClubPage when one is found.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Jalnevo
{
	public class imageViewCell : ViewCell
	{
		const int TITLE_HEIGHT = 17;
		const int SUMMARY_HEIGHT = 12;
		const int IMG_WIDTH = 80;
		const int IMG_HEIGHT = 50;

		/// <summary>
		/// Returns the API response, or null when the call threw; pge may be null, in which case
		/// errors are not shown.
		/// </summary>
		async Task<JalnevoAPI.ReviewResponse.RootObject> DeleteReview(Page pge, DataHelper.DiaryItem di)
		{
			JalnevoAPI.ReviewResponse.RootObject rrsp = null;
			try {
				var api = new JalnevoAPI();
				rrsp = await api.deleteReviewAsync(di);
				// A non-OK response removes nothing and shows the service's error.
				if (JalnevoAPI.ReviewResponse.isOK(rrsp))
				{
					((ObservableCollection<DataHelper.DiaryItem>)MyClubPage.ListView.ItemsSource).Remove(di);
				}
				else if (!ReferenceEquals(pge, null)) {
					await pge.DisplayAlert("Delete review", "We were unable to delete your review (" + rrsp.error + ")", "Close");
				}
			} catch (Exception ex) {
				if (!ReferenceEquals(pge, null)) {
					await pge.DisplayAlert("Delete review", "We were unable to delete your review (" + ex.Message + ")", "Close");
				}
			}

			return rrsp;
		}

		/// <summary>
		/// Walks every parent up to the root looking for a MyClubPage, so the outermost match wins
		/// and pge stays null when none exists. The delete task is started without being awaited.
		/// </summary>
		void OnDelete(object sender, EventArgs e)
		{
			var mi = ((MenuItem)sender);
			Page pge = null;

			Element pa = this.Parent;

			while (!ReferenceEquals(pa, null)) {
				if (pa.GetType() == typeof (MyClubPage))
				{
					pge = (Page)pa;
				}

				pa = pa.Parent;
			}

			DataHelper.DiaryItem di = (DataHelper.DiaryItem)mi.CommandParameter;
			DeleteReview(pge, di);
		}


		public imageViewCell()
		{
			var hl = new Label
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				FontSize = 17
			};
			hl.SetBinding(Label.TextProperty, "Name");
			hl.LineBreakMode = LineBreakMode.TailTruncation;

			var ddshl = new Label
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				FontSize = 12,
				TextColor = JalnevoHelper.Grey
			};
			ddshl.SetBinding(Label.TextProperty, "DateFormatted");

			var rIcon = new Image
			{
				HorizontalOptions = LayoutOptions.Start
			};
			rIcon.SetBinding(Image.SourceProperty, new Binding("Image"));
			rIcon.WidthRequest = IMG_WIDTH;
			rIcon.HeightRequest = IMG_HEIGHT;
			rIcon.Aspect = Aspect.AspectFill;

			var mi = new MenuItem { Text = "Delete", IsDestructive = true };
			// The "." binding passes the whole bound DiaryItem as the parameter that OnDelete
			// reads.
			mi.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
			mi.Clicked += OnDelete;
			this.ContextActions.Add(mi);

			View = new StackLayout
			{
				Padding = new Thickness(10, 5),
				Orientation = StackOrientation.Horizontal,
				Children = { 
					rIcon,
					new StackLayout {
						Orientation = StackOrientation.Vertical,
						VerticalOptions = LayoutOptions.Center,
						Spacing = 15,
						Children = { hl, ddshl }
					}
				}
			};
        }
    }
}
