using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace Jalnevo
{
    /// <summary>
    /// The restaurant map. Its pins carry their restaurant, whose details open from the pin's info
    /// window (see HardenMapRenderer).
    /// </summary>
    public class HardenMap : Map
    {
        public class Pin : Xamarin.Forms.Maps.Pin
        {
            public enum HardenPinType
            {
                Restaurant,
                ClubOffer
            }

            public HardenPinType PinType { get; set; }
            public DataHelper.Restaurant Restaurant { get; set; }
        }

        public HardenMap(MapSpan region) : base(region)
        {
        }

        public async void showDetails(DataHelper.Restaurant rst)
        {
            await Navigation.PushAsync(new RestaurantDetailPage(rst));
        }
    }
}
