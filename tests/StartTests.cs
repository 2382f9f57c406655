/*
 * Checks what happens before any login: the country page follows the backend config, a newer store
 * version prompts for an update, ImageMeter reads PNG sizes, and GASConnect forwards to the
 * registered analytics service.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.LatestVersion;
using Telnevex.Droid;
using Xamarin.Forms;
using Xunit;

namespace Telnevex.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task CountryPageShowsTheCountriesOfTheConfig()
        {
            // With the config listing ar and uy, Chile's button is hidden and its column collapses
            // to width 0, while App.UrlRoot is built from the backend URL.
            await using var phone = await Phone.Start(store => Phone.Config(store, 13, "ar,uy"));
            var page = await phone.Screen<CountryPage>();

            await phone.Until(() => !page.FindByName<Image>("btnChi").IsVisible, "Chile hidden");
            Assert.True(await phone.On(() => page.FindByName<Image>("btnArg").IsVisible && page.FindByName<Image>("btnUru").IsVisible));
            Assert.Equal(0, await phone.On(() => page.FindByName<ColumnDefinition>("colChi").Width.Value));
            Assert.Equal(phone.Backend.Url + "files/", App.UrlRoot);
        }

        [Fact]
        public async Task ANewerVersionSendsEveryCountryToTheStore()
        {
            await using var phone = await Phone.Start(store => Phone.Config(store, 9, "9.0.0"));
            // The store counter is static, so it is read first as a baseline. Refusing the update
            // leaves it unchanged, and tapping a country then opens the store while the country
            // page stays on screen.
            var opened = CrossLatestVersion.Current.StoreOpenings;
            phone.Platform.Answers.Enqueue(false);
            var page = await phone.Screen<CountryPage>();
            await phone.Dialog("Desea actualizar ahora?");
            Assert.Equal(opened, CrossLatestVersion.Current.StoreOpenings);

            await phone.Tap(page, "btnArg");
            await phone.Until(() => CrossLatestVersion.Current.StoreOpenings == opened + 1, "the store");
            Assert.IsType<CountryPage>(await phone.On(() => phone.Platform.Screen));
        }

        [Fact]
        public void ImageMeterReadsTheSizeOfAPng()
        {
            var png = File.ReadAllBytes(Path.Combine(System.AppContext.BaseDirectory, "Resources", "drawable", "adelante.png"));
            // The size is read both from the file's bytes and by resource name, and both give 24
            // by 40.
            Assert.Equal(new Size(24, 40), ImageMeter.GetImageSize(png));
            Assert.Equal(new Size(24, 40), ImageMeter.GetImageSize("adelante.png"));
        }

        [Fact]
        public async Task GASConnectReachesTheRegisteredService()
        {
            await using var phone = await Phone.Start();
            await phone.Started();
            var analytics = (AnalyticsService)DependencyService.Get<IGAService>();
            GASConnect.Track_App_Page("Catalogo", "");
            GASConnect.Track_App_Exception("sin red", false);
            // Only the last two events are compared, so events recorded while the phone started do
            // not matter.
            Assert.Equal(new[] { "page Catalogo", "exception sin red" }, analytics.Events.Skip(analytics.Events.Count - 2));
        }
    }
}
