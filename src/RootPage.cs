using Xamarin.Forms;

namespace Jalnevo
{
    /// <summary>
    /// The main tabs. The search page is a master/detail page of its own, so it is added without a
    /// NavigationPage around it.
    /// </summary>
    public class RootPage : TabbedPage
    {
        NavigationPage buildNavigationPage(Page pge)
        {
            return new NavigationPage(pge)
            {
                Title = pge.Title,
                IconImageSource = pge.IconImageSource
            };
        }

        public RootPage()
        {
            Children.Add(new RestaurantsOnMapPage());
            Children.Add(buildNavigationPage(new NewsPage()));
            Children.Add(buildNavigationPage(new TopListsPage()));
            Children.Add(buildNavigationPage(new MyClubPage()));
        }
    }
}
