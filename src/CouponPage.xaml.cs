/*
 * Builds a coupon screen from local data. The constructor logs an analytics event keyed by the
 * upper-cased App.Pais, wires tap handlers on the header images and fills stackMain with promotion
 * cards. It then decides whether the bottom grid row is shown. The cards come from the two
 * highest-id catalog items, each with its first stored image or a fallback file. The bottom row
 * stays collapsed unless UserId is non-zero and the permissions string read from the database
 * equals "99".
 */
using System;
using Xamarin.Forms;
using System.Linq;
using Telnevex.Interfaces;

namespace Telnevex
{
	public partial class CouponPage : CustomPage
	{
		public CouponPage()
		{
			InitializeComponent();

            DependencyService.Get<IAnalyticsService>().LogEvent($"event_{App.Pais.ToUpper()}", App.Pais.ToUpper(), "Pantalla de Cupones");

			TapGestureRecognizer tap1 = new TapGestureRecognizer();
			tap1.Tapped += async (s, e) => {
				// Popping returns to whichever page pushed this one.
				await Navigation.PopAsync();
				return;
			};
			btnBack.GestureRecognizers.Add(tap1);

			TapGestureRecognizer tap2 = new TapGestureRecognizer();
			tap2.Tapped += async (s, e) => {
				return;
			};
			btnBarra.GestureRecognizers.Add(tap2);

			TapGestureRecognizer tap3 = new TapGestureRecognizer();
			tap3.Tapped += async (s, e) => {
				await Navigation.PushAsync(new ShopPage());
				return;
			};
			btnShop.GestureRecognizers.Add(tap3);

			// Cards are added once, here, and stackMain is never cleared, so each new CouponPage
			// starts with exactly the cards built now.
			CargarPromos();

			// When UserId is 0 the permissions lookup is skipped entirely.
			if (App.UserId == 0)
				rowInferior.Height = 0;
			else {
				rowInferior.Height = 0;
				// Stores the fetched value in shared App state, so other code reading
				// App.UserPermisos sees this refreshed string.
				App.UserPermisos = App.Database.GetPermisos(App.UserId);
				if (App.UserPermisos == "99") {
					// A star height is proportional, so this row's share depends on the weights of
					// the grid's other star rows.
					rowInferior.Height = new GridLength(0.08, GridUnitType.Star);
					gridInferior.IsVisible = true;
				}
			}
		}
		private void CargarPromos()
		{
			// Sorting by id descending before Take keeps the newest two. For ids 3, 7 and 5 the
			// cards are 7 then 5. One item gives one card, and an empty catalog adds none.
			var list = App.Database.GetCatalogo().OrderByDescending(x => x.id).Take(2);
			foreach (var item in list)
			{
				Frame frame = new Frame()
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Margin = new Thickness(5),
					VerticalOptions = LayoutOptions.FillAndExpand,
					BackgroundColor = Color.FromHex("#ffffff"),
					CornerRadius = 5
				};
				var images = App.Database.GetImagenes(item.ean, false);
				// The lambda opens a fresh MemoryStream over the first image's bytes each time the
				// source loads. With no images the bundled fallback file name is used instead.
				Image imgProducto = new Image()
				{
					Source = (images.Count != 0) ? ImageSource.FromStream(() => new System.IO.MemoryStream(images.FirstOrDefault().imagen)) : "imagen_faltante.jpg",
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					VerticalOptions = LayoutOptions.CenterAndExpand
				};
				// The fallback image gets only a width, while stored images get a square box of
				// 200 on phones or 180 otherwise.
				if (images.Count == 0)
				{
					imgProducto.WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 180 : 220);
				}
				else
				{
					imgProducto.WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 200 : 180);
					imgProducto.HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 200 : 180);
				}
				CustomLabel lblDesc = new CustomLabel()
				{
					Text = item.nombre,
					FontSize = (Device.Idiom == TargetIdiom.Phone ? 16 :22),
					FontFamily = "Montserrat-SemiBold",
					TextColor = Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.Center
				};
				// The offer text follows id parity. Id 4 shows the percentage discount, and id 7
				// shows the buy-one offer.
				CustomLabel lblCoupon = new CustomLabel()
				{
					Text = (item.id % 2 == 0) ? "20% de descuento" : "Compras 1, te llevas 2",
					FontSize = (Device.Idiom == TargetIdiom.Phone ? 16 : 22),
					FontFamily = "Montserrat-Light",
					TextColor = Color.FromHex("#a5a5a5"),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalOptions = LayoutOptions.CenterAndExpand,
					VerticalTextAlignment = TextAlignment.Center,
				};
				Image imgBio = new Image()
				{
					WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 60 : 100),
					HorizontalOptions = LayoutOptions.Start
				};
				Image imgBtn = new Image()
				{
					WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 60 : 100),
					HorizontalOptions = LayoutOptions.End,
					Source = "getcupon.png"
				};
				TapGestureRecognizer tap2 = new TapGestureRecognizer();
				tap2.Tapped += async (s, e) => {
					return;
				};
				imgBtn.GestureRecognizers.Add(tap2);
				StackLayout headFlex = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Spacing = 0
				};
				StackLayout stackBannerFlex = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Spacing = 0
				};
				// The right-hand column stacks the image, the offer text and the button. headFlex
				// sets it beside the name and product image.
				stackBannerFlex.Children.Add(imgBio);
				stackBannerFlex.Children.Add(lblCoupon);
				stackBannerFlex.Children.Add(imgBtn);
				headFlex.Children.Add(lblDesc);
				headFlex.Children.Add(imgProducto);
				headFlex.Children.Add(stackBannerFlex);
				frame.Content = headFlex;
				stackMain.Children.Add(frame);
			}
		}   
	}
}
