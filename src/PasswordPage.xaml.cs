/*
 * Runs a password-change screen whose back button pops the page without saving. Tapping accept
 * checks the two entries locally, then posts the new password with the session token. A success
 * status in the reply closes the page, and any other reply shows an error alert. On iOS, focusing
 * either entry slides the form and logo upward, and leaving it slides them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Telnevex.Interfaces;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace Telnevex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordPage : CustomPage
    {
        public PasswordPage()
        {
            // Must run before anything below, because the named controls such as btnVolver and
            // txtContraseña are created from the XAML here.
            InitializeComponent();

            DependencyService.Get<IAnalyticsService>().LogEvent(
                     @"event_" + App.Pais.ToUpper(),
                    App.Pais.ToUpper(),
                    "Pantalla de Generacion de clave");

            // Plain substring tests on the lowercased model, so any string containing "iphone"
            // plus "10" through "14" anywhere gets the larger top padding on the back button.
            if (DeviceInfo.Model.ToLower().Contains("iphone")
                 && (DeviceInfo.Model.ToLower().Contains("10")
                 || DeviceInfo.Model.ToLower().Contains("11")
                 || DeviceInfo.Model.ToLower().Contains("12")
                 || DeviceInfo.Model.ToLower().Contains("13")|| DeviceInfo.Model.ToLower().Contains("14")))
            {
                btnVolver.Padding = new Thickness(10, 80, 10, 15);
            }

            // The underline views under both entries are visible only on iOS.
            lineaContraseña2.IsVisible = Device.RuntimePlatform == Device.iOS;
            lineaContraseña.IsVisible = Device.RuntimePlatform == Device.iOS;


            // Both entries share SetLayoutPosition, so moving focus from one entry to the other
            // slides the layout back and then up again.
            txtContraseña2.Focused += (s, e) => { SetLayoutPosition(true); };
            txtContraseña2.Unfocused += (s, e) => { SetLayoutPosition(false); };

            txtContraseña.Focused += (s, e) => { SetLayoutPosition(true); };
            txtContraseña.Unfocused += (s, e) => { SetLayoutPosition(false); };

            var tap1 = new TapGestureRecognizer();
            tap1.Tapped += async (s, e) =>
            {
                // Checks run in a fixed order (empty key, empty confirmation, mismatch, rules),
                // and only the first failure is reported.
                if (string.IsNullOrEmpty(txtContraseña.Text))
                {
                    await DisplayAlert("Telnevex", "Debe ingresar la nueva clave.", "Aceptar");
                    return;
                } 
                
                if (string.IsNullOrEmpty(txtContraseña2.Text))
                {
                    await DisplayAlert("Telnevex", "Debe ingresar la confirmación de la nueva clave.", "Aceptar");
                    return;
                } 
                
                if (txtContraseña.Text != txtContraseña2.Text)
                {
                    await DisplayAlert("Telnevex", "La clave y confirmación de la clave deben ser iguales.", "Aceptar");
                    return;
                }

                if (!IsValidPassword(txtContraseña.Text))
                {
                    await DisplayAlert("Telnevex", "La clave debe cumplir con las condiciones indicadas en pantalla.", "Aceptar");
                    return;
                }

                try
                {
                    // Every branch below hides this loading dialog before showing its alert.
                    UserDialogs.Instance.ShowLoading("Cargando...");
                    var dic = new Dictionary<string, string>(){
                        { "new_password",txtContraseña.Text}
                    };
                    // Posts a dictionary with the single key new_password, authenticated by
                    // App.Token.
                    var data = await RestService.CallRest_(RestURL.passwordURI, App.Token, string.Empty, string.Empty, "POST", dic);

                    // Takes the first element of the reply list, so an empty list throws and lands
                    // in the catch block.
                    var usuario = JsonConvert.DeserializeObject<List<root_login>>(data)[0];

                    // Success is a record_status of "a" in either case; any other value leaves the
                    // user on this page.
                    if (usuario.user.record_status.ToLower() == "a")
                    {
                        UserDialogs.Instance.HideLoading();
                        await DisplayAlert("Telnevex", "La nueva clave se generó correctamente.", "Aceptar");
                        await Navigation.PopAsync();
                    }
                    else
                    {
                        UserDialogs.Instance.HideLoading();
                        await DisplayAlert("Telnevex", "Ocurrió un error al grabar la nueva clave.", "Aceptar");
                    }
                }
                catch (Exception ex)
                {
                    // Network, parsing and null-member failures all show the same message as a
                    // rejected save.
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert("Telnevex", "Ocurrió un error al grabar la nueva clave.", "Aceptar");
                    Console.WriteLine(ex.Message);
                }
            };
            btnAceptar.GestureRecognizers.Add(tap1);

            var tap2 = new TapGestureRecognizer();
            tap2.Tapped += async (s, e) =>
            {
                await Navigation.PopAsync();
            };
            btnVolver.GestureRecognizers.Add(tap2);
        }

        private void SetLayoutPosition(bool onFocus)
        {
            if (onFocus)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    // iOS only: the stack moves up 100 and the logo up 130 over 50 ms; unfocus
                    // returns both to 0. The animations are not awaited.
                    stack.TranslateTo(0, -100, 50);
                    logo.TranslateTo(0, -130, 50);
                }
            }
            else
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    stack.TranslateTo(0, 0, 50);
                    logo.TranslateTo(0, 0, 50);
                }
            }


        }

        static bool IsValidPassword(string password)
        {
            // Needs at least 10 characters with one ASCII letter, one digit and one symbol. For
            // example, "abcdefgh1!" passes, while "abcdefghi1" fails for lack of a symbol.
            // Non-ASCII characters count toward the length but match none of the classes.
            return password.Length >= 10
                && password.Any(c => IsLetter(c))
                && password.Any(c => IsDigit(c))
                && password.Any(c => IsSymbol(c));
        }

        static bool IsLetter(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        static bool IsUpperCase(char c)
        {

            return c >= 'A' && c <= 'Z';
        }

        static bool IsSymbol(char c)
        {
            // A symbol is a printable ASCII character from 33 to 126 that is not a letter or
            // digit, so space and accented letters never count.
            return c > ' ' && c < 127 && !IsDigit(c) && !IsLetter(c);
        }
    }
}
