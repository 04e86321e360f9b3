// Stand-in for Xamarin.Forms.Platform.Android's Forms.Init (the Android platform of Xamarin.Forms is
// not available here): the platform services Xamarin.Forms needs, run on the host's main looper
// (StandIns.MainLooper) and reporting to the host device (StandIns.HostDevice).
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using StandIns;
using Xamarin.Forms.Internals;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.WebView), typeof(Xamarin.Forms.Platform.Android.WebViewRenderer))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Editor), typeof(Xamarin.Forms.Platform.Android.EditorRenderer))]

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            MainLooper.Prepare();
            Device.PlatformServices = new PlatformServices();
            Device.Info = new ScreenInfo();
            // The idiom follows HostDevice here, where the Android platform picks Tablet from the
            // device's smallest screen width.
            Device.SetIdiom(HostDevice.IsTablet ? TargetIdiom.Tablet : TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }

        // The host device's screen in dp, at 3 pixels a dp.
        class ScreenInfo : DeviceInfo
        {
            /// <summary>
            /// Fixed sizes and a factor of 3 here, where Xamarin.Forms on Android takes the screen
            /// size and density from the device's display metrics.
            /// </summary>
            public override Size ScaledScreenSize => HostDevice.IsTablet ? new Size(800, 1280) : new Size(360, 640);
            public override Size PixelScreenSize => new Size(ScaledScreenSize.Width * ScalingFactor, ScaledScreenSize.Height * ScalingFactor);
            public override double ScalingFactor => 3;
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            /// <summary>
            /// An empty dictionary here, where the Android platform fills it with the Device.Styles
            /// entries such as BodyStyle and TitleStyle.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class PlatformServices : IPlatformServices
        {
            static readonly HttpClient s_http = new HttpClient();

            public bool IsInvokeRequired => !MainLooper.IsMainThread;

            public string RuntimePlatform => Device.Android;

            /// <summary>
            /// Always Light here, where the Android platform gives Dark when the device's UI mode
            /// is night.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => MainLooper.Post(action);

            public Ticker CreateTicker() => new LooperTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                var sb = new StringBuilder();
                foreach (var b in MD5.HashData(Encoding.UTF8.GetBytes(input)))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }

            // The sizes Xamarin.Forms' Android platform gives.
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Caption: return 12;
                    case NamedSize.Header: return 96;
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Title: return 24;
                    default:
                        return typeof(Entry).IsAssignableFrom(targetElementType) || typeof(Editor).IsAssignableFrom(targetElementType)
                            || typeof(SearchBar).IsAssignableFrom(targetElementType) ? 18 : 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            // Nothing is drawn here, so a view takes no room of its own.
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                var response = await s_http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            }

            public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage();

            /// <summary>The URI goes to another app (browser, dialler, mail): the host records it.</summary>
            public void OpenUriAction(Uri uri)
            {
                lock (HostDevice.OpenedUris)
                    HostDevice.OpenedUris.Add(uri);
            }

            public void QuitApplication() => MainLooper.Post(() => Environment.Exit(0));

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => MainLooper.Post(() =>
                {
                    if (callback())
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else
                        timer.Dispose();
                }), null, interval, Timeout.InfiniteTimeSpan);
            }
        }

        class LooperTicker : Ticker
        {
            Timer m_timer;

            /// <summary>
            /// A plain 16 ms timer here, where the Android platform's ticker is driven by an
            /// animator following the display's frames.
            /// </summary>
            protected override void EnableTimer() => m_timer = new Timer(_ => MainLooper.Post(() => SendSignals(-1)), null, 16, 16);

            protected override void DisableTimer()
            {
                m_timer?.Dispose();
                m_timer = null;
            }
        }

        // The app's isolated store: a folder under the user's local data folder.
        class IsolatedStorage : IIsolatedStorageFile
        {
            static string Full(string path) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "jalnevo", "isolated", path);

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }
}
