// Stand-in for the Xamarin.Forms Android platform (Forms.Init, FormsAppCompatActivity): no renderers, no layout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>
    /// Init fills Device with platform services that post their work to the main looper, and with a
    /// screen fixed at 1080 by 1920 pixels and scale 3, where Forms on Android reads the display's
    /// metrics; the activity tracks which page is shown.
    /// </summary>
    public static class Forms
    {
        public static Context Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        /// <summary>Installs the platform services on the main looper, as Forms' Android Init does.</summary>
        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices(Looper.MainLooper ?? throw new InvalidOperationException("No main looper."));
            Device.Info = new ScreenInfo();
            // Always Phone in this stub, where Forms on Android picks Tablet or TV from the
            // device.
            Device.SetIdiom(TargetIdiom.Phone);
            Ticker.SetDefault(null);
            if (!IsInitialized)
            {
                DependencyService.Register<SystemResourcesProvider>();
                // Also registers the [assembly: Dependency(...)] classes of the loaded assemblies.
                Registrar.RegisterAll(Array.Empty<Type>());
            }
            IsInitialized = true;
        }

        class PlatformServices : IPlatformServices
        {
            static readonly HttpClient Http = new HttpClient();
            readonly Looper looper;

            public PlatformServices(Looper looper) => this.looper = looper;

            public bool IsInvokeRequired => !looper.IsCurrentThread;

            /// <summary>
            /// Always Light in this stub, where Forms on Android follows the night mode of the
            /// device's configuration.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => looper.Post(action);

            public Ticker CreateTicker() => new LooperTicker(looper);

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

            public string GetMD5Hash(string input) => GetHash(input);

            // Android's sizes in scaled pixels.
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Micro => 10,
                NamedSize.Small => 14,
                NamedSize.Medium => 17,
                NamedSize.Large => 22,
                NamedSize.Body => 16,
                NamedSize.Caption => 12,
                NamedSize.Header => 96,
                NamedSize.Subtitle => 16,
                NamedSize.Title => 24,
                _ => typeof(InputView).IsAssignableFrom(targetElementType) ? 18 : 14
            };

            public Color GetNamedColor(string name) => Color.Default;

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);

            public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage();

            /// <summary>
            /// Forms on Android opens the URI with a view intent; this stub throws instead.
            /// </summary>
            public void OpenUriAction(Uri uri) => throw new NotSupportedException("No browser on the stand-in.");

            /// <summary>Runs the callback on the main looper after each interval for as long as it returns true.</summary>
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => looper.Post(() =>
                {
                    if (callback())
                    {
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        timer.Dispose();
                    }
                }));
                timer.Change(interval, Timeout.InfiniteTimeSpan);
            }

            public void QuitApplication() => looper.Quit();

            /// <summary>
            /// Always an empty size request in this stub, where Forms on Android measures the
            /// element's native view.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
        }

        /// <summary>The app's isolated storage, as on Android, where Forms caches downloaded images.</summary>
        class IsolatedStorage : IIsolatedStorageFile
        {
            readonly System.IO.IsolatedStorage.IsolatedStorageFile store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication();

            public Task CreateDirectoryAsync(string path)
            {
                store.CreateDirectory(path);
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(store.DirectoryExists(path));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(store.FileExists(path));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(store.GetLastWriteTime(path));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(store.OpenFile(path, mode, access));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(store.OpenFile(path, mode, access, share));
        }

        /// <summary>Animation frames every 16 ms on the main looper while animations run.</summary>
        class LooperTicker : Ticker
        {
            readonly Looper looper;
            Timer timer;

            public LooperTicker(Looper looper) => this.looper = looper;

            /// <summary>
            /// A plain 16 ms timer in this stub, where Forms on Android drives its ticker from a
            /// ValueAnimator.
            /// </summary>
            protected override void EnableTimer() => timer = new Timer(_ => looper.Post(() => SendSignals(-1)), null, 0, 16);

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        class ScreenInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);

            public override Size ScaledScreenSize => new Size(360, 640);

            public override double ScalingFactor => 3;
        }

        /// <summary>The theme's resources; the app uses none of Android's Device.Styles.</summary>
        class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self) =>
            new global::Android.Graphics.Color((byte)(255 * self.R), (byte)(255 * self.G), (byte)(255 * self.B), (byte)(255 * self.A));
    }

    /// <summary>
    /// Hosts the application: draws nothing, but sends Appearing and Disappearing to the page shown (the top modal or
    /// the main page, down to a navigation page's current page) as a renderer does, and passes the back button on.
    /// </summary>
    public class FormsAppCompatActivity : Activity
    {
        readonly HashSet<NavigationPage> watched = new HashSet<NavigationPage>();
        Application application;
        Page shownRoot;

        public Page ShownPage { get; private set; }

        protected void LoadApplication(Application application)
        {
            Application.Current = this.application = application;
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                {
                    // A new main page gets a new platform without the old modals, as on Android.
                    var modals = (List<Page>)application.NavigationProxy.ModalStack;
                    modals.ForEach(modal => modal.Parent = null);
                    modals.Clear();
                    UpdateShownPage();
                }
            };
            application.ModalPushed += (s, e) => UpdateShownPage();
            application.ModalPopped += (s, e) => UpdateShownPage();
            UpdateShownPage();
            application.SendStart();
        }

        // Page.OnBackButtonPressed pops a modal page itself; unhandled, Android closes the activity.
        public override void OnBackPressed()
        {
            if (shownRoot?.SendBackButtonPressed() != true)
            {
                base.OnBackPressed();
            }
        }

        protected override void OnDestroy()
        {
            ShownPage?.SendDisappearing();
            shownRoot?.SendDisappearing();
        }

        void UpdateShownPage()
        {
            var modals = application.NavigationProxy.ModalStack;
            var root = modals.Count > 0 ? modals[modals.Count - 1] : application.MainPage;
            var page = root;
            while (page is IPageContainer<Page> container && container.CurrentPage != null)
            {
                if (page is NavigationPage navigation && watched.Add(navigation))
                {
                    navigation.Pushed += (s, e) => UpdateShownPage();
                    navigation.Popped += (s, e) => UpdateShownPage();
                    navigation.PoppedToRoot += (s, e) => UpdateShownPage();
                }
                page = container.CurrentPage;
            }
            if (root == shownRoot && page == ShownPage)
            {
                return;
            }
            var (oldRoot, oldPage) = (shownRoot, ShownPage);
            (shownRoot, ShownPage) = (root, page);
            if (oldPage != page)
            {
                oldPage?.SendDisappearing();
            }
            if (oldRoot != root)
            {
                oldRoot?.SendDisappearing();
            }
            root?.SendAppearing();
            if (ShownPage == page)
            {
                page?.SendAppearing();
            }
        }
    }
}
