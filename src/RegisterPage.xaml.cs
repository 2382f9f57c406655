/*
 * Lets a user create an account. The register tap handler validates the form and fetches existing
 * users through GetUsuarios into lista to reject a taken name. It then posts the new record as
 * JSON. Each failed check shows an alert and stops before later steps, and a loading dialog wraps
 * each network call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Telnevex.Interfaces;
using Plugin.Connectivity;
using Plugin.Settings;
using Xamarin.Forms;

namespace Telnevex
{
    public partial class RegisterPage : CustomPage
    {
        /// <summary>
        /// Holds the users last downloaded by GetUsuarios; it is replaced on every registration
        /// attempt and only read for the duplicate-name check.
        /// </summary>
        List<login> lista = new List<login>();
        
        public RegisterPage()
        {
            InitializeComponent();

            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Registro");

            scroll.HeightRequest = App.ScreenHeight - 25;
            stack.HeightRequest = App.ScreenHeight - 25;
            // The four separator lines only show on iOS and are hidden on every other platform.
            linea1.IsVisible = Device.RuntimePlatform == "iOS";
            linea2.IsVisible = Device.RuntimePlatform == "iOS";
            linea3.IsVisible = Device.RuntimePlatform == "iOS";
            linea4.IsVisible = Device.RuntimePlatform == "iOS";

            var tapGestureRecognizerVolver = new TapGestureRecognizer();
            tapGestureRecognizerVolver.Tapped += async (s, e) =>
            {
                await Navigation.PopAsync();
            };
            btnVolver.GestureRecognizers.Add(tapGestureRecognizerVolver);

            var tapGestureRecognizerRegistro = new TapGestureRecognizer();
            // Checks run in this order: user name, email present, email format, password,
            // confirmation, matching passwords, then the server lookup. The first failure alerts
            // and returns.
            tapGestureRecognizerRegistro.Tapped += async (s, e) =>
            {
                try
                {
                    if (string.IsNullOrEmpty(txtUsuario.Text))
                    {
                        await DisplayAlert("Telnevex", "Debe ingresar el nombre de usuario.", "Aceptar");
                        return;
                    }

                    if (string.IsNullOrEmpty(txtCorreo.Text))
                    {
                        await DisplayAlert("Telnevex", "Debe ingresar una dirección de correo.", "Aceptar");
                        return;
                    }

                    if (!Util.ValidateEmail(txtCorreo.Text))
                    {
                        await DisplayAlert("Telnevex", "La dirección de correo no es válida.", "Aceptar");
                        return;
                    }

                    if (string.IsNullOrEmpty(txtContraseña.Text))
                    {
                        await DisplayAlert("Telnevex", "Debe ingresar una contraseña.", "Aceptar");
                        return;
                    }

                    if (string.IsNullOrEmpty(txtContraseña2.Text))
                    {
                        await DisplayAlert("Telnevex", "Debe ingresar la confirmación de la contraseña.", "Aceptar");
                        return;
                    }

                    // Equals here is an exact, case-sensitive comparison, so "Abc" and "abc" count
                    // as different passwords.
                    if (!txtContraseña.Text.Equals(txtContraseña2.Text))
                    {
                        await DisplayAlert("Telnevex", "La contraseña y su confirmación deben ser iguales.", "Aceptar");
                        return;
                    }

                    // A false result means there was no connection and GetUsuarios already
                    // alerted, so the handler just returns. The name check lowercases both sides,
                    // so "Ana" clashes with an existing "ana".
                    if (!await GetUsuarios())
                    {
                        return;
                    }
                    else if (lista.Any(u => u.usuario.ToLower() == txtUsuario.Text.ToLower()))
                    {
                        await DisplayAlert("Telnevex", "El usuario ingresado ya existe, por favor ingrese otro.", "Aceptar");
                        return;
                    }

                    // Connectivity is checked again because it may have dropped since the user
                    // list was fetched.
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        UserDialogs.Instance.ShowLoading("Cargando");

                        // The new user is sent with id 0, role USER, an empty sector, status "A"
                        // and the device's local time of the request.
                        login oLogin = new login();
                        oLogin.id = 0;
                        oLogin.usuario = txtUsuario.Text;
                        oLogin.clave = txtContraseña.Text;
                        oLogin.email = txtCorreo.Text;
                        oLogin.rol = "USER";
                        oLogin.sector = "";
                        oLogin.record_status = "A";
                        oLogin.record_update = DateTime.Now;

                        var myContent = JsonConvert.SerializeObject(oLogin);
                        // The serialized object is wrapped as the single element of a "registro"
                        // array, giving {"registro": [{...}]}.
                        myContent = "{\"registro\": [" + myContent + "]}";

                        var result = await RestService.CallRest(RestURL.registroURI, myContent);
                        // RestService.CallRest signals failure with the literal string "error";
                        // any other reply counts as success and returns to the previous page.
                        if (result != "error")
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "Registro realizado correctamente.", "Aceptar");
                            await Navigation.PopAsync();
                        }
                        else
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "Ocurrió un error enviando la calificación.", "Aceptar");
                        }
                    }
                    else
                    {
                        await DisplayAlert("Telnevex", "Se requiere conexión a internet para realizar el registro.", "Aceptar");
                    }
                }
                catch (Exception ex)
                {
                    // Hiding the loading dialog here also covers a failure inside GetUsuarios
                    // after it showed the dialog but before it hid it.
                    UserDialogs.Instance.HideLoading();
                    Console.WriteLine(ex.Message);
                    await DisplayAlert("Telnevex", "Ocurrió un error durante el registro.", "Aceptar");
                }

            };
            btnRegistro.GestureRecognizers.Add(tapGestureRecognizerRegistro);
        }

        /// <summary>
        /// Fetches all users into lista and returns true, or alerts and returns false when offline,
        /// leaving lista with its previous contents.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> GetUsuarios()
        {
            bool res = false;

            if (CrossConnectivity.Current.IsConnected)
            {
                UserDialogs.Instance.ShowLoading("Cargando");
                string result;
                result = await RestService.CallRest(RestURL.usuariosURI, string.Empty, true);
                // Deserialization replaces lista entirely; a JSON failure throws to the caller's
                // catch with the loading dialog still open.
                lista = JsonConvert.DeserializeObject<List<login>>(result);
                UserDialogs.Instance.HideLoading();
                res = true;
            }
            else
            {
                await DisplayAlert("Telnevex", "Se requiere conexión a internet para realizar el registro.", "Aceptar");
            }

            return res;
        }
    }
}
