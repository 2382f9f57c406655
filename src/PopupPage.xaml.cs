/*
 * Shows one popup whose contents depend on which constructor is used. The options are a scrolling
 * panel of four product text fields, a web page loaded from a url, an HTML table of competitor
 * price differences read from App.Database, or a pinch-and-pan image downloaded by ean. Each
 * constructor calls InitializeComponent first, because that creates layoutPopup, layoutMain,
 * layoutClose and webView, which the rest of the body fills or hides. Each constructor also logs
 * an analytics event. The static isOpen flag is set true in every constructor and cleared on every
 * close path before the page is popped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telnevex.Interfaces;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Telnevex
{
	public partial class PopupPage : Rg.Plugins.Popup.Pages.PopupPage
	{
		/// <summary>
		/// Holds the zoom container that the two image constructors build inside their main-thread
		/// callback. The text constructor declares a local of the same name, which shadows this
		/// field and leaves it null.
		/// </summary>
		PinchAndPanContainer content;
        /// <summary>
        /// Static, so one flag is shared by every PopupPage instance: each constructor sets it and
        /// each close handler clears it.
        /// </summary>
        public static bool isOpen = false;
		/// <summary>
		/// Clears isOpen first; the base result then decides whether the back press closes the
		/// popup, and the flag is false either way.
		/// </summary>
		protected override bool OnBackButtonPressed()
        {
            isOpen = false;
            // Return true if you don't want to close this popup page when a back button is pressed
            return base.OnBackButtonPressed();
        }

        // Invoked when background is clicked
        protected override bool OnBackgroundClicked()
        {
            isOpen = false;
            // Return false if you don't want to close this popup page when a background of the popup page is clicked
            return base.OnBackgroundClicked();
        }

        /// <summary>
        /// Builds a text panel from four strings, each shown under a bold heading; a null or empty
        /// value gives an empty label under its heading. The Cerrar button added below the scroll
        /// is the in-popup way to close here.
        /// </summary>
        public PopupPage(string titulo, string descripcion, string nutri, string keywords)
        {
            InitializeComponent();
            isOpen = true;

			string pais = App.Pais.ToUpper() == "AR" ? "Argentina" : App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile";

			// The event name joins event_ with the uppercase country code. For example, Pais "uy"
			// logs event_UY with parameter UY and this screen's label.
			DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Argumentos");

			TapGestureRecognizer gestoClose = new TapGestureRecognizer();
			gestoClose.Tapped += (s, e) =>
			{
				isOpen = false;
				PopupNavigation.Instance.PopAsync();
			};

			// Hiding the close strip and web view leaves the scroll and button added to layoutMain
			// as the visible content. The padding insets the popup area by 40 on the sides and 60
			// top and bottom.
			layoutClose.IsVisible = false;
			webView.IsVisible = false;
			this.layoutPopup.Padding = new Thickness(40, 60, 40, 60);

			var scroll = new ScrollView
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
			};

			var content = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(50)
			};

			// Only control construction is guarded. A throw before the final two Adds leaves
			// layoutMain without the scroll and button. The alert is not awaited, because a
			// constructor cannot await.
			try
			{
				// The header is 16 on phones and 22 on other idioms; every heading and value below
				// uses 12 and 18 instead.
				var lbldatoecommerce = new CustomLabel
				{
					Text = "Datos e-commerce",
					FontSize = Device.Idiom == TargetIdiom.Phone ? 16 : 22,
					FontFamily = "Montserrat-SemiBold",
					TextColor = Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.Center,
					HorizontalTextAlignment = TextAlignment.Center,
					Padding = new Thickness(0, 0, 0, 10)
				};

				var lddtitulo = new CustomLabel
				{
					Text = "Título",
					FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18,
					FontFamily = "Montserrat-SemiBold",
					TextColor = Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.Start,
					HorizontalTextAlignment = TextAlignment.Start,
				};

				var lbltitulo = new CustomLabel
				{
					Text = titulo,
					FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18,
					FontFamily = "Montserrat-Light",
					TextColor = Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.Start,
					HorizontalTextAlignment = TextAlignment.Start,
				};

				// Each heading/value pair gets its own vertical stack with 15 units of bottom
				// padding, which spaces the four sections apart.
				var stkTitulos = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					Padding = new Thickness(0, 0, 0, 15)
				};

				stkTitulos.Children.Add(lddtitulo);
				stkTitulos.Children.Add(lbltitulo);

				var ldddescripcion = new CustomLabel
				{
					Text = "Descripción",
					FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18,
					FontFamily = "Montserrat-SemiBold",
					TextColor = Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.Start,
					HorizontalTextAlignment = TextAlignment.Start,
				};

				var lbldescripcion = new CustomLabel
				{
					Text = descripcion,
					FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18,
					FontFamily = "Montserrat-Light",
					TextColor = Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.Start,
					HorizontalTextAlignment = TextAlignment.Start,
				};

				var stkDescripcion = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					Padding = new Thickness(0, 0, 0, 15)
				};

				stkDescripcion.Children.Add(ldddescripcion);
				stkDescripcion.Children.Add(lbldescripcion);

				var lddnutricional = new CustomLabel
				{
					Text = "Información Nutricional",
					FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18,
					FontFamily = "Montserrat-SemiBold",
					TextColor = Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.Start,
					HorizontalTextAlignment = TextAlignment.Start,
				};

				var lblnutri = new CustomLabel
				{
					Text = nutri,
					FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18,
					FontFamily = "Montserrat-Light",
					TextColor = Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.Start,
					HorizontalTextAlignment = TextAlignment.Start,
				};

				var stkInformacion = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					Padding = new Thickness(0, 0, 0, 15)
				};

				stkInformacion.Children.Add(lddnutricional);
				stkInformacion.Children.Add(lblnutri);

				var lddkeywords = new CustomLabel
				{
					Text = "Keywords",
					FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18,
					FontFamily = "Montserrat-SemiBold",
					TextColor = Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.Start,
					HorizontalTextAlignment = TextAlignment.Start,
				};

				var lblkeywords = new CustomLabel
				{
					Text = keywords,
					FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18,
					FontFamily = "Montserrat-Light",
					TextColor = Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.Start,
					HorizontalTextAlignment = TextAlignment.Start,
				};

				var stkKeywords = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					Padding = new Thickness(0, 0, 0, 15)
				};

				stkKeywords.Children.Add(lddkeywords);
				stkKeywords.Children.Add(lblkeywords);

				// The order of these Adds fixes the on-screen order: header, then the title,
				// description, nutrition and keywords sections.
				content.Children.Add(lbldatoecommerce);
				content.Children.Add(stkTitulos);
				content.Children.Add(stkDescripcion);
				content.Children.Add(stkInformacion);
				content.Children.Add(stkKeywords);

				var button = new Button
				{
					Text = "Cerrar",
					FontSize = Device.Idiom == TargetIdiom.Phone ? 12 : 18,
					FontFamily = "Montserrat-SemiBold",
					TextColor = Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.CenterAndExpand,
				};

				button.Clicked += Close_Clicked;

				// Only the text stack scrolls. The button is added to layoutMain after the scroll,
				// so it stays below the scrolled area.
				scroll.Content = content;

				this.layoutMain.Children.Add(scroll);
				this.layoutMain.Children.Add(button);
			}
			catch (Exception ex)
			{
                DisplayAlert("Telnevex", "No se pudo descargar la imagen, por favor verifique su conexión e intente nuevamente.", "Aceptar");
			}
		}

		/// <summary>
		/// Handler for the Cerrar button. Like the tap handlers, it clears isOpen before popping
		/// and does not await the pop.
		/// </summary>
		void Close_Clicked(object sender, EventArgs e)
		{
            isOpen = false;
			PopupNavigation.Instance.PopAsync();
		}

		/// <summary>
		/// Loads a url into the XAML web view and keeps the close strip with its tap-to-close
		/// gesture.
		/// </summary>
		public PopupPage(string url)
        {
            InitializeComponent();
            isOpen = true;

			string pais = App.Pais.ToUpper() == "AR" ? "Argentina" : App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile";

			DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Argumentos");

			TapGestureRecognizer gestoClose = new TapGestureRecognizer();
            gestoClose.Tapped += (s, e) =>
            {
                isOpen = false;
                PopupNavigation.Instance.PopAsync();
            };
            // Tapping the close strip runs the handler above, which clears the flag and pops the
            // popup.
            this.layoutClose.GestureRecognizers.Add(gestoClose);

            // The string converts implicitly to a url web view source, so the page loads from the
            // given address.
            webView.Source = url; 
        }

        /// <summary>
        /// Shows competitor price references for one ean as an HTML table in the web view, inset 20
        /// on the sides and 80 top and bottom.
        /// </summary>
        public PopupPage(int id, string ean)
        {
            InitializeComponent();
            isOpen = true;

            string pais = App.Pais.ToUpper() == "AR" ? "Argentina" : App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile";

			// Logs the same event name as the other constructors, with this screen's own label.
			DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Precios competencia");

			this.layoutPopup.Padding = new Thickness(20, 80, 20, 80);
            
            TapGestureRecognizer gestoClose = new TapGestureRecognizer();
            gestoClose.Tapped += (s, e) =>
            {
                isOpen = false;
                PopupNavigation.Instance.PopAsync();
            };
            this.layoutClose.GestureRecognizers.Add(gestoClose);


            // Each competitor row becomes one table row of nombre_competencia and precio_dif. An
            // empty list leaves only the grey Producto/% header row.
            List<producto_competencia> lComp = App.Database.GetCompetencia(ean);
            // The head pulls the Montserrat stylesheet from Google Fonts. The string is built by
            // appending, so the head, rows and closing tags must stay in this sequence.
            string htmlSource = "<head><link href='https://fonts.googleapis.com/css?family=Montserrat' rel='stylesheet'><style>body { font-family: 'Montserrat'; font-size: 12px; }</style></head><body><h2 align='center'>REFERENCIA DE PRECIOS</h2><table style='width: 100%;' border='1'><tr style='background-color: #d2d2d2;'><td align='center'>Producto</td><td align='center'>%</td></tr>";

            foreach (producto_competencia l in lComp)
            {
                htmlSource += "<tr><td align='center'>" + l.nombre_competencia + "</td><td align='center'>" + l.precio_dif + "</td></tr>";
            }

            htmlSource += "</table></body>";

            // The finished HTML string is given to the web view as is, with no base url set.
            HtmlWebViewSource htmlWebViewSource = new HtmlWebViewSource();

            htmlWebViewSource.Html = htmlSource;

            webView.Source = htmlWebViewSource;
        }


        /// <summary>
        /// Shows a zoomable product image. The popup opens at once with only the close strip, and
        /// the image appears in layoutMain once the download finishes.
        /// </summary>
        public PopupPage(productos item, string ean, string url = "")
        {
            InitializeComponent();
            isOpen = true;

            string pais = App.Pais.ToUpper() == "AR" ? "Argentina" : App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile";

			DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Zoom Imagen");

			TapGestureRecognizer gestoClose = new TapGestureRecognizer();
            gestoClose.Tapped += (s, e) =>
            {
                isOpen = false;
                PopupNavigation.Instance.PopAsync();
            };
            this.layoutClose.GestureRecognizers.Add(gestoClose);

            // The web view is hidden and the padding is cut to 20 on all sides, so the image gets
            // most of the popup.
            webView.IsVisible = false;
            this.layoutPopup.Padding = new Thickness(20, 20, 20, 20);

            var scroll = new ScrollView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            var container = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // The image is downloaded off the main thread, which stays free meanwhile; the
            // popup shows it when it arrives.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                { 
                    // An empty url falls back to the zoom endpoint plus ean and .jpg; ean 7791234
                    // gives productosZoomURI followed by 7791234.jpg. A url passed by the caller
                    // is used unchanged.
                    if (url == "")
                        url = RestURL.productosZoomURI + "" + ean + ".jpg";

                    // The second argument is passed through to Util.DownloadImage unchanged.
                    byte[] imageRawData = await Task.Run(() => Util.DownloadImage(url, 5));

                    // On null nothing is added to layoutMain, leaving only the close area and the
                    // alert.
                    if(imageRawData == null)
                    {
                        await DisplayAlert("Telnevex", "Imagen no disponible.", "Aceptar");

                        return;
                    }

                    // Requests a 400 by 400 box, and AspectFit keeps the picture's proportions
                    // inside it. The stream lambda creates a new MemoryStream over the same bytes
                    // each time the source is read.
                    var image = new Image()
                    {
                        Source = imageRawData != null ? ImageSource.FromStream(() => new System.IO.MemoryStream(imageRawData)) : null,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Aspect = Aspect.AspectFit,
                        WidthRequest = 400,
                        HeightRequest = 400,
                    };

                    // On Android the scroll view is disabled and made input-transparent, so
                    // touches pass through to the pinch-and-pan container instead of being taken
                    // by scrolling.
                    if (Device.RuntimePlatform == "Android")
                    {
                        scroll.IsEnabled = false;
                        scroll.InputTransparent = true;
                    }

                    // Stored in the field rather than a local, so the page keeps a reference to
                    // the zoom container after the callback ends.
                    content = new PinchAndPanContainer
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Content = image
                    };

                    container.Children.Add(content);

                    // Called only after the container has been added to its parent stack.
                    content.UpdateScale(1.01);

                    scroll.Content = container;

                    // The scroll joins layoutMain only here. During the download, and after a null
                    // result or a failure, this constructor adds nothing to layoutMain.
                    this.layoutMain.Children.Add(scroll);
                }
                catch (Exception ex)
                {
                    // Any throw while building the url, downloading or creating the views lands
                    // here. The popup stays open, with the close strip as the way out.
                    await DisplayAlert("Telnevex", "No se pudo descargar la imagen, por favor verifique su conexión e intente nuevamente.", "Aceptar");
                }
            });
        }

        /// <summary>
        /// Same flow as the product image constructor, for an exhibidor. The fallback url also uses
        /// the product zoom endpoint with the ean, and the image appears once downloaded.
        /// </summary>
        public PopupPage(exhibidor item, string ean, string url = "")
        {
            InitializeComponent();
            isOpen = true;

            string pais = App.Pais.ToUpper() == "AR" ? "Argentina" : App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile";

			DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Zoom Imagen");

			TapGestureRecognizer gestoClose = new TapGestureRecognizer();
            gestoClose.Tapped += (s, e) =>
            {
                isOpen = false;
                PopupNavigation.Instance.PopAsync();
            };
            this.layoutClose.GestureRecognizers.Add(gestoClose);

            webView.IsVisible = false;
            this.layoutPopup.Padding = new Thickness(20, 20, 20, 20);

            var scroll = new ScrollView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                 VerticalOptions = LayoutOptions.FillAndExpand,
            };

            var container = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            // The image is downloaded off the main thread, which stays free meanwhile; the
            // popup shows it when it arrives.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    if (url == "")
                        url = RestURL.productosZoomURI + "" + ean + ".jpg";

                    // Util.DownloadImage runs on the thread pool; the await resumes on the main
                    // thread before the null check and view building.
                    byte[] imageRawData = await Task.Run(() => Util.DownloadImage(url, 5));

                    // A null result shows the unavailable alert and ends the callback without
                    // adding anything to the page.
                    if (imageRawData == null)
                    {
                        await DisplayAlert("Telnevex", "Imagen no disponible.", "Aceptar");

                        return;
                    }

                    var image = new Image()
                    {
                        Source = imageRawData != null ? ImageSource.FromStream(() => new System.IO.MemoryStream(imageRawData)) : null,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Aspect = Aspect.AspectFit,
                        WidthRequest = 400,
                        HeightRequest = 400,
                    };

                    // As in the product constructor, on Android the scroll view stops taking
                    // touches so pinch and pan reach the container.
                    if (Device.RuntimePlatform == "Android")
                    {
                        scroll.IsEnabled = false;
                        scroll.InputTransparent = true;
                    }

                    content = new PinchAndPanContainer
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Content = image
                    };

                    container.Children.Add(content);

                    content.UpdateScale(1.01);

                    scroll.Content = container;

                    // The image becomes visible only when this Add runs, after the download has
                    // succeeded.
                    this.layoutMain.Children.Add(scroll);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Telnevex", "No se pudo descargar la imagen, por favor verifique su conexión e intente nuevamente.", "Aceptar");
                }
            });
        }
    }
}
