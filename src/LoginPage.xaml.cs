/*
 * Runs the login screen. The constructor fills the fields with the saved credentials, wires the
 * enter, request and back taps, and sizes the logo from the screen. Login checks the input and the
 * connection, then calls the REST login. On success it stores the token and user in App's statics
 * and the local database, and saves the credentials. An inactive user is sent to PasswordPage. A
 * changed country wipes the tables before DataSync runs, and then the menu is rebuilt and MenuPage
 * is pushed. Every exit path after ShowLoading hides the loading dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Telnevex.Interfaces;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Telnevex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : CustomPage
    {
        public LoginPage()
        {
            InitializeComponent();

            // The event name is "event_" plus the upper-cased country; for example, Pais "ar"
            // gives "event_AR" with country "AR".
            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Login");

            // The fields hold the values saved by the last login that got a reply from the server.
            txtUsuario.Text = Settings.UsernameSettings;
            txtContraseña.Text = Settings.PasswordSettings;

            var tapIngresar = new TapGestureRecognizer();
            tapIngresar.Tapped += async (s, e) => { await Login(); };
            btnIngresar.GestureRecognizers.Add(tapIngresar);

            var tapSolicitar = new TapGestureRecognizer();
            // Replaces the whole root with a new menu, so this page's navigation stack is dropped.
            tapSolicitar.Tapped += (s, e) => { App.Instance.SetRootPage(new NewUserPage()); };
            btnSolicitar.GestureRecognizers.Add(tapSolicitar);

            var tapVolver = new TapGestureRecognizer();
            tapVolver.Tapped += async (s, e) =>
            {
                // Pushed from the prelogin page it goes back there; as the root it goes back to
                // the choice of country.
                if (Navigation.NavigationStack.Count > 1)
                    await Navigation.PopAsync();
                else
                    App.Instance.SetRootPage(new CountryPage());
            };
            btnVolver.GestureRecognizers.Add(tapVolver);

            // The logo is a square whose side is the screen width divided by 2.3; for example, a
            // width of 360 gives about 156.5.
            logo.WidthRequest = App.ScreenWidth / 2.3;
            logo.HeightRequest = App.ScreenWidth / 2.3;
            // The top margin is a fifth of the screen height minus 70 on tablets or 100 otherwise;
            // for example, height 640 on a phone gives 128 − 100 = 28.
            var altura = Device.Idiom == TargetIdiom.Tablet ? 70 : 100;
            logo.Margin = new Thickness(0, App.ScreenHeight / 5 - altura, 0, 0);
        }

        async Task Login()
        {
            if (string.IsNullOrEmpty(txtUsuario.Text) || string.IsNullOrEmpty(txtContraseña.Text))
            {
                await DisplayAlert("Telnevex", "Debe ingresar usuario y contraseña.", "Aceptar");
                return;
            }

            if (!CrossConnectivity.Current.IsConnected)
            {
                await DisplayAlert("Telnevex", "Necesita conexión para esta acción.", "Aceptar");
                return;
            }

            try
            {
                UserDialogs.Instance.ShowLoading("Cargando...");
                // The user name is trimmed but the password is sent as typed; the reply is either
                // the marker text "login error", the marker text "error", or JSON.
                var rest = await RestService.CallRest_(RestURL.loginURI_, txtUsuario.Text.Trim(), txtContraseña.Text, string.Empty);

                if (rest == "login error")
                {
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert("Telnevex", "Usuario o contraseña incorrectos.", "Aceptar");
                    return;
                }

                if (rest == "error")
                {
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert("Telnevex", "Ocurrió un error al iniciar sesión.", "Aceptar");
                    return;
                }

                // The reply is a JSON list and only its first element is used; an empty list
                // throws, and the catch shows the generic login error.
                var login = JsonConvert.DeserializeObject<List<root_login>>(rest)[0];
                App.Token = login.token;
                App.User = login.user.usuario;
                App.UserId = login.user.id;
                App.Database.CleanLoginTable();
                App.Database.SaveItem(login.user);
                // The credentials are saved before the status check, so an inactive user also
                // finds them filled in next time.
                Settings.UsernameSettings = txtUsuario.Text;
                Settings.PasswordSettings = txtContraseña.Text;

                // A user that is not active yet must set a password first.
                if (login.user.record_status?.ToLower() != "a")
                {
                    UserDialogs.Instance.HideLoading();
                    await Navigation.PushAsync(new PasswordPage());
                    return;
                }

                // The current country is compared with the one saved after the last successful
                // sync; an empty saved value, as on a first login, skips the wipe.
                if (App.Pais != Settings.PaisSettings && Settings.PaisSettings != String.Empty)
                {
                    await DisplayAlert("Telnevex", "El cambio de país requiere sincronizar nuevamente todos los datos. Demorará unos segundos, por favor aguarde.", "Aceptar");
                    App.Database.CleanTables();
                    // After the wipe, the sync date row with id 0 is moved back before DataSync
                    // runs.
                    App.Database.UpdateItem(new catalogo_sync { id = 0, fecha = new DateTime(2016, 1, 1) });
                }

                if (!await Util.DataSync())
                {
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert("Telnevex", "Ocurrió un error durante la sincronización de datos.", "Aceptar");
                    return;
                }
                // The country is saved only after a successful sync, so if the sync fails the next
                // login wipes the tables again.
                Settings.PaisSettings = App.Pais;
                UserDialogs.Instance.HideLoading();
                // The side menu was built before the login; it is built again to show the user.
                App.menu.Master = new LeftMenuPageMaster();
                // MenuPage is pushed onto this navigation stack, so LoginPage stays beneath it.
                await Navigation.PushAsync(new MenuPage());
            }
            catch (Exception ex)
            {
                // Any exception ends here, including a JSON parse error or a null user, with the
                // loading dialog hidden.
                UserDialogs.Instance.HideLoading();
                Console.WriteLine(ex.Message);
                await DisplayAlert("Telnevex", "Ocurrió un error al iniciar sesión.", "Aceptar");
            }
        }
    }
}
