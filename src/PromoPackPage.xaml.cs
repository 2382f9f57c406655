/*
 * Shows a grid of pack promotions from the local database, with a header that opens the side menu,
 * goes back, or searches the catalogue. Each promotion fills one content row (business, name,
 * channel and an eye icon that opens its PDF online) followed by a separator row. Search matches
 * are not shown here: they are wrapped in a MainPageCatalogo and sent with the "refresh" message,
 * which LeftMenuPage pushes onto the detail stack. The constructor logs an analytics event,
 * adjusts the header, wires the taps and then builds the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Acr.UserDialogs;
using Telnevex.Interfaces;
using Plugin.Connectivity;

namespace Telnevex
{
    public partial class PromoPackPage : CustomPage
    {
        public PromoPackPage()
        {
            InitializeComponent();

            // The event name and category both use the uppercased App.Pais, so App.Pais must be
            // set before this page is built.
            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Promos y Packs");

            // This is a substring test on the lowercased model name, so "iphone 12 pro" matches
            // through "12". Matching models get 25-unit header icons and 30 units of top padding.
            if (Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("iphone") && (Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("10") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("11") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("12") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("13") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("14")))
            {
                imgAtras.HeightRequest = 25;
                imgAtras.WidthRequest = 25;
                btnSearch.HeightRequest = 25;
                btnSearch.WidthRequest = 25;
                gridHeader.Padding = new Thickness(5, 30, 5, 0);
            }
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (sender, e) =>
            {
                // Opens the drawer of the shared App.menu shell, not a drawer owned by this page.
                App.menu.IsPresented = true;
            };
            imgMenu.GestureRecognizers.Add(tapGestureRecognizer);
            
            var tapGestureRecognizer2 = new TapGestureRecognizer();
            tapGestureRecognizer2.Tapped += async (s, e) =>
            {
                await Navigation.PopAsync();
            };
            
            btnBack.GestureRecognizers.Add(tapGestureRecognizer2);


            var tapGestureRecognizerBuscar = new TapGestureRecognizer();
            tapGestureRecognizerBuscar.Tapped += async (s, e) =>
            {
                var result = await UserDialogs.Instance.PromptAsync(new PromptConfig()
                {
                    InputType = InputType.Name,
                    OkText = "Buscar",
                    Title = "Ingresa tu búsqueda"
                });
                // A cancelled prompt or blank text does nothing.
                if (result.Ok && !String.IsNullOrWhiteSpace(result.Text))
                {
                    try
                    {
                        // The match is case-insensitive and any one field is enough, with null
                        // fields skipped. For example, "ABC" matches a product whose ean is
                        // "x-abc-1" even if its other three fields are null.
                        List<productos> resultado = App.Database.GetCatalogo().Where(x => (x.ean != null && x.ean.ToLower().Contains(result.Text.ToLower())) || 
                                                                                          (x.nombre != null && x.nombre.ToLower().Contains(result.Text.ToLower())) || 
                                                                                          (x.fert != null && x.fert.ToLower().Contains(result.Text.ToLower())) || 
                                                                                          (x.descripcion != null && x.descripcion.ToLower().Contains(result.Text.ToLower()))).ToList();
                        // The empty case shows a message; a non-empty result list opens in the
                        // catalogue.
                        if (resultado.Count == 0)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "La búsqueda no arrojó ningún resultado.", "Cerrar");
                        }
                        else
                        {
                            // This only opens the catalogue if LeftMenuPage is subscribed, which
                            // holds while the menu page is appearing.
                            MessagingCenter.Send<CustomPage>(new MainPageCatalogo(resultado), "refresh");
                        }
                        
                        UserDialogs.Instance.HideLoading();
                    }
                    catch (Exception ex)
                    {
                        UserDialogs.Instance.HideLoading();
                        // Errors are only written to the console, and the user sees no message.
                        System.Console.WriteLine(ex.Message);
                    }
                }
            };

            btnSearch.GestureRecognizers.Add(tapGestureRecognizerBuscar);
            
            ShowPromos();
        }

        private void ShowPromos()
        {
            List<promocion_pack> packPromotions = App.Database.GetPromocionesPack();
            // i is the grid row. Each promotion uses two rows: the first item gets content in row
            // 1 and its separator in row 2, and the second gets rows 3 and 4. Row 0 is not filled
            // here.
            int i = 0;
            foreach (promocion_pack item in packPromotions)
            {
                i++;
                gridPacks.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // The three text columns, 0 to 2, share one style, with font size 12 on phones and
                // 18 otherwise.
                gridPacks.Children.Add(new CustomLabel() { Text = item.negocio, TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Start, VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, LineBreakMode = LineBreakMode.WordWrap, FontFamily = "Montserrat-Light", FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18 }, 0, i);
                gridPacks.Children.Add(new CustomLabel() { Text = item.nombre, TextColor = Color.FromHex("#353A3E"), HorizontalTextAlignment = TextAlignment.Start, VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, LineBreakMode = LineBreakMode.WordWrap, FontFamily = "Montserrat-Light", FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18 }, 1, i);
                gridPacks.Children.Add(new CustomLabel() { Text = item.canal, TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Start, VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, LineBreakMode = LineBreakMode.WordWrap, FontFamily = "Montserrat-Light", FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18 }, 2, i);
                
                TapGestureRecognizer tapPdf = new TapGestureRecognizer();
                // foreach gives each iteration its own item variable, so each icon opens its own
                // promotion's link.
                tapPdf.Tapped += async (s, e) =>
                {
                    try
                    {
                        // Without a connection the user gets a message and no URL is built.
                        if (CrossConnectivity.Current.IsConnected)
                        {
                            Uri pdfUri = null;
                            // Removes the "pim/{Pais}/" prefix and escapes spaces before resolving
                            // against RestURL.packsURI. With Pais "xx", "pim/xx/packs/Pack 1.pdf"
                            // becomes "packs/Pack%201.pdf". If TryCreate fails, pdfUri stays null
                            // and the next line throws into the catch below.
                            Uri.TryCreate(new Uri(RestURL.packsURI), item.link_descarga.Replace("pim/" + App.Pais + "/", string.Empty).Replace(" ", "%20"), out pdfUri);

                            var uriValid = Util.UrlIsValid(pdfUri.ToString());
                            // Only a result of exactly 1 opens the link; any other value shows
                            // "Proximamente.".
                            if (uriValid != 1)
                            {
                                await DisplayAlert("Telnevex", "Proximamente.", "Aceptar");
                                return;
                            }

                            Device.OpenUri(pdfUri);
                        }
                        else
                            await DisplayAlert("Telnevex", "Necesita conexión para esta acción.", "Aceptar");
                    }
                    catch (Exception)
                    {
                        await DisplayAlert("Telnevex", "Ocurrió un error al acceder al pdf.", "Aceptar");
                    }
                };

                // The eye icon sits in a transparent, shadowless frame that takes the tap, placed
                // in column 3, with the icon 15 units high on phones and 25 otherwise.
                Frame frameWithTapGestureImagen = new Frame() { Content = new Image { Source = "ojo.png", HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 15 : 25), HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand }, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, HasShadow = false, BackgroundColor = Color.Transparent };
                frameWithTapGestureImagen.GestureRecognizers.Add(tapPdf);
                gridPacks.Children.Add(frameWithTapGestureImagen, 3, i);
                // This second increment moves i from the content row to the separator row.
                i++;
                gridPacks.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    
                // Left 0 and right 4 make the line span columns 0 to 3, and top i with bottom i+1
                // keep it to the one separator row.
                gridPacks.Children.Add(new BoxView{ HeightRequest = 1, Color = Color.Gray}, 0, 4, i, i +1);
            }

        }
        
        
    }
}
