using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Telnevex.Droid;
using Telnevex.StandIn;
using Xamarin.Forms;
using Xunit;

namespace Telnevex.Tests
{
    public class CatalogueTests
    {
        /// <summary>
        /// Logs in with country ar and taps frame1 on the menu; Screen fails the test unless a
        /// MainPageCatalogo follows.
        /// </summary>
        static async Task<MainPageCatalogo> Catalogue(Phone phone)
        {
            var menu = await phone.LogIn("ar");
            await phone.Tap(menu, "frame1");
            return await phone.Screen<MainPageCatalogo>();
        }

        /// <summary>
        /// Takes every visible Frame inside stackMenu that has a gesture recognizer. Visible skips
        /// hidden subtrees, so tiles of a hidden level are not counted. The search runs through On,
        /// on the platform's UI side.
        /// </summary>
        static Task<Frame[]> Tiles(Phone phone, Page page) => phone.On(() => Phone.Visible(page.FindByName<StackLayout>("stackMenu")).OfType<Frame>().Where(f => f.GestureRecognizers.Any()).ToArray());

        [Fact]
        public async Task BrowsingTheCatalogue()
        {
            await using var phone = await Phone.Start();
            var page = await Catalogue(phone);
            Assert.Contains("Limpieza", await phone.Shows(page));

            await phone.TapText(page, "Bebidas");
            var marcas = await Tiles(phone, page);
            Assert.Equal(3, marcas.Length);
            // Tiles are Frame objects without names, so they are tapped through Platform.Tap
            // rather than Tap by name.
            await phone.Platform.Tap(marcas[0]);
            Assert.Contains("JUGOS", await phone.Shows(page));
            await phone.TapText(page, "GASEOSAS");
            var shown = await phone.Shows(page);
            Assert.Contains("Agua Tónica 500ml", shown);
            Assert.DoesNotContain("Jugo de Naranja 1L", shown);

            // One step back leaves the GASEOSAS list. The tiles are read again, and the first
            // brand's lines such as JUGOS must no longer show.
            await phone.Tap(page, "btnBack");
            marcas = await Tiles(phone, page);
            Assert.DoesNotContain("JUGOS", await phone.Shows(page));
            // The third tile lists Jugo de Naranja 1L and not Agua Tónica 500ml, which is the
            // reverse of the GASEOSAS list above.
            await phone.Platform.Tap(marcas[2]);
            shown = await phone.Shows(page);
            Assert.Contains("Jugo de Naranja 1L", shown);
            Assert.DoesNotContain("Agua Tónica 500ml", shown);

            // Two steps back return to the category list. Limpieza then holds a single tile, and
            // two more steps back leave the catalogue for MenuPage.
            await phone.Tap(page, "btnBack");
            await phone.Tap(page, "btnBack");
            await phone.TapText(page, "Limpieza");
            Assert.Single(await Tiles(phone, page));
            await phone.Tap(page, "btnBack");
            await phone.Tap(page, "btnBack");
            await phone.Screen<MenuPage>();
        }

        [Fact]
        public async Task SearchingTheCatalogue()
        {
            await using var phone = await Phone.Start();
            var page = await Catalogue(phone);

            // Answers queues the text the platform returns to the next prompt, so each search
            // needs its answer queued before the tap that opens the prompt.
            phone.Platform.Answers.Enqueue("erp00042");
            await phone.Tap(page, "btnSearch");
            // The result appears on the same page, so the test polls its rendering instead of
            // waiting for a new screen.
            await phone.Until(() => Platform.Render(page).Contains("Agua Tónica 500ml"), "the product found by its ERP");
            phone.Platform.Answers.Enqueue("F00028");
            await phone.Tap(page, "btnSearch");
            await phone.Until(() => Platform.Render(page).Contains("Gaseosa Cola 2L"), "the product found by its FERT");

            phone.Platform.Answers.Enqueue("cerveza");
            await phone.Tap(page, "btnSearch");
            // A term with no match ends in a dialog instead of a listing.
            await phone.Dialog("La búsqueda no arrojó ningún resultado.");
        }

