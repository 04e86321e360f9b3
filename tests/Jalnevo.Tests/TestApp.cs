using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.OS;
using Jalnevo.Droid;
using JalnevoServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using StandIns.Launcher;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnevo.Tests
{
    /// <summary>Starts the app as the host does, on fresh app data (its own HOME), against the web
    /// service stand-in on a free loopback port (one for the whole test run).</summary>
    static class TestApp
    {
        static readonly WebApplication s_server;
        public static readonly Store Store;
        public static readonly string ServerUrl;

        static TestApp()
        {
            // the app's sync loop holds a pool thread for ten minutes after each start
            ThreadPool.SetMinThreads(64, 64);
            s_server = ServerApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" },
                Path.Combine(AppContext.BaseDirectory, "data"));
            s_server.StartAsync().GetAwaiter().GetResult();
            ServerUrl = s_server.Urls.First().TrimEnd('/');
            Store = s_server.Services.GetRequiredService<Store>();
            Environment.SetEnvironmentVariable("JALNEVO_API_URL", ServerUrl + "/api/v1");
            Environment.SetEnvironmentVariable("JALNEVO_PLACES_URL", ServerUrl + "/places");
        }

        public static void FreshHome()
        {
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("jalnevo-test").FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        }

        /// <summary>The activity alone, without the host's screen.</summary>
        public static MainActivity StartActivity()
        {
            FreshHome();
            var activity = new MainActivity();
            activity.PerformCreate(new Bundle());
            return activity;
        }

        /// <summary>First run on fresh data through the host, the bundled data loaded.</summary>
        public static Host Start((double, double)? position = null, bool locationPermission = true, bool tablet = false)
        {
            FreshHome();
            var host = Host.Start(position, locationPermission, tablet);
            SurveysOfThisYear();
            return host;
        }

        /// <summary>The bundled surveys are of 2026 and the guide rates only this year's, so the tests
        /// move them on to the year the clock shows.</summary>
        public static void SurveysOfThisYear()
        {
            using (var db = new SQLite.SQLiteConnection(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jalnevo2023.db3")))
                db.Execute("UPDATE Restaurant SET Year = Year + ? WHERE Year > 0", DateTime.Today.Year - 2026);
        }

        /// <summary>Starts again on the data the last start left, as a later launch does.</summary>
        public static Host Restart((double, double)? position = null, bool locationPermission = true, bool tablet = false)
        {
            return Host.Start(position, locationPermission, tablet);
        }

        public const double LAT = 51.5136, LNG = -0.1365;
    }
}
