/*
 * Walks the way into the app: choosing a country, logging in with its sync, setting a first
 * password, requesting an account and logging out. Each test starts a Phone with its backend and
 * drives the pages by tapping and typing by element name. It checks dialogs, the current screen,
 * the app's statics and settings, the local database and the backend's stored JSON. Failures are
 * forced by editing the backend store or by pointing the base address at a port where nothing
 * answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xunit;

namespace Telnevex.Tests
{
    public class WayInTests
    {
        [Fact]
        public async Task ChoosingACountryOpensTheLogin()
        {
            await using var phone = await Phone.Start();
            var country = await phone.Screen<CountryPage>();
            await phone.Started();

            // Tapping Chile sets App.Pais to cl and builds both URLs from the backend: rootURI is
            // its URL plus files/, and packsURI adds pim/cl/ to that.
            await phone.Tap(country, "btnChi");
            await phone.Screen<LoginPage>();
            Assert.Equal("cl", App.Pais);
            Assert.Equal(phone.Backend.Url + "files/pim/cl/", RestURL.packsURI);
            Assert.Equal(phone.Backend.Url + "files/", RestURL.rootURI);
        }

        [Fact]
        public async Task OnIOSWithTheLoginConfigACountryOpensThePrelogin()
        {
            await using var phone = await Phone.Start(platform: "iOS");
            // On iOS the same country choice lands on the prelogin page, where the guest button is
            // visible.
            var prelogin = await phone.Country<PreloginPage>("uy");
            Assert.True(await phone.On(() => prelogin.FindByName<View>("btnInvitado").IsVisible));
        }

        [Fact]
        public async Task LoggingInSyncsAndOpensTheMenu()
        {
            await using var phone = await Phone.Start();
            var login = await phone.LoginPage("ar");

            // Empty fields are refused first and a wrong password next, and both leave the login
            // on screen.
            await phone.Tap(login, "btnIngresar");
            await phone.Dialog("Debe ingresar usuario y contraseña.");
            await phone.Type(login, "txtUsuario", "vendedor");
            await phone.Type(login, "txtContraseña", "otra");
            await phone.Tap(login, "btnIngresar");
            await phone.Dialog("Usuario o contraseña incorrectos.");
            Assert.IsType<LoginPage>(await phone.On(() => phone.Platform.Screen));

            // Making a home row's id a string breaks the sync after the credentials pass, so the
            // login stays and no country is saved in the settings.
            var ar = phone.Backend.Store.Data["countries"]["ar"];
            ar["home"][0]["id"] = "roto";
            await phone.Type(login, "txtContraseña", "Ventas.2026!");
            await phone.Tap(login, "btnIngresar");
            await phone.Dialog("Ocurrió un error durante la sincronización de datos.");
            Assert.IsType<LoginPage>(await phone.On(() => phone.Platform.Screen));
            Assert.Equal("", Settings.PaisSettings);

            // With the id restored the same tap succeeds, because the password typed above is
            // still in its field.
            ar["home"][0]["id"] = 1;
            await phone.Tap(login, "btnIngresar");
            var menu = await phone.Screen<MenuPage>();
            Assert.Equal("vendedor", App.User);
            Assert.Equal(1, App.UserId);
            Assert.False(string.IsNullOrEmpty(App.Token));
            // The logged-in user's row is also stored in the local database with its role.
            Assert.Equal("99", App.Database.GetUsuario(1).rol);
            Assert.Equal(("vendedor", "Ventas.2026!"), (Settings.UsernameSettings, Settings.PasswordSettings));
            // The saved password reads back through Settings, yet its plain text is not found in
            // settings.json.
            Assert.DoesNotContain("Ventas.2026!", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "settings.json")));
            // The sync filled four catalogue rows, and the side menu shows the user name in
            // capitals.
            Assert.Equal(4, App.Database.GetCatalogoAll().Count);
            var master = await phone.On(() => App.menu.Master);
            Assert.Equal("VENDEDOR", await phone.On(() => master.FindByName<Label>("lblUsuario").Text));

            // Back to the login and to the countries: another country replaces the first one's rows.
            await phone.Tap(menu, "btnBack");
            // Going back from the menu returns the same LoginPage instance.
            Assert.Same(login, await phone.Screen<LoginPage>());
            await phone.Tap(login, "btnVolver");
            // No credentials are typed for this second login, and the test relies on the ones
            // already in place.
            login = await phone.LoginPage("uy");
            await phone.Tap(login, "btnIngresar");
            // Changing the country forces a new sync, announced by a dialog. The counts below are
            // Uruguay's own: one brand, one category, no manual rows and one banner whose bytes
            // equal the served file.
            await phone.Dialog("El cambio de país requiere sincronizar nuevamente");
            menu = await phone.Screen<MenuPage>();
            Assert.Equal("uy", Settings.PaisSettings);
            Assert.Equal(new[] { "Costa" }, App.Database.GetMarcas(true).Select(m => m.nombre));
            Assert.Single(App.Database.GetCategorias(true));
            Assert.Empty(App.Database.GetManualesCat(true));
            Assert.Empty(App.Database.GetManualesSubcat(true));
            Assert.Empty(App.Database.GetManualesDetalle(true));
            var banner = Assert.Single(App.Database.GetHomeList(true));
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "files/pim/uy/home/banner1.png")), banner.imagen);
            // The home carousel is built from that single banner.
            Assert.Single((List<galeria>)await phone.On(() => menu.FindByName<CarouselView>("carouselView").ItemsSource));
        }

        /// <summary>Logs in as the user that must set its password first.</summary>
        static async Task<(LoginPage, PasswordPage)> NewUser(Phone phone)
        {
            // These credentials lead to PasswordPage instead of the menu, and the login page is
            // returned too so callers can come back to it.
            var login = await phone.LoginPage("ar");
            await phone.Type(login, "txtUsuario", "nuevo");
            await phone.Type(login, "txtContraseña", "temporal");
            await phone.Tap(login, "btnIngresar");
            return (login, await phone.Screen<PasswordPage>());
        }

        [Fact]
        public async Task ANewUserSetsItsPasswordAndThenLogsIn()
        {
            await using var phone = await Phone.Start();
            var (login, password) = await NewUser(phone);

            // A confirmation that differs is refused. Matching values save the new password and
            // return to the login.
            await phone.Type(password, "txtContraseña", "Nueva.Clave1");
            await phone.Type(password, "txtContraseña2", "Nueva.Clave2");
            await phone.Tap(password, "btnAceptar");
            await phone.Dialog("La clave y confirmación de la clave deben ser iguales.");
            await phone.Type(password, "txtContraseña2", "Nueva.Clave1");
            await phone.Tap(password, "btnAceptar");
            await phone.Dialog("La nueva clave se generó correctamente.");
            await phone.Screen<LoginPage>();
            // The backend store now holds the new password and the record status a for this user.
            var user = phone.Backend.Store.Data["users"].AsArray().First(u => (string)u["usuario"] == "nuevo");
            Assert.Equal(("Nueva.Clave1", "a"), ((string)user["clave"], (string)user["record_status"]));

            // The user name typed earlier is still in its field, so only the password is retyped.
            await phone.Type(login, "txtContraseña", "Nueva.Clave1");
            await phone.Tap(login, "btnIngresar");
            await phone.Screen<MenuPage>();
            Assert.Equal("nuevo", App.User);
        }

        [Theory]
        [InlineData("corta1!", "La clave debe cumplir")]
        [InlineData("sinsimbolos123", "La clave debe cumplir")]
        [InlineData("", "Debe ingresar la nueva clave.")]
        public async Task APasswordOutsideTheRulesIsRefused(string clave, string alerta)
        {
            await using var phone = await Phone.Start();
            var (login, password) = await NewUser(phone);

            await phone.Type(password, "txtContraseña", clave);
            await phone.Type(password, "txtContraseña2", clave);
            await phone.Tap(password, "btnAceptar");
            await phone.Dialog(alerta);
            // Each case is refused on the phone, so the backend's second user keeps its temporary
            // password.
            Assert.Equal("temporal", (string)phone.Backend.Store.Data["users"][1]["clave"]);
        }

        [Fact]
        public async Task RequestingAnAccount()
        {
            await using var phone = await Phone.Start();
            var login = await phone.LoginPage("cl");
            await phone.Tap(login, "btnSolicitar");
            var page = await phone.Screen<NewUserPage>();
            var paises = page.FindByName<CustomPicker>("cboPais");
            // The country picker is filled after the page appears, so the test waits for its
            // items: three countries and Otro.
            await phone.Until(() => paises.ItemsSource != null, "the countries");
            Assert.Equal(new[] { "Argentina", "Chile", "Uruguay", "Otro" }, await phone.On(() => paises.Items.ToArray()));

            await phone.Type(page, "txtMail", "luis+trade@ventas.test");
            // Fields are checked as name, then e-mail format, then country, and each missing or
            // bad field stops the send with its own dialog.
            await phone.Tap(page, "btnEnviar");
            await phone.Dialog("Debe ingresar un nombre.");
            await phone.Type(page, "txtNombre", "Pérez & Cía");
            await phone.Type(page, "txtMail", "ana@correo");
            await phone.Tap(page, "btnEnviar");
            await phone.Dialog("El correo electrónico ingresado no es válido.");
            await phone.Type(page, "txtMail", "luis+trade@ventas.test");
            await phone.Tap(page, "btnEnviar");
            await phone.Dialog("Debe seleccionar el país de origen.");

            // Index 3 is Otro, which shows the field for another country name and makes that field
            // required.
            await phone.On(() => paises.SelectedIndex = 3);
            Assert.True(await phone.On(() => page.FindByName<View>("stackPais").IsVisible));
            await phone.Tap(page, "btnEnviar");
            await phone.Dialog("Debe ingresar el nombre del país.");
            await phone.Type(page, "txtPais", "Perú");
            await phone.Tap(page, "btnEnviar");
            await phone.Dialog("Su consulta ha sido registrada");
            await phone.Screen<LoginPage>();
            // The stored request keeps the login's country, cl, as user_country, an empty origin,
            // and the typed name in the other-origin field.
            var stored = phone.Backend.Store.Data["signups"][0];
            Assert.Equal(("Pérez & Cía", "cl", "", "Perú", "luis+trade@ventas.test"), ((string)stored["user_name"], (string)stored["user_country"], (string)stored["user_country_origin"], (string)stored["user_country_origin_other"], (string)stored["user_email"]));

            login = await phone.Screen<LoginPage>();
            // A second request with the same e-mail is refused as a duplicate, and the page stays
            // open.
            await phone.Tap(login, "btnSolicitar");
            page = await phone.Screen<NewUserPage>();
            paises = page.FindByName<CustomPicker>("cboPais");
            await phone.Until(() => paises.ItemsSource != null, "the countries");
            await phone.Type(page, "txtNombre", "Ana");
            await phone.Type(page, "txtMail", "luis+trade@ventas.test");
            await phone.On(() => paises.SelectedIndex = 0);
            await phone.Tap(page, "btnEnviar");
            await phone.Dialog("Ya existe una solicitud");
            Assert.IsType<NewUserPage>(await phone.On(() => phone.Platform.Screen));

            // The backend does not answer.
            RestURL.baseAddress_ = "http://127.0.0.1:9/";
            // With the base address on a closed local port the send fails, which shows an error
            // dialog and keeps the form on screen.
            await phone.Type(page, "txtMail", "ana@ventas.test");
            await phone.Tap(page, "btnEnviar");
            await phone.Dialog("Ocurrió un error al enviar la solicitud.");
            Assert.IsType<NewUserPage>(await phone.On(() => phone.Platform.Screen));
        }

        [Fact]
        public async Task LoggingOutFromTheSideMenu()
        {
            await using var phone = await Phone.Start();
            var menu = await phone.LogIn("ar");
            var master = (LeftMenuPageMaster)await phone.On(() => App.menu.Master);
            // The menu icon opens the side menu, and Until waits for it to be presented before the
            // option is tapped.
            await phone.Tap(menu, "imgMenu");
            await phone.Until(() => App.menu.IsPresented, "the side menu");

            // btnOpcion7 logs out: the login becomes the only page in its stack and the root of
            // the menu's detail navigation page.
            await phone.Tap(master, "btnOpcion7");
            var login = await phone.Screen<LoginPage>();
            Assert.Single(await phone.On(() => login.Navigation.NavigationStack.ToList()));
            Assert.Same(login, await phone.On(() => ((NavigationPage)App.menu.Detail).RootPage));
        }
    }
}
