/*
 * Drives the sales screens through the Phone test driver and its backend: the displays with their
 * image arrows, zoom popup, sharing and search; the manuals tree; the promo packs with their PDFs
 * and search; the coupon cards; and the shop cart totals. Each test starts its own phone, logs in
 * for a country and reaches its page from the side menu or the main menu. It then taps by element
 * name, text or image file and waits for dialogs or screens. Platform answers are queued before
 * the tap that prompts for them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Telnevex.Droid;
using Telnevex.Interfaces;
using Telnevex.StandIn;
using Xamarin.Forms;
using Xunit;

namespace Telnevex.Tests
{
    /// <summary>Displays, manuals, packs, coupons and the shop cart.</summary>
    public class SalesToolsTests
    {
        /// <summary>
        /// Logs in for the given country, reads the side menu's master page through phone.On, taps
        /// the named option there and waits until a page of type T is on screen, which it returns.
        /// </summary>
        static async Task<T> FromSideMenu<T>(Phone phone, string pais, string opcion) where T : Page
        {
            await phone.LogIn(pais);
            var master = (LeftMenuPageMaster)await phone.On(() => App.menu.Master);
            await phone.Tap(master, opcion);
            return await phone.Screen<T>();
        }

        [Fact]
        public async Task BrowsingTheDisplays()
        {
            await using var phone = await Phone.Start();
            // btnOpcion4 leads to the displays page for Chile, whose first level lists groups such
            // as Muebles.
            var page = await FromSideMenu<MainPageExhibidores>(phone, "cl", "btnOpcion4");
            Assert.Contains("Muebles", await phone.Shows(page));

            await phone.TapText(page, "Exhibidores");
            Assert.Contains("Exhibidor de piso", await phone.Shows(page));
            // The arrows move the image bullet one step at a time: right goes from 0 to 1 and left
            // goes back to 0. Until waits for each change before the next tap.
            await phone.TapImage(page, "right2.png");
            await phone.Until(() => Phone.Bullet(page) == 1, "the second image");
            await phone.TapImage(page, "left2.png");
            await phone.Until(() => Phone.Bullet(page) == 0, "the first image");

            // Only the tappable image backed by a stream opens the zoom popup. Its
            // PinchAndPanContainer appears once the image has loaded, and exactly one is shown
            // before the close button returns to the displays.
            await phone.TapOn(page, e => e is Image i && i.Source is StreamImageSource && i.GestureRecognizers.Any(), "the display's image");
            var zoom = await phone.Screen<PopupPage>();
            await phone.Until(() => Phone.Visible(zoom).OfType<PinchAndPanContainer>().Any(), "the downloaded image");
            Assert.Single(await phone.On(() => Phone.Visible(zoom).OfType<PinchAndPanContainer>().ToList()));
            await phone.Tap(zoom, "layoutClose");
            await phone.Screen<MainPageExhibidores>();

            // The CLUSTER tab of this display has no data, which the page reports in a dialog.
            await phone.TapText(page, "CLUSTER");
            await phone.Dialog("No se encontraron datos en esta sección.");
            // The registered IShare is the test's ShareService, which records each shared text.
            // The share sends the display name, a space and the image URL under the backend's
            // files/pim/cl path.
            var share = (ShareService)DependencyService.Get<IShare>();
            await phone.TapText(page, "COMPARTIR IMAGEN");
            await phone.Until(() => share.Shared.Count > 0, "the share sheet");
            Assert.Equal("Exhibidor de piso " + phone.Backend.Url + "files/pim/cl/exhibidores/exh-001-1-alta.png", share.Shared.Last());

            // The search prompt takes its text from the queued answer, so the answer is queued
            // before the tap. The result is read from the rendered page.
            phone.Platform.Answers.Enqueue("caja");
            await phone.Tap(page, "btnSearch");
            await phone.Until(() => Platform.Render(page).Contains("Mueble de caja"), "the display found");
        }

        [Fact]
        public async Task OnIOSTheDisplaysImageOpensAfterTheArrows()
        {
            // Start takes a store setup and a platform name, and this test runs as iOS.
            await using var phone = await Phone.Start(store => Phone.Config(store, 3, "0"), "iOS");
            var page = await FromSideMenu<MainPageExhibidores>(phone, "cl", "btnOpcion4");
            await phone.TapText(page, "Exhibidores");
            // The second image has no file on the server, so its row holds no bytes.
            await phone.TapImage(page, "right2.png");
            await phone.Until(() => Phone.Bullet(page) == 1, "the second image");
            await phone.TapImage(page, "left2.png");
            await phone.Until(() => Phone.Bullet(page) == 0, "the first image");

            // Coming back from the second image must leave the first one tappable, and the tap
            // still opens the zoom popup on iOS.
            await phone.TapOn(page, e => e is Image i && i.Source is StreamImageSource && i.GestureRecognizers.Any(), "the display's image");
            await phone.Screen<PopupPage>();
        }

        /// <summary>
        /// An IShare whose ShareText always throws, which sends the page down its share error path.
        /// </summary>
        class BrokenShareSheet : IShare
        {
            public void ShareText(string title, string text) => throw new InvalidOperationException("no app to share with");
        }

        [Fact]
        public async Task AFailedShareOfADisplayLeavesItsButtonEnabled()
        {
            await using var phone = await Phone.Start();
            var page = await FromSideMenu<MainPageExhibidores>(phone, "cl", "btnOpcion4");
            await phone.TapText(page, "Exhibidores");
            // Registered after the page has loaded, so it replaces the share service only for the
            // tap below. The label must still be enabled after the error dialog.
            DependencyService.RegisterSingleton<IShare>(new BrokenShareSheet());
            await phone.TapText(page, "COMPARTIR IMAGEN");
            await phone.Dialog("Ocurrió un error al compartir la imagen.");
            Assert.True(await phone.On(() => Phone.Visible(page).OfType<Label>().First(l => l.Text == "COMPARTIR IMAGEN").IsEnabled));
        }

        [Fact]
        public async Task ReadingAManual()
        {
            await using var phone = await Phone.Start();
            var menu = await phone.LogIn("ar");
            // frame2 on the main menu opens the manuals, which go from categories to subcategories
            // to items and then to a viewer.
            await phone.Tap(menu, "frame2");
            var page = await phone.Screen<MainPageManuales>();

            await phone.TapText(page, "VENTAS");
            await phone.TapText(page, "GUÍA DE EXHIBICIÓN");
            Assert.Contains("Góndola", await phone.Shows(page));
            await phone.TapText(page, "Punto de venta");
            // The viewer holds one PinchAndPanContainer, whose content carries three stream-backed
            // images for this item.
            var paginas = await phone.On(() => Phone.Visible(page).OfType<PinchAndPanContainer>().Single().Content);
            Assert.Equal(3, await phone.On(() => Phone.Visible(paginas).OfType<Image>().Count(i => i.Source is StreamImageSource)));

            // The first back tap leaves the viewer and lands where the subcategories are listed
            // and the guide's items are not.
            await phone.Tap(page, "btnBack");
            Assert.Contains("POLÍTICAS", await phone.Shows(page));
            Assert.DoesNotContain("Góndola", await phone.Shows(page));
            await phone.TapText(page, "POLÍTICAS");
            // The container with content is picked out of the visible ones, and for this manual it
            // holds a single image.
            Assert.Single(await phone.On(() => Phone.Visible(page).OfType<PinchAndPanContainer>().Single(p => p.Content != null).Content.LogicalChildren.OfType<Image>().ToList()));
            await phone.Tap(page, "btnBack");
            await phone.Tap(page, "btnBack");
            Assert.Contains("VENTAS", await phone.Shows(page));
            // Two back taps returned to the category list, and one more leaves the manuals for the
            // menu.
            await phone.Tap(page, "btnBack");
            await phone.Screen<MenuPage>();
        }

        [Fact]
        public async Task ThePromoPacks()
        {
            await using var phone = await Phone.Start();
            var page = await FromSideMenu<PromoPackPage>(phone, "cl", "btnOpcion3");
            var shown = await phone.Shows(page);
            Assert.Contains("Pack Verano", shown);
            Assert.Contains("Pack Invierno", shown);

            // The first pack's eye icon opens its PDF through the platform, with the space in the
            // file name escaped as %20 in the URI.
            await phone.TapImage(page, "ojo.png");
            await phone.Until(() => phone.Platform.OpenedUris.Count == 1, "the PDF");
            Assert.Equal(phone.Backend.Url + "files/pim/cl/packs/Pack%20Verano.pdf", phone.Platform.OpenedUris[0].AbsoluteUri);
            // The second pack's eye sits in grid row 3 of its card, and tapping it shows a dialog
            // instead of opening a PDF.
            await phone.TapOn(page, e => e is Image i && (i.Source as FileImageSource)?.File == "ojo.png" && Grid.GetRow(i.Parent) == 3, "the second pack's PDF");
            await phone.Dialog("Proximamente.");

            // A search with no match keeps the page and shows a dialog. A match opens the
            // catalogue limited to the found products.
            phone.Platform.Answers.Enqueue("cerveza");
            await phone.Tap(page, "btnSearch");
            await phone.Dialog("La búsqueda no arrojó ningún resultado.");

            phone.Platform.Answers.Enqueue("papas");
            await phone.Tap(page, "btnSearch");
            var found = await phone.Screen<MainPageCatalogo>();
            var catalogo = await phone.Shows(found);
            Assert.Contains("Papas Fritas Clásicas 150g", catalogo);
            Assert.DoesNotContain("Agua Mineral 1,5L", catalogo);
        }

        [Fact]
        public async Task TheCouponsOfTheNewestProducts()
        {
            // The store changes apply before the backend serves anything, so the login below
            // already sees the changed user id.
            await using var phone = await Phone.Start(store => { Phone.Config(store, 3, "0"); store.Data["users"][0]["id"] = 40000; }, "iOS");
            var menu = await phone.LogIn("ar");
            await phone.Tap(menu, "frame3");
            var page = await phone.Screen<CouponPage>();

            // Each card is a Frame whose StackLayout has the product image as its second child.
            // The first card's image comes from bytes, and the second falls back to the bundled
            // missing-image file.
            var cards = await phone.On(() => page.FindByName<StackLayout>("stackMain").Children.Cast<Frame>().Select(f => ((StackLayout)f.Content).Children[1]).OfType<Image>().ToList());
            Assert.Equal(2, cards.Count);
            Assert.IsType<StreamImageSource>(cards[0].Source);
            Assert.Equal("imagen_faltante.jpg", ((FileImageSource)cards[1].Source).File);
            var shown = await phone.Shows(page);
            // The order of the cards is checked by position in the rendered text.
            Assert.True(shown.IndexOf("Agua Tónica 500ml") < shown.IndexOf("Detergente Limón 750ml"));
            Assert.True(await phone.On(() => page.FindByName<View>("gridInferior").IsVisible));

            // The lower grid is visible, and its shop button leads to the cart.
            await phone.Tap(page, "btnShop");
            await phone.Screen<ShopPage>();
        }

        [Fact]
        public async Task FillingTheShopCart()
        {
            // The second product of Argentina's catalogue is repriced to 40000 before start, which
            // is what makes the last total reach 40300.
            await using var phone = await Phone.Start(store => { Phone.Config(store, 3, "0"); store.Data["countries"]["ar"]["productos"][1]["precio"] = "40000"; }, "iOS");
            var menu = await phone.LogIn("ar");
            await phone.Tap(menu, "btnShop");
            var page = await phone.Screen<ShopPage>();

            await phone.TapText(page, "SELECCIONE CATEGORÍA");
            await phone.TapText(page, "BEBIDAS");
            var shown = await phone.Shows(page);
            Assert.Contains("Gaseosa Cola 2L", shown);
            Assert.DoesNotContain("Detergente", shown);
            // Confirming an empty cart is refused with a dialog.
            await phone.TapImage(page, "confirmar.png");
            await phone.Dialog("Debe agregar al carrito por lo menos un producto.");

            // Three taps on the first plus icon and one on minus leave 2 units, and the total of
            // 300 means that product costs 150 each. Both sides format with N2 in the same
            // culture, so the match does not depend on which culture it is.
            await phone.TapImage(page, "mas.png");
            await phone.TapImage(page, "mas.png");
            await phone.TapImage(page, "menos.png");
            await phone.TapImage(page, "mas.png");
            shown = await phone.Shows(page);
            Assert.Contains("lblItems: 2\n", shown);
            Assert.Contains("lblTotal: " + 300.ToString("N2") + "\n", shown);

            // The Gaseosa row is found by its label, and its own plus icon adds one unit at 40000:
            // 3 items and 300 + 40000 = 40300.
            var gaseosa = await phone.On(() => page.FindByName<StackLayout>("stackMenu").Children.First(r => Phone.Visible(r).OfType<Label>().Any(l => l.Text == "Gaseosa Cola 2L")));
            await phone.Platform.Tap(await phone.On(() => Phone.Visible(gaseosa).OfType<Image>().First(i => (i.Source as FileImageSource)?.File == "mas.png")));
            shown = await phone.Shows(page);
            Assert.Contains("lblItems: 3\n", shown);
            Assert.Contains("lblTotal: " + 40300.ToString("N2") + "\n", shown);

            // With items in the cart, confirming registers the order and returns to the menu.
            await phone.TapImage(page, "confirmar.png");
            await phone.Dialog("El pedido fue registrado correctamente.");
            await phone.Screen<MenuPage>();
        }
    }
}
