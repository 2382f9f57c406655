// Stand-in for the Xamarin.Forms Android platform (Forms.Init and its renderers), which does not run
// here. It gives Xamarin.Forms its platform services (Android, or iOS by a setting), the idiom and
// the screen, runs the app's main thread as one loop, sends Appearing and Disappearing to the pages
// that come on or leave the screen, prints each page and what it shows, and prints and answers each
// alert, action sheet and prompt: from the answers queued by the caller, else the accept button of
// an alert and the cancel button of an action sheet or prompt. A touch is delivered as a tap.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Telnevex.StandIn
{
    public sealed class Platform
    {
        public static Platform Current { get; private set; }

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        List<Page> shown = new List<Page>();
        string printed;

        /// <summary>Answers for the next dialogs that have a choice: bool for an alert, string for a prompt or an action sheet (null cancels).</summary>
        public ConcurrentQueue<object> Answers { get; } = new ConcurrentQueue<object>();
        /// <summary>Every dialog shown, as printed.</summary>
        public List<string> Dialogs { get; } = new List<string>();
        /// <summary>Every address the app asked the device to open.</summary>
        public List<Uri> OpenedUris { get; } = new List<Uri>();
        /// <summary>What the app threw on its main thread, which would stop it on a phone.</summary>
        public List<Exception> Errors { get; } = new List<Exception>();
        public string RuntimePlatform { get; private set; }

        Platform()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        /// <summary>What Forms.Init does: the platform services, the idiom and the screen.</summary>
        public static Platform Init(string runtimePlatform, TargetIdiom idiom, Size screen)
        {
            if (Current == null)
            {
                Current = new Platform();
                Device.PlatformServices = new Services(Current);
                DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
                MessagingCenter.Subscribe<Page, AlertArguments>(Current, "Xamarin.SendAlert", (page, a) => Current.Alert(a));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(Current, "Xamarin.ShowActionSheet", (page, a) => Current.ActionSheet(a));
                MessagingCenter.Subscribe<Page, PromptArguments>(Current, "Xamarin.SendPrompt", (page, a) => Current.Prompt(a));
            }
            Current.RuntimePlatform = runtimePlatform;
            Device.SetIdiom(idiom);
            Device.Info = new ScreenInfo(screen);
            return Current;
        }

        /// <summary>What LoadApplication does: the app starts and its main page comes on screen.</summary>
        public void Load(Application app)
        {
            Application.Current = app;
            app.SendStart();
            Refresh();
        }

        /// <summary>The app leaves the screen, as when its activity ends.</summary>
        public void Unload()
        {
            foreach (var page in PopupNavigation.Instance.PopupStack.ToList())
                PopupNavigation.Instance.RemovePageAsync(page);
            foreach (var page in Enumerable.Reverse(shown))
                page.SendDisappearing();
            shown = new List<Page>();
            Application.Current = null;
        }

        /// <summary>The page the user sees: the top popup, else the innermost page of the main page.</summary>
        public Page Screen => (Page)PopupNavigation.Instance.PopupStack.LastOrDefault() ?? shown.LastOrDefault();

        public void Post(Action action) => queue.Add(action);

        public Task Invoke(Action action) => Invoke(() => { action(); return true; });

        public Task<T> Invoke<T>(Func<T> func)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task;
        }

        /// <summary>Waits until the condition, checked on the main thread, holds.</summary>
        public async Task<bool> WaitFor(Func<bool> condition, int milliseconds = 30000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!await Invoke(condition))
            {
                if (DateTime.UtcNow > end)
                    return false;
                await Task.Delay(20);
            }
            return true;
        }

        /// <summary>A touch on the view: its tap gestures fire.</summary>
        public Task Tap(View view) => Invoke(() =>
        {
            Console.WriteLine("[tap] " + NameOf(view));
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                tap.SendTapped(view);
        });

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LoopContext(this));
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Errors.Add(ex);
                    Console.WriteLine("[crash] " + ex);
                }
                try
                {
                    Refresh();
                    if (queue.Count == 0)
                        Print();
                }
                catch (Exception ex)
                {
                    Errors.Add(ex);
                    Console.WriteLine("[crash] " + ex);
                }
            }
        }

        /// <summary>
        /// Sends Disappearing to the pages that left the screen and Appearing to those that came,
        /// as the renderers do: the main page (or the top modal page), the Detail of a drawer and
        /// its Master while it is open, the current page of a navigation page.
        /// </summary>
        void Refresh()
        {
            var app = Application.Current;
            var now = new List<Page>();
            if (app?.MainPage != null)
                OnScreen(app.MainPage.Navigation.ModalStack.LastOrDefault() ?? app.MainPage, now);
            foreach (var page in Enumerable.Reverse(shown).Where(p => !now.Contains(p)).ToList())
                page.SendDisappearing();
            var came = now.Where(p => !shown.Contains(p)).ToList();
            shown = now;
            foreach (var page in came)
            {
                if (!(page is NavigationPage || page is MasterDetailPage))
                    Console.WriteLine("[page] " + page.GetType().Name);
                page.IsPlatformEnabled = true;
                page.SendAppearing();
            }
        }

        static void OnScreen(Page page, List<Page> pages)
        {
            if (page == null)
                return;
            pages.Add(page);
            if (page is MasterDetailPage drawer)
            {
                OnScreen(drawer.Detail, pages);
                if (drawer.IsPresented)
                    OnScreen(drawer.Master, pages);
            }
            else if (page is NavigationPage navigation)
                OnScreen(navigation.CurrentPage, pages);
        }

        /// <summary>Prints what the screen shows when it changed: the visible named views and texts.</summary>
        void Print()
        {
            var page = Screen;
            if (page == null)
                return;
            var text = Render(page);
            if (text == printed)
                return;
            printed = text;
            Console.Write(text);
        }

        public static string Render(Page page)
        {
            var sb = new StringBuilder("[screen] " + page.GetType().Name + "\n");
            Render(page, Names(page), sb);
            return sb.ToString();
        }

        /// <summary>The page's named views: the fields that hold them.</summary>
        static Dictionary<Element, string> Names(Page page)
        {
            return page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .Where(f => typeof(Element).IsAssignableFrom(f.FieldType))
                .Select(f => (f.Name, element: f.GetValue(page) as Element))
                .Where(f => f.element != null)
                .GroupBy(f => f.element).ToDictionary(g => g.Key, g => g.First().Name);
        }

        static void Render(Element element, Dictionary<Element, string> names, StringBuilder sb)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            string text = null;
            if (element is Label label)
                text = label.Text ?? label.FormattedText?.ToString();
            else if (element is Entry entry)
                text = entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? new string('*', entry.Text.Length) : entry.Text ?? "";
            else if (element is Button button)
                text = button.Text;
            else if (element is Picker picker)
                text = picker.SelectedIndex < 0 ? "" : picker.ItemDisplayBinding == null ? picker.SelectedItem?.ToString() : picker.Items[picker.SelectedIndex];
            names.TryGetValue(element, out var name);
            var tap = element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            if (name != null || text != null || tap)
                sb.Append("  ").Append(name ?? element.GetType().Name).Append(tap ? " (tap)" : "").Append(text != null ? ": " + text.Replace("\n", " ") : "").Append('\n');
            foreach (var child in ((IElementController)element).LogicalChildren)
                Render(child, names, sb);
        }

        static string NameOf(Element element)
        {
            var page = element.Parent;
            while (page != null && !(page is Page))
                page = page.Parent;
            return page != null && Names((Page)page).TryGetValue(element, out var name) ? name : element.GetType().Name;
        }

        void Alert(AlertArguments a)
        {
            var answer = a.Accept != null;
            if (a.Accept != null && Answers.TryDequeue(out var queued))
                answer = (bool)queued;
            Show($"[alert] {a.Title}: {a.Message} [{a.Accept}{(a.Accept != null ? " | " : "")}{a.Cancel}] -> {(answer ? a.Accept : a.Cancel)}");
            Post(() => a.SetResult(answer));
        }

        void ActionSheet(ActionSheetArguments a)
        {
            var answer = Answers.TryDequeue(out var queued) ? (string)queued : a.Cancel;
            Show($"[action sheet] {a.Title}: {string.Join(" | ", a.Buttons)} [{a.Cancel}] -> {answer}");
            Post(() => a.SetResult(answer));
        }

        void Prompt(PromptArguments a)
        {
            var answer = Answers.TryDequeue(out var queued) ? (string)queued : null;
            Show($"[prompt] {a.Title}: {a.Message} [{a.Accept} | {a.Cancel}] -> {answer ?? a.Cancel}");
            Post(() => a.SetResult(answer));
        }

        void Show(string line)
        {
            lock (Dialogs)
                Dialogs.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>Continuations of the app's awaits come back to the main thread.</summary>
        sealed class LoopContext : SynchronizationContext
        {
            readonly Platform platform;
            public LoopContext(Platform platform) { this.platform = platform; }
            public override void Post(SendOrPostCallback d, object state) => platform.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == platform.thread)
                    d(state);
                else
                    platform.Invoke(() => d(state)).Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        sealed class ScreenInfo : DeviceInfo
        {
            readonly Size size;
            public ScreenInfo(Size size) { this.size = size; }
            public override Size PixelScreenSize => size;
            public override Size ScaledScreenSize => size;
            public override double ScalingFactor => 1;
        }

        sealed class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>Animations advance on the main thread about sixty times a second.</summary>
        sealed class LoopTicker : Ticker
        {
            readonly Platform platform;
            Timer timer;
            public LoopTicker(Platform platform) { this.platform = platform; }
            protected override void EnableTimer() => timer = new Timer(_ => platform.Post(() => SendSignals(16)), null, 16, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }

        sealed class Services : IPlatformServices
        {
            readonly Platform platform;
            public Services(Platform platform) { this.platform = platform; }

            public bool IsInvokeRequired => Thread.CurrentThread != platform.thread;
            public string RuntimePlatform => platform.RuntimePlatform;
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => platform.Post(action);
            public Ticker CreateTicker() => new LoopTicker(platform);
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: case NamedSize.Caption: return 12;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Header: return 46;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    var response = await client.GetAsync(uri, cancellationToken);
                    return response.IsSuccessStatusCode ? new MemoryStream(await response.Content.ReadAsByteArrayAsync()) : null;
                }
            }

            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the stand-in platform.");

            public void OpenUriAction(Uri uri)
            {
                platform.OpenedUris.Add(uri);
                Console.WriteLine("[open] " + uri);
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => platform.Post(() =>
                {
                    if (!callback())
                        timer.Dispose();
                }), null, interval, interval);
            }

            public void QuitApplication() => Console.WriteLine("[quit]");

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
        }
    }
}
