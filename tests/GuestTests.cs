using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;

namespace Telnevex.Tests
{
    /// <summary>The iOS way in, which config id 3 turns on: the prelogin page.</summary>
    public class GuestTests
    {
        [Fact]
        public async Task EnteringAsGuestSyncsTheOldApi()
        {
            await using var phone = await Phone.Start(platform: "iOS");
            // Country waits for the config, taps the country's button and fails unless a
            // PreloginPage follows.
            var prelogin = await phone.Country<PreloginPage>("ar");

            await phone.Tap(prelogin, "btnInvitado");
            await phone.Screen<MenuPage>();
            // A guest is stored as user id -1, and the chosen country is saved in settings.
            Assert.Equal(-1, App.UserId);
            Assert.Equal("ar", Settings.PaisSettings);
            // Brands come back in this order, and the first brand's image bytes must already be
            // downloaded.
            Assert.Equal(new[] { "Aurora", "Brisa Fresca" }, App.Database.GetMarcas(true).Select(m => m.nombre));
            Assert.NotNull(App.Database.GetMarcas(true)[0].imagen);
            // One tuple compares four table sizes at once: 3 subcategories, 2 categories, 3 home
            // items and 4 catalogue products.
            Assert.Equal((3, 2, 3, 4), (App.Database.GetSubcategorias().Count, App.Database.GetCategorias(true).Count, App.Database.GetHomeList(true).Count, App.Database.GetCatalogoAll().Count));
            Assert.Equal((1, 2, 2), (App.Database.GetManualesCat(true).Count, App.Database.GetManualesSubcat(true).Count, App.Database.GetManualesDetalle(true).Count));
            var imagenes = App.Database.GetImagenesManual();
            // Manual images are spread over levels: one for subcategory 12, one for detail 21, and
            // three downloaded ones for detail 22.
            Assert.Single(imagenes, i => i.id_subcategoria == 12);
            Assert.Single(imagenes, i => i.id_detalle == 21);
            Assert.Equal(3, imagenes.Count(i => i.id_detalle == 22 && i.imagen != null));
        }

        [Fact]
        public async Task TheNextGuestSyncAndACountryChangeSyncAgain()
        {
            // The second product of ar is marked inactive before the app starts, so the first
            // guest sync stores it with status I.
            await using var phone = await Phone.Start(store => store.Data["countries"]["ar"]["productos"][1]["record_status"] = "I", "iOS");
            var prelogin = await phone.Country<PreloginPage>("ar");
            await phone.Tap(prelogin, "btnInvitado");
            var menu = await phone.Screen<MenuPage>();

            // Half a day later the guest entry syncs again.
            App.Database.UpdateItem(new catalogo_sync { id = 0, fecha = DateTime.Now.AddDays(-1) });
            // Store.Data is edited in place, and the next guest entry's sync reads the new brand
            // name and the product's status.
            var ar = phone.Backend.Store.Data["countries"]["ar"];
            ar["marcas"][0]["nombre"] = "Aurora Nueva";
            // The inactive product is back on sale.
            ar["productos"][1]["record_status"] = "A";
            ar["productos"][1]["record_update"] = DateTime.UtcNow;
            // btnBack on the menu returns to the prelogin page, and a second guest entry runs the
            // sync against the edited data.
            await phone.Tap(menu, "btnBack");
            await phone.Screen<PreloginPage>();
            await phone.Tap(prelogin, "btnInvitado");
            menu = await phone.Screen<MenuPage>();
            // No dialog of the resync may mention an error.
            Assert.DoesNotContain(phone.Platform.Dialogs, d => d.Contains("error"));
            // Brand id 10 is the first ar brand in the store, the one renamed above.
            Assert.Equal("Aurora Nueva", App.Database.GetMarca(10).nombre);
            Assert.Equal("A", App.Database.GetCatalogoAll().Single(p => p.id == 2).record_status);
            Assert.Equal((1, 2, 5), (App.Database.GetManualesCat(true).Count, App.Database.GetManualesSubcat(true).Count, App.Database.GetImagenesManual().Count));

            // Another country clears the tables and syncs it.
            var master = (LeftMenuPageMaster)await phone.On(() => App.menu.Master);
            // Option 7 leads to LoginPage, and its btnVolver returns to the country page so a
            // different country can be chosen.
            await phone.Tap(master, "btnOpcion7");
            var login = await phone.Screen<LoginPage>();
            await phone.Tap(login, "btnVolver");
            prelogin = await phone.Country<PreloginPage>("uy");
            await phone.Tap(prelogin, "btnInvitado");
            // Choosing a country other than the stored one warns that a new sync is needed. The
            // guest entry then replaces the tables with uy's data: one brand and no manual
            // categories.
            await phone.Dialog("El cambio de país requiere sincronizar nuevamente");
            await phone.Screen<MenuPage>();
            Assert.Equal(new[] { "Costa" }, App.Database.GetMarcas(true).Select(m => m.nombre));
            Assert.Empty(App.Database.GetManualesCat(true));
            Assert.Equal("uy", Settings.PaisSettings);
        }

