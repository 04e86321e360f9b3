/*
 * Drives the app through a Host that takes text commands and returns the screen as tagged lines,
 * then checks the News and Top Lists tabs. It checks row titles and plain-text summaries, the HTML
 * of an opened article, and which ranked entries open a page. Tabs starts the app and clears the
 * first-run dialogs. Current walks from the tabbed main page to the visible page, and Html takes
 * the HTML source of its first web view. Current and Html both read Application.Current, so they
 * only work after Tabs has started the app.
 */
using System.Collections.Generic;
using System.Linq;
using Jalnevo;
using StandIns.Launcher;
using Xamarin.Forms;
using Xunit;

namespace Jalnevo.Tests
{
    /// <summary>The News and Top Lists tabs against the web service stand-in.</summary>
    public class ContentTests
    {
        /// <summary>
        /// Starts at the fixed test coordinates, taps Close on the opening screen and answers Close
        /// to the dialog that follows, so every later command begins on the tabbed main screen;
        /// other test classes call it for the same start.
        /// </summary>
        internal static Host Tabs()
        {
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            host.Do("tap Close");
            host.Do("answer Close");
            return host;
        }

        /// <summary>The page shown in the current tab.</summary>
        internal static Page Current()
        {
            // The cast is unchecked, so this throws unless the main page is a TabbedPage.
            var tab = ((TabbedPage)Application.Current.MainPage).CurrentPage;
            // A tab wrapped in a NavigationPage yields the page on top of its stack, so a pushed
            // article is returned rather than the tab's root page.
            return tab is NavigationPage np ? np.CurrentPage : tab;
        }

        /// <summary>The HTML of the first web view on the current page.</summary>
        internal static string Html() => ((HtmlWebViewSource)WebViews(Current()).First().Source).Html;

        /// <summary>
        /// Depth-first, the element itself before its logical children, so First in Html takes the
        /// earliest web view in tree order.
        /// </summary>
        static IEnumerable<WebView> WebViews(Element e) =>
            (e is WebView wv ? new[] { wv } : Enumerable.Empty<WebView>()).Concat(((IElementController)e).LogicalChildren.SelectMany(WebViews));

        [Fact]
        public void NewsTabListsPlainTextSummariesAndOpensTheArticle()
        {
            var host = Tabs();
            // Each row line reads "[row] title | summary"; Substring(6) drops the six-character
            // "[row] " prefix, and splitting on " | " puts the title at index 0 and the summary at
            // index 1.
            var rows = host.Do("tap News").Split('\n').Where(l => l.StartsWith("[row] ")).Select(l => l.Substring(6).Split(" | ")).ToList();

            Assert.Equal(new[] { "Winter newcomers & a closure", "Spring openings", "Diners' poll opens" }, rows.Select(r => r[0]));
            // The summary is cut off with three dots, and the ampersand stays a plain character,
            // so the list holds text rather than markup.
            Assert.Equal("Three new openings in Soho this winter bring day-boat fish, modern British cooking and Keralan dishes to the guide, "
                + "while a long-serving Chinatown ca...", rows[0][1]);
            // Line breaks in the article source must not reach the plain-text summary, although
            // the article page below keeps them as <br/>.
            Assert.DoesNotContain("<br", rows[1][1]);

            Assert.StartsWith("[page] Spring openings", host.Do("tap Spring openings"));
            var html = Html();
            Assert.Contains("<h1>Spring openings</h1>", html);
            Assert.Contains("across London this spring.<br/>Look out for", html);
            Assert.Contains("src=\"https://www.jalnevo.example/images/news/spring.jpg\"", html);
            // No template placeholder may survive into the article HTML.
            Assert.DoesNotContain("{DATE}", html);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void TopListsOpenTheirRankedRestaurantsAndOnlyTheGuidesOnesOpen()
        {
            var host = Tabs();
            Assert.Contains("[row] Best for a view | Where the setting is part of the meal", host.Do("tap Top Lists"));

            var screen = host.Do("tap Best for a view");
            Assert.Contains("[row] 1 - The Porcelain Room | Tea overlooking the square", screen);
            Assert.Contains("[row] 2 - The Old Boathouse | River views from every table", screen);

            Assert.StartsWith("[page] Best for a view", host.Do("tap The Old Boathouse"));
            Assert.StartsWith("[page] The Porcelain Room", host.Do("tap The Porcelain Room"));
            Assert.Empty(host.Errors);
        }
    }
}
