/*
 * Builds the main menu screen: it logs a screen-view analytics event, adjusts padding and grid
 * rows by device model, platform and app-wide flags, and wires tap recognizers that push the
 * catalog, manuals, coupon and shop pages or pop back. The sync tap checks connectivity, asks for
 * confirmation while showing the last sync time, pings the server with the app token, and on
 * success runs a data sync under a loading dialog before redrawing the carousel. DrawGallery reads
 * the home image list from the local database and feeds it to the carousel. The constructor calls
 * it last, after every layout change.
 */
using Xamarin.Forms;
using Plugin.Connectivity;
using Acr.UserDialogs;
using Telnevex.Interfaces;
using System.Collections.Generic;
using System;
using System.Linq;
using Xamarin.Essentials;
using Plugin.Permissions.Abstractions;

namespace Telnevex
{
    public partial class MenuPage : CustomPage
    {
        public MenuPage()
        {
            InitializeComponent();

            // The event name and its parameter both use the upper-cased country code from
            // App.Pais, so each country logs under its own event name.
            DependencyService.Get<IAnalyticsService>().LogEvent($"event_{App.Pais.ToUpper()}", App.Pais.ToUpper(), $"Pantalla de Menú Principal");


            // Matches models whose lower-cased name contains "iphone" plus any of "10" to "14";
            // for example, a model string "iPhone13,2" matches through "13". Matched devices get
            // extra top padding on the header and bottom padding on the main stack.
            if (DeviceInfo.Model.ToLower().Contains("iphone")
                && (DeviceInfo.Model.ToLower().Contains("10")
                || DeviceInfo.Model.ToLower().Contains("11")
                || DeviceInfo.Model.ToLower().Contains("12")
                || DeviceInfo.Model.ToLower().Contains("13")
                || DeviceInfo.Model.ToLower().Contains("14")
                ))
            {
                stackHeader.Padding = new Thickness(5, 30, 5, 0);
                stackMain.Padding = new Thickness(0, 0, 0, 15);

            }

            // When the success-photo setting does not contain the current country code, the second
            // column collapses to zero width and the manuals frame is hidden, so its tap handler
            // cannot be reached.
            if (!App.FotoExito.ToLower().Contains(App.Pais))
            {

                col2.Width = new GridLength(0, GridUnitType.Star);
                frame2.IsVisible = false;
            }

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                // Opening the app-level menu only sets IsPresented; no page is pushed.
                App.menu.IsPresented = true;
            };
            imgMenu.GestureRecognizers.Add(tapGestureRecognizer);

            var catalogoTapGestureRecognizer = new TapGestureRecognizer();
            catalogoTapGestureRecognizer.Tapped += async (s, e) =>
            {
                await Navigation.PushAsync(new MainPageCatalogo());
            };
            frame1.GestureRecognizers.Add(catalogoTapGestureRecognizer);

            var manualTapGestureRecognizer = new TapGestureRecognizer();
            manualTapGestureRecognizer.Tapped += async (s, e) =>
            {
                await Navigation.PushAsync(new MainPageManuales());
            };
            frame2.GestureRecognizers.Add(manualTapGestureRecognizer);

            var couponTapGestureRecognizer = new TapGestureRecognizer();
            couponTapGestureRecognizer.Tapped += async (s, e) =>
            {
                await Navigation.PushAsync(new CouponPage());
            };
            frame3.GestureRecognizers.Add(couponTapGestureRecognizer);

            var databaseTapGestureRecognizer = new TapGestureRecognizer();
            databaseTapGestureRecognizer.Tapped += async (s, e) =>
            {
                return;
            };
            frame4.GestureRecognizers.Add(databaseTapGestureRecognizer);

            var backTapGestureRecognizer = new TapGestureRecognizer();
            backTapGestureRecognizer.Tapped += async (s, e) =>
            {
                await Navigation.PopAsync();
            };
            btnBack.GestureRecognizers.Add(backTapGestureRecognizer);

            var barraTapGestureRecognizer = new TapGestureRecognizer();
            barraTapGestureRecognizer.Tapped += async (s, e) =>
            {
                return;
            };
            btnBarra.GestureRecognizers.Add(barraTapGestureRecognizer);

