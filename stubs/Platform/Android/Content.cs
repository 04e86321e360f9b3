// Stand-in for Android's Android.Content, Android.Content.PM and Android.Content.Res (the Android host
// is not available here). Assets come from <output>/Assets, the package facts from
// <output>/Properties/AndroidManifest.xml, as the APK would carry them.
using System;
using System.IO;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string LocationService = "location";

        public virtual AssetManager Assets { get; } = new AssetManager();
        public virtual PackageManager PackageManager { get; } = new PackageManager();
        public virtual string PackageName => Manifest.Attribute("package")?.Value;

        /// <summary>
        /// Any name but location gives null in this stub, whereas Android returns the matching
        /// system service.
        /// </summary>
        public virtual Java.Lang.Object GetSystemService(string name)
        {
            return name == LocationService ? Android.Locations.LocationManager.Instance : null;
        }

        internal static XElement Manifest =>
            XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root;
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x4000000,
    }

    public class Intent : Java.Lang.Object
    {
        public Intent(Context packageContext, Type type)
        {
            PackageContext = packageContext;
            Component = type;
        }

        public Context PackageContext { get; }
        public Type Component { get; }
        public ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        public System.IO.Stream Open(string fileName)
        {
            return File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
        }
    }
}

namespace Android.Content.PM
{
    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// The flags argument is ignored here; Android uses it to choose which extra package
        /// details to fill in.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var m = Context.Manifest;
            if (m.Attribute("package")?.Value != packageName)
                throw new NameNotFoundException(packageName);
            return new PackageInfo
            {
                PackageName = packageName,
                VersionName = m.Attribute(android + "versionName")?.Value,
                VersionCode = int.Parse(m.Attribute(android + "versionCode")?.Value ?? "0"),
            };
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }
}
