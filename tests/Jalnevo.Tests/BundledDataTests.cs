using System.Linq;
using Jalnevo;
using StandIns;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnevo.Tests
{
    public class BundledDataTests
    {
        [Fact]
        public void FirstRunLoadsTheBundledRestaurantsAndFindsTheNearestFirst()
        {
            TestApp.StartActivity();
            var bar = new ProgressBar();
            var load = new DataHelper().initDatabasesAsync(bar);
            for (int i = 0; i < 600 && !load.IsCompleted; i++)
                MainLooper.RunOne(100);
            MainLooper.RunUntilIdle();
            Assert.True(load.IsCompletedSuccessfully);
            Assert.True(bar.Progress > 0.5);
            Assert.True(AppHelper.isDatabaseLoaded);

            var here = new DataHelper.Location(51.5136, -0.1365);
            var found = DataHelper.searchRestaurantsNearLocation(here, new DataHelper.Filter(), out int total, 10);

            Assert.Equal(10, found.Count);
            var distances = found.Select(r => System.Math.Pow(r.Latitude - here.Latitude, 2) + System.Math.Pow(r.Longitude - here.Longitude, 2)).ToList();
            Assert.Equal(distances.OrderBy(d => d), distances);
            Assert.All(found, r => Assert.Equal(1, r.Status));
        }
    }
}
