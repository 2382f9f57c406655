using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Plugin.Connectivity;
using Telnevex.StandIn;
using Xamarin.Forms;
using Xunit;

namespace Telnevex.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Copies the menu's detail navigation stack on the UI side so its size can be checked
        /// after navigation.
        /// </summary>
        static Task<List<Page>> DetailStack(Phone phone) => phone.On(() => App.menu.Detail.Navigation.NavigationStack.ToList());

        [Fact]
        public async Task TheMainMenu()
        {
            await using var phone = await Phone.Start();
            var menu = await phone.LogIn("ar");
            // The carousel's ItemsSource holds two gallery images, each already loaded as a
            // StreamImageSource.
            var galeria = (List<galeria>)await phone.On(() => menu.FindByName<CarouselView>("carouselView").ItemsSource);
            Assert.Equal(2, galeria.Count);
            Assert.All(galeria, g => Assert.IsType<StreamImageSource>(g.source));
            // frame3 stays hidden here, while on iOS with config row 3 at "0" it opens CouponPage.
            Assert.False(await phone.On(() => menu.FindByName<View>("frame3").IsVisible));

            await phone.Tap(menu, "frame1");
            await phone.Screen<MainPageCatalogo>();
            // Popping back to MenuPage between taps lets each frame be tried from the menu.
            await phone.On(() => menu.Navigation.PopAsync());
            await phone.Screen<MenuPage>();
            await phone.Tap(menu, "frame2");
            await phone.Screen<MainPageManuales>();
            await phone.On(() => menu.Navigation.PopAsync());
            await phone.Screen<MenuPage>();
            // imgMenu opens the side menu, so Screen reports LeftMenuPageMaster.
            await phone.Tap(menu, "imgMenu");
            await phone.Screen<LeftMenuPageMaster>();
        }

        [Fact]
        public async Task OnIOSTheConfigAddsCouponsAndShopAndHidesManualsForOtherCountries()
        {
            await using var phone = await Phone.Start(store => Phone.Config(store, 3, "0"), "iOS");
            var menu = await phone.LogIn("cl");
            // For cl on iOS with this config, frame2 is hidden and gridInferior is shown.
            Assert.False(await phone.On(() => menu.FindByName<View>("frame2").IsVisible));
            Assert.True(await phone.On(() => menu.FindByName<View>("gridInferior").IsVisible));

            await phone.Tap(menu, "frame3");
            await phone.Screen<CouponPage>();
            await phone.On(() => menu.Navigation.PopAsync());
            await phone.Screen<MenuPage>();
            await phone.Tap(menu, "btnShop");
            await phone.Screen<ShopPage>();
        }

        [Fact]
        public async Task SyncingTheCatalogueAgainMergesTheServersChanges()
        {
            await using var phone = await Phone.Start();
            var menu = await phone.LogIn("ar");
            // The first sync ran during login, so its time must fall within the last five minutes
            // of local time.
            var primera = App.Database.GetUltimaSync();
            Assert.True(primera > DateTime.Now.AddMinutes(-5));
            Assert.Equal("1.0.1", App.Database.GetVersion().version);
            var bebidas = App.Database.GetCategoria(1).imagen;
            Assert.NotNull(bebidas);
            Assert.NotNull(App.Database.GetIconoById(1));
            Assert.Equal(3, App.Database.GetImagenManual(false, 22, 3).Count);

            // Three server edits are made: brand 0 is renamed with a new record_update, the second
            // level-3 manual row is touched, and the second home row is deleted. The sync must
            // bring in all three.
            var ar = phone.Backend.Store.Data["countries"]["ar"];
            ar["marcas"][0]["nombre"] = "Aurora Plus";
            ar["marcas"][0]["record_update"] = DateTime.UtcNow;
            ar["manual_nivel3"][1]["record_update"] = DateTime.UtcNow;
            ar["home"].AsArray().RemoveAt(1);
            await phone.Tap(menu, "btnSync");
            // The confirmation shows the previous sync time as dd/MM/yyyy HH:mm:ss, and Dialog
            // returns the full line so the time can be checked.
            var confirm = await phone.Dialog("Se actualizará la información");
            Assert.Contains("Última actualización: " + primera.ToString("dd/MM/yyyy HH:mm:ss"), confirm);
            await phone.Dialog("La actualización finalizó correctamente.");

            Assert.Equal("Aurora Plus", App.Database.GetMarca(10).nombre);
            // The deleted home row is removed locally too, leaving ids 1 and 3 of the original
            // three.
            Assert.Equal(new[] { 1, 3 }, App.Database.GetHomeList(true).Select(h => h.id));
            // The category image bytes are unchanged by the merge.
            Assert.Equal(bebidas, App.Database.GetCategoria(1).imagen);
            Assert.Equal(3, App.Database.GetImagenesManual().Count(i => i.id_detalle > 220));
            Assert.True(App.Database.GetUltimaSync() > primera);
            // The menu rebuilds its carousel after the sync, going from two images to one.
            Assert.Single((List<galeria>)await phone.On(() => menu.FindByName<CarouselView>("carouselView").ItemsSource));
        }

        [Fact]
        public async Task SyncingOfflineOrWithAnUnknownTokenIsRefused()
        {
            await using var phone = await Phone.Start();
            var menu = await phone.LogIn("ar");
            // finally turns airplane mode off again even if the dialog assertion fails.
            CrossConnectivity.Current.AirplaneMode = true;
            try
            {
                await phone.Tap(menu, "btnSync");
                await phone.Dialog("No posee una conexion de datos activa.");
            }
            finally
            {
                CrossConnectivity.Current.AirplaneMode = false;
            }

            var sync = App.Database.GetUltimaSync();
            // With an unknown token the sync is refused, LoginPage opens, and the last sync time
            // stays as it was.
            App.Token = "vencido";
            await phone.Tap(menu, "btnSync");
            await phone.Dialog("Debe iniciar sesión nuevamente.");
            await phone.Screen<LoginPage>();
            Assert.Equal(sync, App.Database.GetUltimaSync());
        }

        [Fact]
        public async Task AStorageRootThatDoesNotAnswerLeavesItsImagesOut()
        {
            await using var phone = await Phone.Start();
            var menu = await phone.LogIn("ar");
            // Icons are cleared first, so GetIconoById(1) can only be filled by this sync.
            App.Database.CleanTable<iconos>();
            // Nothing is expected to listen on port 9, yet the sync still reports success and
            // leaves the icons out.
            RestURL.baseURL = "http://127.0.0.1:9/pim";
            RestURL.UpdateRoot();

            await phone.Tap(menu, "btnSync");
            await phone.Dialog("La actualización finalizó correctamente.");
            Assert.Null(App.Database.GetIconoById(1));

            // A root that answers without a Content-Type: each image is asked for a few times,
            // then left out.
            var requests = 0;
            // This bare app answers every request with three bytes and no Content-Type. Requests
            // are counted with Interlocked because they may arrive on several threads.
            await using var bare = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            bare.Run(context => { Interlocked.Increment(ref requests); return context.Response.Body.WriteAsync(new byte[] { 1, 2, 3 }).AsTask(); });
            await bare.StartAsync();
            RestURL.baseURL = bare.Urls.First() + "/pim";
            RestURL.UpdateRoot();
            // Dialogs is cleared under its lock, so the next Dialog cannot match the success line
            // of the first sync.
            lock (phone.Platform.Dialogs)
                phone.Platform.Dialogs.Clear();
            await phone.Tap(menu, "btnSync");
            await phone.Dialog("La actualización finalizó correctamente.");
            Assert.Null(App.Database.GetIconoById(1));
            // requests > 0 shows the images were requested even though none was stored.
            Assert.True(requests > 0);
        }

        [Fact]
        public async Task EachCountrySyncsItsOwnTables()
        {
            // Two phones run in turn. Each Start resets the app statics and uses a new data
            // folder, so the uy phone sees no cl data.
            await using (var phone = await Phone.Start())
            {
                await phone.LogIn("cl");
                Assert.Equal(2, App.Database.GetExhibidores().Count);
                Assert.Equal(3, App.Database.GetImagenesExhibicion("", true).Count);
                Assert.NotNull(App.Database.GetImagenesExhibicion("EXH-001")[0].imagen);
                Assert.Equal(2, App.Database.GetPromocionesPack().Count);
                // cl has one launch product and one cluster row for code 7800001000608, but no
                // manual categories.
                Assert.Single(App.Database.GetCatalogoNew());
                Assert.Single(App.Database.GetProdClusterNew("7800001000608"));
                Assert.Empty(App.Database.GetManualesCat(true));
            }
            await using (var phone = await Phone.Start())
            {
                await phone.LogIn("uy");
                // uy has one product, no launches and no displays, and brand 30's image is
                // downloaded.
                Assert.Single(App.Database.GetCatalogoAll());
                Assert.Empty(App.Database.GetCatalogoNew());
                Assert.Empty(App.Database.GetExhibidores());
                Assert.NotNull(App.Database.GetMarca(30).imagen);
            }
        }

        [Fact]
        public async Task TheSideMenu()
        {
            await using var phone = await Phone.Start();
            await phone.LogIn("ar");
            // A page shown over the app and closed again, after which the options still open pages.
            await phone.On(() => App.menu.Navigation.PushModalAsync(new ContentPage()));
            await phone.Screen<ContentPage>();
            await phone.On(() => App.menu.Navigation.PopModalAsync());
            await phone.Screen<MenuPage>();
            var master = (LeftMenuPageMaster)await phone.On(() => App.menu.Master);
            // Visible lists the numbers of the side-menu options that show, for example "1,2,5"
            // for ar.
            string Visible() => string.Join(",", new[] { 1, 2, 3, 4, 5 }.Where(i => master.FindByName<View>("btnOpcion" + i).IsVisible));
            Assert.Equal("1,2,5", await phone.On(Visible));
            // For ar, option 5 is labelled Futuros Lanzamientos, while for cl it is Innovaciones.
            Assert.Equal("Futuros Lanzamientos", await phone.On(() => master.FindByName<Label>("lblOpcion5").Text));

            // Each option is tapped with the side menu presented, and the loop waits both for the
            // page type and for the menu to close itself.
            foreach (var (opcion, page) in new[] { ("btnOpcion1", typeof(MainPageCatalogo)), ("btnOpcion2", typeof(MainPageManuales)), ("btnOpcion5", typeof(MainPageCatalogoNew)) })
            {
                await phone.On(() => App.menu.IsPresented = true);
                await phone.Tap(master, opcion);
                await phone.Until(() => page.IsInstanceOfType(phone.Platform.Screen) && !App.menu.IsPresented, opcion);
            }
            // After the three options, the detail stack is expected to hold five pages.
            Assert.Equal(5, (await DetailStack(phone)).Count);

            await phone.On(() => App.menu.IsPresented = true);
            await phone.Tap(master, "btnBuscar");
            // An empty search is refused, and an unknown term gives the no-result dialog.
            await phone.Dialog("Debe ingresar un código EAN o Descripción.");
            await phone.Type(master, "txtBusqueda", "no existe");
            await phone.Tap(master, "btnBuscar");
            await phone.Dialog("La búsqueda no arrojó ningún resultado.");
            await phone.Type(master, "txtBusqueda", "GASEOSA");
            await phone.Tap(master, "btnBuscar");
            // GASEOSA opens a filtered catalogue as a sixth page on the detail stack.
            var found = await phone.Screen<MainPageCatalogo>();
            Assert.Equal(6, (await DetailStack(phone)).Count);
            // The found page lists only matching products: Gaseosa Cola 2L but not Jugo de Naranja
            // 1L.
            Assert.Contains("Gaseosa Cola 2L", await phone.On(() => Platform.Render(found)));
            Assert.DoesNotContain("Jugo de Naranja 1L", await phone.On(() => Platform.Render(found)));

            await phone.On(() => App.menu.IsPresented = true);
            await phone.Tap(master, "btnCerrar");
            // btnCerrar only hides the side menu.
            await phone.Until(() => !App.menu.IsPresented, "the side menu closed");
        }

        [Fact]
        public async Task InChileTheSideMenuOffersPacksDisplaysAndInnovations()
        {
            await using var phone = await Phone.Start();
            await phone.LogIn("cl");
            var master = (LeftMenuPageMaster)await phone.On(() => App.menu.Master);
            // For cl the side menu shows options 1, 3, 4 and 5; option 3 opens packs and option 4
            // the displays.
            Assert.Equal("1,3,4,5", await phone.On(() => string.Join(",", new[] { 1, 2, 3, 4, 5 }.Where(i => master.FindByName<View>("btnOpcion" + i).IsVisible))));
            Assert.Equal("Innovaciones", await phone.On(() => master.FindByName<Label>("lblOpcion5").Text));
            await phone.Tap(master, "btnOpcion3");
            await phone.Screen<PromoPackPage>();
            await phone.Tap(master, "btnOpcion4");
            await phone.Screen<MainPageExhibidores>();
        }
    }
}
