/*
 * Lets the user pick a country and first loads remote configuration into the static App settings.
 * OnAppearing runs InitialSync, which copies each config entry into App or into this page's
 * fields, then shows only the country buttons the config lists and compares the installed version
 * with the published one. The `update` flag set there changes what every country tap does: it
 * opens the store instead of navigating. Otherwise a tap sets App.Pais, rebuilds the REST root and
 * replaces the root page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using System.IO.Compression;
using Newtonsoft.Json;
using Plugin.Connectivity;

namespace Telnevex {
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class CountryPage : CustomPage {
		/// <summary>
		/// Stays false until OnAppearing finds a newer published version; each tap handler checks
		/// it.
		/// </summary>
		private bool update = false;
		/// <summary>
		/// "0.0.0" means the config sent no id 9. OnAppearing turns it into "9.9.9", which forces
		/// the update prompt.
		/// </summary>
		string latestVersion = "0.0.0";
		/// <summary>
		/// Country codes from config id 13; OnAppearing tests them by substring. An empty value
		/// hides every button.
		/// </summary>
		string paises = "";

		public CountryPage () {
			InitializeComponent ();

			if (Device.RuntimePlatform == "iOS" && Device.Idiom == TargetIdiom.Phone) {
				lblSeleccion.FontSize = 22;
				btnArg.HeightRequest = 100;
				btnArg.WidthRequest = 100;
				btnUru.HeightRequest = 100;
				btnUru.WidthRequest = 100;
				btnChi.HeightRequest = 100;
				btnChi.WidthRequest = 100;
			}

            // Matches on substrings of the lower-cased model name, so any iPhone model whose name
            // contains "10" to "14" gets the larger buttons on every platform check.
            if (Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("iphone") && (Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("10") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("11") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("12") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("13") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("14"))){
				btnArg.HeightRequest = 100;
				btnArg.WidthRequest = 100;
				btnUru.HeightRequest = 100;
				btnUru.WidthRequest = 100;
				btnChi.HeightRequest = 100;
				btnChi.WidthRequest = 100;
			}

			var tapRecognizer = new TapGestureRecognizer ();
			tapRecognizer.Tapped += async (s, e) => { 

                if (update) {
                   
                    await DisplayAlert("Telnevex", "Hay una nueva version de la app disponible y para continuar utilizandola debera actualizar.", "Aceptar");
                    await Plugin.LatestVersion.CrossLatestVersion.Current.OpenAppInStore();

                } else {
                    // App.Pais must be set before UpdateRoot so the rebuilt REST root uses the
                    // chosen country.
                    App.Pais = "ar";
                    RestURL.UpdateRoot();

                    // LoginActivo can only be true on iOS (see InitialSync), so Android always
                    // goes to LoginPage.
                    if (Device.RuntimePlatform == "iOS" && App.LoginActivo) {
                        App.Instance.SetRootPage(new PreloginPage());
                    } else {
                        App.Instance.SetRootPage(new LoginPage());
                    }
                }
            };   
			btnArg.GestureRecognizers.Add (tapRecognizer);

			var tapRecognizer2 = new TapGestureRecognizer();
			tapRecognizer2.Tapped += async (s, e) => {

                if (update) {
                    await DisplayAlert("Telnevex", "Hay una nueva versión de la app disponible y deberá actualizar para continuar.", "Aceptar");
                    await Plugin.LatestVersion.CrossLatestVersion.Current.OpenAppInStore();

                } else {
                    App.Pais = "cl";
                    RestURL.UpdateRoot();

                    if (Device.RuntimePlatform == "iOS" && App.LoginActivo) {
                        App.Instance.SetRootPage(new PreloginPage());
                    } else {
                        App.Instance.SetRootPage(new LoginPage());
                    }
                }
            };
			btnChi.GestureRecognizers.Add(tapRecognizer2);

            var tapRecognizer3 = new TapGestureRecognizer();
            tapRecognizer3.Tapped += async (s, e) => {

                if (update) {
                    await DisplayAlert("Telnevex", "Hay una nueva versión de la app disponible y deberá actualizar para continuar.", "Aceptar");
                    await Plugin.LatestVersion.CrossLatestVersion.Current.OpenAppInStore();

                } else {
                    App.Pais = "uy";
                    RestURL.UpdateRoot();

                    if (Device.RuntimePlatform == "iOS" && App.LoginActivo) {
                        App.Instance.SetRootPage(new PreloginPage());
                    } else {
                        App.Instance.SetRootPage(new LoginPage());
                    }
                }
            };
            btnUru.GestureRecognizers.Add(tapRecognizer3);

            // The logo is square at width/2.3 of the screen, e.g. 360 gives about 156.5.
            logo.WidthRequest = App.ScreenWidth / 2.3;
            logo.HeightRequest = App.ScreenWidth / 2.3;

            int altura = Device.Idiom == TargetIdiom.Tablet ? 70 : 100;
            // The top margin is a fifth of the screen height minus a fixed offset, e.g. 800 / 5 -
            // 100 = 60 on a phone.
            logo.Margin = new Thickness(0, App.ScreenHeight / 5 - altura, 0, 0);
        }

		protected async override void OnAppearing() {
			base.OnAppearing();

			UserDialogs.Instance.ShowLoading("Cargando...");
			var answer = await InitialSync();
			UserDialogs.Instance.HideLoading();

            // Substring test: "ar,uy" shows Argentina and Uruguay and hides Chile.
            btnArg.IsVisible = paises.ToLower().Contains("ar") ? true : false;
            btnUru.IsVisible = paises.ToLower().Contains("uy") ? true : false;
            btnChi.IsVisible = paises.ToLower().Contains("cl") ? true : false;

            // A hidden button's column gets zero star width, so the visible ones share the row
            // equally.
            colArg.Width = btnArg.IsVisible ? new GridLength(3, GridUnitType.Star) : new GridLength(0, GridUnitType.Star);
            colChi.Width = btnChi.IsVisible ? new GridLength(3, GridUnitType.Star) : new GridLength(0, GridUnitType.Star);
            colUru.Width = btnUru.IsVisible ? new GridLength(3, GridUnitType.Star) : new GridLength(0, GridUnitType.Star);

            string appVersion = Plugin.LatestVersion.CrossLatestVersion.Current.InstalledVersionNumber;
			if (latestVersion == "0.0.0")
				latestVersion = "9.9.9";
			// The versions are compared part by part as numbers, so "1.10.0" is newer than "1.9.0".
			if (new Version(latestVersion).CompareTo(new Version(appVersion)) > 0) {
				update = true;
				var answer2 = await DisplayAlert ("Telnevex", "Hay una nueva version de la app disponible y para continuar utilizandola debera actualizar. Desea actualizar ahora?", "Si", "No");

				if (answer2) {
					// `update` stays true whether or not the user opens the store, so later taps
					// still block navigation.
					await Plugin.LatestVersion.CrossLatestVersion.Current.OpenAppInStore();
				}
			}
		}

		/// <summary>
		/// Returns false on any exception; configs read before the failure stay applied and later
		/// ones are skipped.
		/// </summary>
		private async Task<bool> InitialSync () {
			try {
				if (CrossConnectivity.Current.IsConnected) {
					// The config request is made with country "ar"; the tap handlers later
					// overwrite App.Pais.
					App.Pais = "ar";
					string rest = await RestService.CallRest_ (RestURL.configURI_, App.Token, string.Empty, "config", "GET", null);

					// If the reply deserializes to null, the foreach throws and the catch returns
					// false.
					var configs = JsonConvert.DeserializeObject<List<config>>(rest);

					foreach (config config in configs) {
						// Ids with no case here, such as 6, are ignored.
						switch (config.id) {
							case 1:
								// Ids 1 to 3 are on only when the value isn't "0" and the platform
								// is iOS, so on Android they are always off.
								App.MenuBarraActivo = config.valor != "0" && Device.RuntimePlatform == "iOS" ? true : false;
								break;
							case 2:
								App.MenuActivo = config.valor != "0" && Device.RuntimePlatform == "iOS" ? true : false;
								break;
							case 3:
								App.LoginActivo = config.valor != "0" && Device.RuntimePlatform == "iOS" ? true : false;
								break;
							case 4:
								App.UrlRoot = config.valor;
								break;
							case 5:
								App.UrlServiceRoot = config.valor;
								break;
							case 7:
								App.FotoExito = config.valor;
								break;
							case 8:
								// A non-numeric value makes Convert.ToInt16 throw, which ends the
								// sync through the catch.
								App.Novedades = Convert.ToInt16(config.valor);
								break;
							case 9:
								latestVersion = config.valor;
								break;
                            case 10:
                                App.Exhibidores = config.valor;
                                break;
                            case 11:
                                App.Packs = config.valor;
                                break;
                            case 12:
                                App.Lanzamientos = config.valor;
                                break;
                             case 13:
                                paises = config.valor;
                                break;
						}
					}

					// Rebuilds the REST root after ids 4 and 5 may have changed the URL settings.
					RestURL.UpdateRoot();

					if (App.UrlRoot == string.Empty) {
						App.UrlRoot = "";
						RestURL.UpdateRoot();
					}

		    	} else {
					// Without a connection, the root falls back to a fixed address. `paises` stays
					// empty, so every country button is hidden.
					App.UrlRoot = "http://files.example/pim";
					RestURL.UpdateRoot();
				}

				return true;

			} catch (Exception ex) {
				Console.WriteLine (ex.Message);
				return false;
			}
		}
	}

	/// <summary>
	/// SQLite table row with an auto-incremented key and a version string.
	/// </summary>
	public class db {
		[SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int id { get; set; }
        public string version { get; set; }
    }
}
