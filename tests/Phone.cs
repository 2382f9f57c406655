using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Telnevex.Droid;
using Telnevex.Server;
using Telnevex.StandIn;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telnevex.Tests
{
    /// <summary>
    /// A phone with the app freshly installed: its own data folder, the server stand-in, and the
    /// app started by the start program on the stand-in platform.
    /// </summary>
    public sealed class Phone : IAsyncDisposable
    {
        static Dictionary<FieldInfo, object> initial;

        public Backend Backend { get; private set; }
        public Platform Platform { get; private set; }
        string home;

        public static async Task<Phone> Start(Action<Store> data = null, string platform = "Android")
        {
            var phone = new Phone();
            phone.home = Directory.CreateTempSubdirectory("telnevex").FullName;
            ResetStatics();
            phone.Backend = await Backend.Start();
            data?.Invoke(phone.Backend.Store);
            var settings = new Dictionary<string, string> { ["TELNEVEX_SERVER"] = phone.Backend.Url, ["TELNEVEX_PLATFORM"] = platform, ["TELNEVEX_DATA"] = phone.home };
            phone.Platform = MainActivity.OnCreate(name => settings.TryGetValue(name, out var value) ? value : null);
            phone.Platform.Dialogs.Clear();
            phone.Platform.Errors.Clear();
            return phone;
        }

        /// <summary>Sets the value of a config row on the server.</summary>
        public static void Config(Store store, int id, string valor)
        {
            store.Data["config"].AsArray().First(c => (int)c["id"] == id)["valor"] = valor;
        }

        /// <summary>The app's static fields as a new process has them.</summary>
        static void ResetStatics()
        {
            var fields = typeof(App).Assembly.GetTypes().SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => !f.IsLiteral && !f.IsInitOnly && !f.FieldType.IsSubclassOf(typeof(Delegate)));
            if (initial == null)
                initial = fields.ToDictionary(f => f, f => f.GetValue(null));
            foreach (var field in initial)
                field.Key.SetValue(null, field.Value);
        }

        /// <summary>Waits until the country page has read the server's config.</summary>
        public Task Started() => Until(() => App.UrlRoot == Backend.Url + "files/", "the config");

        /// <summary>Chooses the country on the country page and waits for the page it opens.</summary>
        public async Task<T> Country<T>(string pais) where T : Page
        {
            var country = await Screen<CountryPage>();
            await Started();
            await Tap(country, pais == "ar" ? "btnArg" : pais == "cl" ? "btnChi" : "btnUru");
            return await Screen<T>();
        }

        public Task<LoginPage> LoginPage(string pais) => Country<LoginPage>(pais);

        /// <summary>Logs in as the active user of the country and waits for the menu.</summary>
        public async Task<MenuPage> LogIn(string pais)
        {
            var login = await LoginPage(pais);
            await Type(login, "txtUsuario", "vendedor");
            await Type(login, "txtContraseña", "Ventas.2026!");
            await Tap(login, "btnIngresar");
            return await Screen<MenuPage>();
        }

        public Task<T> On<T>(Func<T> func) => Platform.Invoke(func);

        /// <summary>Waits for a page of this type on screen.</summary>
        public async Task<T> Screen<T>() where T : Page
        {
            Assert.True(await Platform.WaitFor(() => Platform.Screen is T), "screen: " + Platform.Screen?.GetType().Name + "\n" + string.Join("\n", Platform.Dialogs));
            return (T)await On(() => Platform.Screen);
        }

        public async Task Until(Func<bool> condition, string what = "")
        {
            Assert.True(await Platform.WaitFor(condition), "waited for " + what + "\n" + string.Join("\n", Platform.Dialogs));
        }

        /// <summary>Waits for a dialog holding this text, and gives its printed line.</summary>
        public async Task<string> Dialog(string text)
        {
            await Until(() => { lock (Platform.Dialogs) return Platform.Dialogs.Any(d => d.Contains(text)); }, "a dialog with " + text);
            lock (Platform.Dialogs)
                return Platform.Dialogs.Last(d => d.Contains(text));
        }

        /// <summary>Touches the first visible element that matches: the view under it that takes taps.</summary>
        public async Task TapOn(Element root, Func<Element, bool> what, string description)
        {
            var view = await On(() => Visible(root).Where(what)
                .Select(e => Ancestors(e).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any()))
                .FirstOrDefault(v => v != null));
            Assert.True(view != null, "nothing to tap: " + description);
            await Platform.Tap(view);
        }

        public Task TapText(Element root, string text) => TapOn(root, e => e is Label label && label.Text == text, text);

        public Task TapImage(Element root, string file) => TapOn(root, e => e is Image image && image.Source is FileImageSource f && f.File == file, file);

        public static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                yield break;
            yield return element;
            foreach (var child in ((IElementController)element).LogicalChildren)
                foreach (var e in Visible(child))
                    yield return e;
        }

        static IEnumerable<Element> Ancestors(Element element)
        {
            for (; element != null; element = element.Parent)
                yield return element;
        }

        /// <summary>Which image of a carousel is shown: the index of the current bullet.</summary>
        public static int Bullet(Element card) => Visible(card).OfType<Image>().Select(i => (i.Source as FileImageSource)?.File).Where(f => f == "dot_c" || f == "dot_g").ToList().IndexOf("dot_c");

        /// <summary>What the page shows, as the platform prints it.</summary>
        public Task<string> Shows(Page page) => On(() => Platform.Render(page));

        public Task Tap(Page page, string name) => Platform.Tap(page.FindByName<View>(name));

        public Task Type(Page page, string name, string text) => On(() => page.FindByName<InputView>(name).Text = text);

        public async ValueTask DisposeAsync()
        {
            await Platform.Invoke(Platform.Unload);
            await Backend.DisposeAsync();
            Directory.Delete(home, true);
            Assert.True(Platform.Errors.Count == 0, string.Join("\n", Platform.Errors));
        }
    }
}
