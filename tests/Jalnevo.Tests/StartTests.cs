using Jalnevo;
using Xunit;

namespace Jalnevo.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstRunLoadsTheDataThenOffersTheSubscriptionWhoseCloseLeadsToTheTabs()
        {
            var host = TestApp.Start((TestApp.LAT, TestApp.LNG));
            Assert.True(AppHelper.isDatabaseLoaded);
            var welcome = Assert.Single(host.Passed);
            Assert.StartsWith("[page] Welcome", welcome);
            Assert.True(int.Parse(Assert.Single(SearchTests.Lines(welcome, "progress")).TrimEnd('%')) > 50);
            var screen = host.Screen();
            Assert.StartsWith("[page] Subscription", screen);

            screen = host.Do("tap Close");
            Assert.Contains("[tab] *Search", screen);
            Assert.Contains("[tab] News", screen);
            Assert.Contains("[tab] Top Lists", screen);
            Assert.Contains("[tab] My Account", screen);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ALaterStartGoesStraightToTheTabs()
        {
            TestApp.Start((TestApp.LAT, TestApp.LNG));
            var host = TestApp.Restart((TestApp.LAT, TestApp.LNG));
            var screen = host.Screen();
            Assert.StartsWith("[page] Search", screen);
            Assert.Contains("[tab] My Account", screen);
        }
    }
}