        [Fact]
        public async Task Registering()
        {
            await using var phone = await Phone.Start(platform: "iOS");
            var prelogin = await phone.Country<PreloginPage>("cl");
            await phone.Tap(prelogin, "btnRegistro");
            var page = await phone.Screen<RegisterPage>();

            // Each tap must stop at its own message, in this order: missing user name, invalid
            // email, passwords that differ, then a user that already exists.
            await phone.Tap(page, "btnRegistro");
            await phone.Dialog("Debe ingresar el nombre de usuario.");
            await phone.Type(page, "txtUsuario", "Vendedor");
            await phone.Type(page, "txtCorreo", "otro@correo");
            await phone.Tap(page, "btnRegistro");
            await phone.Dialog("La dirección de correo no es válida.");
            await phone.Type(page, "txtCorreo", "otro@correo.test");
            await phone.Type(page, "txtContraseña", "Clave.1234");
            await phone.Type(page, "txtContraseña2", "Clave.1243");
            await phone.Tap(page, "btnRegistro");
            await phone.Dialog("La contraseña y su confirmación deben ser iguales.");
            await phone.Type(page, "txtContraseña2", "Clave.1234");
            await phone.Tap(page, "btnRegistro");
            // Vendedor clashes with an existing user, while vendedora is new and is accepted.
            await phone.Dialog("El usuario ingresado ya existe");

            await phone.Type(page, "txtUsuario", "vendedora");
            await phone.Tap(page, "btnRegistro");
            await phone.Dialog("Registro realizado correctamente.");
            await phone.Screen<PreloginPage>();
            // The new user is the last entry of users in the store, saved with the typed password,
            // role USER and email.
            var user = phone.Backend.Store.Data["users"].AsArray().Last();
            Assert.Equal(("vendedora", "Clave.1234", "USER", "otro@correo.test"), ((string)user["usuario"], (string)user["clave"], (string)user["rol"], (string)user["email"]));
        }

        [Fact]
        public async Task LeavingTheConfirmationKeepsTheFirstTwoPages()
        {
            await using var phone = await Phone.Start(platform: "iOS");
            var prelogin = await phone.Country<PreloginPage>("cl");
            await phone.Tap(prelogin, "btnRegistro");
            var register = await phone.Screen<RegisterPage>();
            // The test pushes ConfirmationPage itself onto the register page's navigation.
            await phone.On(() => register.Navigation.PushAsync(new ConfirmationPage()));
            var confirmation = await phone.Screen<ConfirmationPage>();

            await phone.Tap(confirmation, "btnVolver");
            await phone.Screen<RegisterPage>();
            // Going back from the confirmation must leave exactly prelogin and register on the
            // stack, in that order.
            Assert.Equal(new Page[] { prelogin, register }, await phone.On(() => prelogin.Navigation.NavigationStack.ToArray()));
        }

        [Fact]
        public async Task StartingASessionOpensTheLogin()
        {
            await using var phone = await Phone.Start(platform: "iOS");
            var prelogin = await phone.Country<PreloginPage>("ar");
            await phone.Tap(prelogin, "btnIniciar");
            var login = await phone.Screen<LoginPage>();

            await phone.Tap(login, "btnVolver");
            await phone.Screen<PreloginPage>();
            // The country page reads the config again: the test waits for it.
            App.UrlRoot = "";
            await phone.Tap(prelogin, "btnVolver");
            await phone.Screen<CountryPage>();
            await phone.Started();
        }
    }
}