            var shopTapGestureRecognizer = new TapGestureRecognizer();
            shopTapGestureRecognizer.Tapped += async (s, e) =>
            {
                await Navigation.PushAsync(new ShopPage());
            }; 
            btnShop.GestureRecognizers.Add(shopTapGestureRecognizer);

           
            var syncTapGestureRecognizer = new TapGestureRecognizer();
            syncTapGestureRecognizer.Tapped += async (s, e) =>
            {
                if (CrossConnectivity.Current.IsConnected)
                {
                    string message = "Se actualizará la información de la APP con las últimas novedades." + Environment.NewLine + Environment.NewLine;
                    // GetUltimaSync is formatted day-first with a 24-hour clock, for example
                    // 05/03/2024 14:07:09.
                    message += "Última actualización: " + App.Database.GetUltimaSync().ToString("dd/MM/yyyy HH:mm:ss") + Environment.NewLine + Environment.NewLine;
                    message += "Tenga en cuenta que este proceso puede demorar unos segundos.";

                    var response = await DisplayAlert("Telnevex", message, "Continuar", "Cancelar");
                    if (response)
                    {
                        // A GET to the ping URI with the stored token acts as a session check
                        // before syncing. An unauthorized reply pops this page instead of syncing.
                        string result  = await RestService.CallRest_(RestURL.pingURI, App.Token, string.Empty, string.Empty, "GET", null);
                        if (Util.IsUnauthorized(result))
                        {
                            await DisplayAlert("Telnevex", "Debe iniciar sesión nuevamente.", "Aceptar");
                            await Navigation.PopAsync();
                        }
                        else
                        {
                            // The loading dialog is disposed when the using block ends, whatever
                            // DataSync returns. The gallery is redrawn only when DataSync returns
                            // true, so a failed sync leaves the old images and shows no message.
                            using (UserDialogs.Instance.Loading("Cargando...", null, null, true))
                            {
                                if (await Util.DataSync(true, false))
                                {
                                    await DisplayAlert("Telnevex", "La actualización finalizó correctamente.", "Aceptar");
                                    DrawGallery();
                                }
                            }
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Aviso", "No posee una conexion de datos activa.", "Aceptar");
                }
               
            };
            btnSync.GestureRecognizers.Add(syncTapGestureRecognizer);


            // These are the default rows: the menu rows take 0.3 and 1 star, and the third menu
            // row and the bottom bar collapse. Star heights are proportional; with the carousel at
            // 0.60, 0.3 and 1 share the grid as 0.6 : 0.3 : 1.
            rowMenu.Height = new GridLength(0.3, GridUnitType.Star);
            rowMenu1.Height = new GridLength(1, GridUnitType.Star);
            rowMenu2.Height = new GridLength(0, GridUnitType.Star);
            rowInferior.Height = 0;

            // The bottom bar row is shown only on iOS and only when App.MenuBarraActivo is set.
            if (App.MenuBarraActivo && Device.RuntimePlatform == "iOS")
            {
                rowInferior.Height = new GridLength(0.08, GridUnitType.Star);
                gridInferior.IsVisible = true;
            }

            // When App.MenuActivo is set on iOS, the menu gets three rows and the coupon and
            // fourth frames become visible.
            if (App.MenuActivo && Device.RuntimePlatform == "iOS")
            {
                // The carousel height set here is replaced when DrawGallery runs at the end of the
                // constructor.
                rowCarrusel.Height = Device.RuntimePlatform == "Android" ? new GridLength(0.52, GridUnitType.Star) : new GridLength(0.5, GridUnitType.Star);
                rowMenu.Height = new GridLength(0.4, GridUnitType.Star);
                rowMenu1.Height = new GridLength(0.5, GridUnitType.Star);
                rowMenu2.Height = new GridLength(0.5, GridUnitType.Star);
                frame3.IsVisible = true;
                frame4.IsVisible = true;

            }

            RestURL.UpdateRoot();

            DrawGallery();
        }

        /// <summary>
        /// Rebuilds the carousel items from scratch on every call, one galeria for each home
        /// record. A record with null image bytes falls back to the bundled "imagen_faltante.jpg".
        /// The stream factory wraps the byte array in a new MemoryStream each time the source is
        /// opened.
        /// </summary>
        private void DrawGallery()
        {
            List<galeria> listItems = new List<galeria>();
            List<home> list = null;

            list = App.Database.GetHomeList(false);

            foreach (home img in list)
            {
                listItems.Add(new galeria() {
                    source = img.imagen != null ? ImageSource.FromStream(() => new System.IO.MemoryStream(img.imagen)) : "imagen_faltante.jpg",
                });

            }

            // Position is reset before ItemsSource is replaced, so after a resync the carousel
            // starts at the first image.
            carouselView.Position = 0;
            carouselView.ItemsSource = listItems;

            // Sets the carousel row to 0.62 star on Android and 0.60 on other platforms. This
            // overrides any earlier height.
            rowCarrusel.Height = Device.RuntimePlatform == "Android" ? new GridLength(0.62, GridUnitType.Star) : new GridLength(0.60, GridUnitType.Star);

        }
    }
}