        [Fact]
        public async Task AProductCard()
        {
            await using var phone = await Phone.Start();
            var page = await Catalogue(phone);
            await phone.TapText(page, "Bebidas");
            await phone.Platform.Tap((await Tiles(phone, page))[0]);
            await phone.TapText(page, "JUGOS");
            // Bullet is the index of dot_c among the carousel dots: 0 is the first picture, and -1
            // would mean no current dot was found.
            int Bullet() => Phone.Bullet(page);
            Assert.Equal(0, await phone.On(Bullet));

            // The right and left arrows move the current dot one place each way, and the test
            // waits for each move.
            await phone.TapImage(page, "right2.png");
            await phone.Until(() => Bullet() == 1, "the second image");
            await phone.TapImage(page, "left2.png");
            await phone.Until(() => Bullet() == 0, "the first image");

            // The product picture is the Image whose source is a stream and which takes gestures.
            // TapOn then taps its nearest ancestor with a TapGestureRecognizer.
            await phone.TapOn(page, e => e is Image i && i.Source is StreamImageSource && i.GestureRecognizers.Any(), "the product's image");
            var zoom = await phone.Screen<PopupPage>();
            // PopupPage.isOpen must be true while the zoom popup is up and false again after
            // layoutClose.
            Assert.True(PopupPage.isOpen);
            // The popup can show before the picture arrives, so the test waits until a
            // PinchAndPanContainer holds it.
            await phone.Until(() => Phone.Visible(zoom).OfType<PinchAndPanContainer>().Any(), "the downloaded image");
            Assert.IsType<StreamImageSource>(await phone.On(() => Phone.Visible(zoom).OfType<PinchAndPanContainer>().Single().Content.GetValue(Image.SourceProperty)));
            await phone.Tap(zoom, "layoutClose");
            await phone.Screen<MainPageCatalogo>();
            Assert.False(PopupPage.isOpen);

            await phone.TapText(page, "CLUSTER");
            // Dialog returns the whole printed line, which starts with [alert] Cluster. Carriage
            // returns are stripped so the two cluster names match with either newline style.
            Assert.Contains("Autoservicios\nMayoristas", (await phone.Dialog("[alert] Cluster")).Replace("\r", ""));

            // The registered IShare is cast to ShareService to read Shared. The last entry must
            // join the product name with the image URL under the server's
            // files/pim/ar/producto-img-alta path.
            var share = (ShareService)DependencyService.Get<Interfaces.IShare>();
            await phone.TapText(page, "COMPARTIR IMAGEN");
            await phone.Until(() => share.Shared.Count > 0, "the share sheet");
            Assert.Equal("Jugo de Naranja 1L " + phone.Backend.Url + "files/pim/ar/producto-img-alta/7790001000011.png", share.Shared.Last());

            await phone.TapText(page, "DATOS E-COMMERCE");
            var ecommerce = await phone.Screen<PopupPage>();
            var shown = await phone.Shows(ecommerce);
            // The e-commerce popup must show the name, description, the Sin TACC mark and the
            // comma-joined keywords.
            Assert.All(new[] { "Jugo de Naranja 1L", "Jugo natural de naranja", "Sin TACC", "jugo,de,naranja,1l" }, text => Assert.Contains(text, shown));
        }

        [Fact]
        public async Task OnIOSTheImageOpensAfterTheArrows()
        {
            // Config row 3 is set to "0" so that on iOS choosing the country leads straight to the
            // login page that LogIn expects, not the prelogin page.
            await using var phone = await Phone.Start(store => Phone.Config(store, 3, "0"), "iOS");
            var page = await Catalogue(phone);
            await phone.TapText(page, "Bebidas");
            await phone.Platform.Tap((await Tiles(phone, page))[0]);
            await phone.TapText(page, "JUGOS");
            await phone.TapImage(page, "right2.png");
            await phone.Until(() => Phone.Bullet(page) == 1, "the second image");

            // On iOS the picture is tapped after moving to the second image, and the zoom popup
            // must still open.
            await phone.TapOn(page, e => e is Image i && i.Source is StreamImageSource && i.GestureRecognizers.Any(), "the product's image");
            await phone.Screen<PopupPage>();
        }

        [Fact]
        public async Task BrowsingTheLaunches()
        {
            await using var phone = await Phone.Start();
            await phone.LogIn("ar");
            // App.menu.Master is read on the UI side and cast so its options can be tapped by
            // name.
            var master = (LeftMenuPageMaster)await phone.On(() => App.menu.Master);
            await phone.Tap(master, "btnOpcion5");
            // Option 5 opens MainPageCatalogoNew, whose category list lacks Limpieza.
            var page = await phone.Screen<MainPageCatalogoNew>();
            Assert.DoesNotContain("Limpieza", await phone.Shows(page));

            await phone.TapText(page, "Bebidas");
            // Assert.Single checks that Bebidas has one brand here and returns that tile to tap.
            await phone.Platform.Tap(Assert.Single(await Tiles(phone, page)));
            Assert.Contains("Jugo de Mango 1L", await phone.Shows(page));
            await phone.TapText(page, "CLUSTER");
            await phone.Dialog("Kioscos");
        }
    }
}
