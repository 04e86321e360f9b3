using System;
using System.IO;
using Android.OS;
using Jalnevo.Droid;

namespace Jalnevo.Tests
{
    /// <summary>Starts the app's activity as the host does, on fresh app data (its own HOME).</summary>
    static class TestApp
    {
        public static MainActivity StartActivity()
        {
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("jalnevo-test").FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            var activity = new MainActivity();
            activity.PerformCreate(new Bundle());
            return activity;
        }
    }
}
