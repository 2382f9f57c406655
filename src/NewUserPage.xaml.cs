/*
 * Sign-up form. The constructor adjusts the layout for the platform, builds the support mail text
 * and wires two taps: btnEnviar validates the fields, posts the registration and returns to
 * LoginPage on success, and btnVolver returns to LoginPage directly. Each time the page appears,
 * InitialSync loads the country list into cboPais and appends an "Otro" entry with an empty code.
 * Choosing that entry shows stackPais, whose txtPais box is how the user types a country that is
 * not in the list.
 */
using System;
using System.Collections.Generic;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Telnevex.Interfaces;
using Telnevex.Models;
using Plugin.Connectivity;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Telnevex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewUserPage : CustomPage
    {
        public NewUserPage()
        {
            InitializeComponent();

            string pais = App.Pais.ToUpper() == "AR" ? "Argentina" : App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile";
            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Registro");

            // Models whose lower-cased name contains "iphone" and any of "10" to "14" get an
            // 80-unit top padding on the back button. Other devices keep the XAML padding.
            if (DeviceInfo.Model.ToLower().Contains("iphone") && (DeviceInfo.Model.ToLower().Contains("10") || DeviceInfo.Model.ToLower().Contains("11") || DeviceInfo.Model.ToLower().Contains("12") || DeviceInfo.Model.ToLower().Contains("13") || DeviceInfo.Model.ToLower().Contains("14")))
            {
                btnVolver.Padding = new Thickness(10, 80, 10, 15);
            }

            // The separator lines under the user, password and country fields are shown only on
            // iOS and hidden on every other platform.
            lineaUsuario.IsVisible = Xamarin.Forms.Device.RuntimePlatform == "iOS" ? true : false;
            lineaContraseña.IsVisible = Xamarin.Forms.Device.RuntimePlatform == "iOS" ? true : false;
            lineaPais.IsVisible = Xamarin.Forms.Device.RuntimePlatform == "iOS" ? true : false;

            // The comparison is case-sensitive. For "ar" the suffix is empty, for "cl" it becomes
            // "_ch" and for "uy" it becomes "_uy", so Chile shows soporte_ch@ventas-app.example.
            var sufijoPais = App.Pais != "ar" ? "_" + App.Pais.Replace("cl", "ch") : string.Empty;
            lblMail.Text = "Escribenos a soporte" + sufijoPais + "@ventas-app.example";
            var tgr = new TapGestureRecognizer();

            // The checks run in a fixed order and stop at the first failure: name, email present,
            // email format, a country selected, then free text when "Otro" is chosen.
            tgr.Tapped += async (s, e) =>
            {
                if (string.IsNullOrEmpty(txtNombre.Text))
                {
                    await DisplayAlert("Telnevex", "Debe ingresar un nombre.", "Aceptar");
                    return;
                }

                if (string.IsNullOrEmpty(txtMail.Text))
                {
                    await DisplayAlert("Telnevex", "Debe ingresar un correo electrónico.", "Aceptar");
                    return;
                }

                if (!Util.ValidateEmail(txtMail.Text))
                {
                    await DisplayAlert("Telnevex", "El correo electrónico ingresado no es válido.", "Aceptar");
                    return;
                }

                if (cboPais.SelectedIndex == -1)
                {
                    await DisplayAlert("Telnevex", "Debe seleccionar el país de origen.", "Aceptar");
                    return;
                }

                // The "Otro" item has codigo "", so pais_origen is empty only for that choice or
                // for a null code.
                var selPais = (pais)this.cboPais.SelectedItem;
                var pais_origen = selPais?.codigo ?? string.Empty;
                var pais_origen_other = "";

                if (string.IsNullOrEmpty(txtPais.Text) && pais_origen == "")
                {
                    await DisplayAlert("Telnevex", "Debe ingresar el nombre del país.", "Aceptar");
                    return;
                }

                UserDialogs.Instance.ShowLoading("Cargando...");

                // txtPais is sent as typed whatever country is selected. It is cleared only at the
                // moment "Otro" is picked.
                pais_origen_other = txtPais.Text ?? string.Empty;
                // The name, free-text country and email are trimmed where applicable and escaped.
                // App.Pais and pais_origen are inserted as they are.
                string uri = RestURL.registerURI + "?user_name=" + Uri.EscapeDataString(txtNombre.Text.Trim()) + "&user_country=" + App.Pais + "&user_country_origin=" + pais_origen + "&user_country_origin_other=" + Uri.EscapeDataString(pais_origen_other) + "&user_email=" + Uri.EscapeDataString(txtMail.Text.Trim());

                signup signup;
                try
                {
                    string rest = await RestService.CallRest_(uri, String.Empty, string.Empty, string.Empty, "POST");
                    // The response must be a JSON array, and only its first element is read. An
                    // empty array or a null result throws, which lands in the catch below.
                    signup = JsonConvert.DeserializeObject<List<signup>>(rest)[0];
                }
                catch (Exception ex)
                {
                    // The spinner is hidden before the alert so that it does not stay over the
                    // dialog.
                    UserDialogs.Instance.HideLoading();
                    Console.WriteLine(ex.Message);
                    await DisplayAlert("Telnevex", "Ocurrió un error al enviar la solicitud.", "Aceptar");
                    return;
                }

                UserDialogs.Instance.HideLoading();

                // When status is false, the server's msg is shown and the form stays open for
                // correction.
                if (!signup.status)
                {
                    await DisplayAlert("Telnevex", signup.msg, "Aceptar");
                    return;
                }
                else
                {
                    await DisplayAlert("Telnevex", "Su consulta ha sido registrada, en breve recibirá un mail con instrucciones para continuar con su alta.", "Aceptar");
                    // Only a successful sign-up replaces the root page with a new LoginPage.
                    App.Instance.SetRootPage(new LoginPage());
                }
            };
            btnEnviar.GestureRecognizers.Add(tgr);

            var tgr2 = new TapGestureRecognizer();
            tgr2.Tapped += async (s, e) =>
            {
                App.Instance.SetRootPage(new LoginPage());
            };
            btnVolver.GestureRecognizers.Add(tgr2);

            //logo
            logo.WidthRequest = (App.ScreenWidth / 2.3);
            // The logo is square at the screen width divided by 2.3, so a 414-wide screen gives
            // about 180.
            logo.HeightRequest = (App.ScreenWidth / 2.3);

            var logoHeight = Xamarin.Forms.Device.Idiom == TargetIdiom.Desktop ? 70 : 100;
            // The top margin is a fifth of the screen height minus 70 on desktop or 100 elsewhere.
            // For example, 896 high on a phone gives 179.2 - 100 = 79.2.
            logo.Margin = new Thickness(0, (App.ScreenHeight / 5) - logoHeight, 0, 0);
        }

        /// <summary>
        /// This runs on every appearance, so the country list is fetched again each time. The
        /// loading indicator surrounds the whole sync.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            UserDialogs.Instance.ShowLoading("Cargando...");

            await InitialSync();

            UserDialogs.Instance.HideLoading();
        }

        async System.Threading.Tasks.Task<bool> InitialSync()
        {
            try
            {

                if (CrossConnectivity.Current.IsConnected)
                {
                    string rest = await RestService.CallRest_(RestURL.paisURI_, App.Token, String.Empty, "paises", "GET");
                    var paisesList = JsonConvert.DeserializeObject<List<pais>>(rest);

                    // The extra "Otro" entry with an empty code is what
                    // CboPais_SelectedIndexChanged uses to reveal the free-text country box.
                    paisesList.Add(new pais { codigo = "", nombre = "Otro" });
                    cboPais.DisplayProperty = "nombre";
                    cboPais.ItemsSource = paisesList;

                    //// Attach handler.
                    cboPais.SelectedIndexChanged += CboPais_SelectedIndexChanged;
                }
                else
                {
                    await DisplayAlert("Telnevex", "Necesita conexión para esta acción.", "Aceptar");
                }

                // The method also returns true when there is no connection. It returns false only
                // when an exception is caught, and OnAppearing ignores the result.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                await DisplayAlert("Telnevex", "Ocurrió un error al obtener los países.", "Aceptar");
                return false;
            }
        }

        void CboPais_SelectedIndexChanged(object sender, EventArgs e)
        {
            string pais_codigo = ((pais)this.cboPais.SelectedItem).codigo ?? string.Empty;

            // An empty code means "Otro" was chosen, so the text box is shown and emptied. Any
            // listed country hides the box but leaves its text in place.
            if (pais_codigo == "")
            {
                stackPais.IsVisible = true;
                txtPais.Text = string.Empty;
            }
            else
            {
                stackPais.IsVisible = false;
            }
        }
    }
}
