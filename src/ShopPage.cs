/*
 * Builds a shopping screen in code inside stackMenu: two fixed top rows, a list of database
 * categories that opens under the first row, and, for the chosen category, its products with
 * quantity steppers, running totals and a confirm button. Tapping the first top row resets the
 * totals and inserts the database categories beneath it. Tapping one of those categories stores
 * its id and rebuilds the menu with the products whose categoria matches. Each product's plus and
 * minus handlers change its own counter and the page-wide itemsTotal and precioTotal, then write
 * them to lblItems and lblTotal, which ShowProductos creates beforehand.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Telnevex.Interfaces;
using Acr.UserDialogs;
using System.Threading.Tasks;

namespace Telnevex
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ShopPage : CustomPage
	{
		/// <summary>
		/// Set to the tapped top row's id, which is 1 whenever it is assigned, since only the row
		/// with id 1 reaches that assignment.
		/// </summary>
		long id_categoria;
		/// <summary>
		/// Id of the chosen database category; ShowProductos keeps only the products whose
		/// categoria equals it.
		/// </summary>
		long id_subcategoria;
		int nivel;
		/// <summary>
		/// Units in the cart across all products shown, kept equal to the sum of the per-product
		/// counters because plus and minus change both by one together.
		/// </summary>
		int itemsTotal;
		double precioTotal;

		/// <summary>
		/// Bound to the labels under "DETALLE DE SU PEDIDO"; the product handlers read these fields
		/// at tap time, so they always write to the labels of the latest listing.
		/// </summary>
		CustomLabel lblItems;
		CustomLabel lblTotal;

		public ShopPage()
		{
			InitializeComponent();

			string pais = App.Pais.ToUpper() == "AR" ? "Argentina" : (App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile");

            // Logs one analytics event each time the page is built, with the upper-cased country
            // code as both event suffix and parameter.
            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Compra");

            var tapBack = new TapGestureRecognizer();
			tapBack.Tapped += async (s, e) =>
			{
				await Navigation.PopAsync();
			};
			btnBack.GestureRecognizers.Add(tapBack);

			// The page opens with only the two fixed top rows.
			ShowCategorias();

		}

		/// <summary>
		/// With hijo false, clears stackMenu and adds the two fixed rows. With hijo true, first
		/// rebuilds that base menu through a recursive call, then inserts the database categories
		/// between the two rows.
		/// </summary>
		private void ShowCategorias(Boolean hijo = false)
		{

			List<categoria> categoriaList = new List<categoria>();

			if (hijo)
			{
				// Rebuilding first means repeated taps on the top row replace the open list
				// instead of adding a second copy.
				ShowCategorias();
				categoriaList = App.Database.GetCategorias();
			}
			else
			{
				// Also removes any product list, totals and confirm button left from an earlier
				// selection.
				stackMenu.Children.Clear();
				stackMenu.BackgroundColor = Xamarin.Forms.Color.FromHex("#ffffff");
				categoriaList.Add(new categoria { id = 1, orden = 1, nombre = "SELECCIONE CATEGORÍA", color = "#0f94d9" });
				categoriaList.Add(new categoria { id = 2, orden = 2, nombre = "SELECCIONE PRODUCTO", color = "#0f94d9" });
			}

			// Starts at 1 so the categories go right after "SELECCIONE CATEGORÍA"; with three
			// categories they take indexes 1 to 3 and "SELECCIONE PRODUCTO" moves to index 4.
			int pos = 1;
			foreach (var cat in categoriaList.OrderBy(c => c.orden))
			{
				if (hijo)
				{
					stackMenu.Children.Insert(pos, DrawCategoria(cat, hijo));
				}
				else
				{
					stackMenu.Children.Add(DrawCategoria(cat));
				}
				pos++;
			}

		}

		/// <summary>
		/// Builds one tappable colored row. hijo marks a database category, which gets a left
		/// indent, a smaller corner radius and a visible image; the fixed top rows hide their
		/// image.
		/// </summary>
		private Frame DrawCategoria(categoria cat, Boolean hijo = false)
		{

			var f = new Frame
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Margin = hijo == true ? new Thickness(40, 0, 0, 0) : new Thickness(0),
				Padding = hijo == true ? new Thickness(0, 0, 0, 0) : new Thickness(0),
				HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 50 : 100,
				BackgroundColor = Xamarin.Forms.Color.FromHex(cat.color),
				CornerRadius = hijo == true ? 2 : 3
			};

			var sl = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(20, 5, 20, 5),
				Orientation = StackOrientation.Horizontal,
				Spacing = 20
			};

			// A category without image bytes falls back to the bundled placeholder file.
			sl.Children.Add(new Image { Source = cat.imagen != null ? ImageSource.FromStream(() => new MemoryStream(cat.imagen)) : "logo_faltante.jpg", VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.Start, IsVisible = hijo == true ? true : false });

			sl.Children.Add(new CustomLabel
			{
				FontFamily = "Montserrat-SemiBold",
				TextColor = Xamarin.Forms.Color.FromHex("#ffffff"),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center,
				Text = cat.nombre.ToUpper(),
				FontSize = (Device.Idiom == TargetIdiom.Phone) ? 16 : 24
			});

			sl.Children.Add(new Image { Source = "adelante.png", VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.End, HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 15 : 25 });

			f.Content = sl;

			var tapCategoria = new TapGestureRecognizer();
			// The handler captures cat and hijo, so each row remembers which category it stands
			// for.
			tapCategoria.Tapped += (s, e) =>
			{
				nivel = hijo == true ? 2 : 1;
				if (hijo == false)
				{
					// The second fixed row (id 2) has no action, so tapping it changes only nivel.
					if (cat.id == 1) // Esta seleccionando cat
					{
						// Another subcategory can only be reached through this row, so itemsTotal
						// and precioTotal restart at 0 together with the per-product counters.
						id_subcategoria = 0;
						itemsTotal = 0;
						precioTotal = 0;
						id_categoria = cat.id;
						ShowCategorias(true);
					}
				}
				else
				{
					// Opening the products collapses the category list, because ShowProductos
					// rebuilds the base menu first.
					id_subcategoria = cat.id;
					ShowProductos();
				}

			};
			f.GestureRecognizers.Add(tapCategoria);

			return f;
		}

		/// <summary>
		/// Replaces the menu with the two fixed rows plus, when the chosen category has products, a
		/// header, one row per product, the order totals and the confirm button. With no matching
		/// products, only the two fixed rows remain.
		/// </summary>
		private void ShowProductos()
		{
			ShowCategorias();

			// Loads the whole catalog and filters it in memory by id_subcategoria.
			List<productos> productosList = App.Database.GetCatalogo().Where(p => p.categoria == id_subcategoria).ToList();
			if (productosList.Count > 0)
			{
				var titulo = new StackLayout
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Orientation = StackOrientation.Horizontal

				};

				titulo.Children.Add(new CustomLabel
				{
					FontFamily = "Montserrat-SemiBold",
					TextColor = Xamarin.Forms.Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.Start,
					VerticalTextAlignment = TextAlignment.Center,
					Text = "INDIQUE CANTIDAD PARA SUMAR EL ITEM AL CARRITO",
					FontSize = (Device.Idiom == TargetIdiom.Phone) ? 10 : 18
				});

				titulo.Children.Add(new Image { Source = "carrito.png", HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 12 : 20, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center });
				stackMenu.Children.Add(titulo);
			}

			foreach (var item in productosList)
			{
				stackMenu.Children.Add(DrawProducto(item));
			}

			if (productosList.Count > 0)
			{
				stackMenu.Children.Add(new BoxView { HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 0.5, Color = Color.FromHex("#a5a5a5") });

				stackMenu.Children.Add(new CustomLabel
				{
					FontFamily = "Montserrat-SemiBold",
					TextColor = Xamarin.Forms.Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.Start,
					VerticalTextAlignment = TextAlignment.Center,
					Text = "DETALLE DE SU PEDIDO",
					FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20
				});

				// lblTotal and lblItems are recreated on each product listing and show "0", as the
				// category row has just reset itemsTotal and precioTotal; the plus and minus
				// handlers write to these fields, so they must exist before any product is tapped.
				lblTotal = new CustomLabel
				{
					FontFamily = "Montserrat-SemiBold",
					TextColor = Xamarin.Forms.Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.End,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.End,
					VerticalTextAlignment = TextAlignment.Center,
					Text = "0",
					FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20
				};

				lblItems = new CustomLabel
				{
					FontFamily = "Montserrat-SemiBold",
					TextColor = Xamarin.Forms.Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.End,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.End,
					VerticalTextAlignment = TextAlignment.Center,
					Text = "0",
					FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20
				};

				var item1 = new StackLayout
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Orientation = StackOrientation.Horizontal
				};
				item1.Children.Add(new CustomLabel
				{
					FontFamily = "Montserrat-Light",
					TextColor = Xamarin.Forms.Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.EndAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.End,
					VerticalTextAlignment = TextAlignment.Center,
					Text = "Total items: ",
					FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20
				});
				item1.Children.Add(lblItems);
				stackMenu.Children.Add(item1);

				var item2 = new StackLayout
				{
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Orientation = StackOrientation.Horizontal
				};
				item2.Children.Add(new CustomLabel
				{
					FontFamily = "Montserrat-Light",
					TextColor = Xamarin.Forms.Color.FromHex("#000000"),
					HorizontalOptions = LayoutOptions.EndAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalTextAlignment = TextAlignment.End,
					VerticalTextAlignment = TextAlignment.Center,
					Text = "Total $: ",
					FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20
				});
				item2.Children.Add(lblTotal);
				stackMenu.Children.Add(item2);

				var confirmar = new Image { Margin = new Thickness(10), Source = "confirmar.png", HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 40 : 70, HorizontalOptions = LayoutOptions.Center };
				var tapConfirmar = new TapGestureRecognizer();
				// The confirm handler only reads itemsTotal; it doesn't read the per-product
				// counters.
				tapConfirmar.Tapped += async (s, e) =>
				{

					// Blocks an empty order; a product whose price shows as 0 still counts here
					// once added.
					if (itemsTotal == 0)
					{
						await DisplayAlert("Telnevex", "Debe agregar al carrito por lo menos un producto.", "Aceptar");
						return;
					}

					// The loading dialog stays up for a fixed two seconds; the success alert and
					// the return to the previous page follow.
					UserDialogs.Instance.ShowLoading("Cargando...");
					await Task.Delay(2000);
					UserDialogs.Instance.HideLoading();

					await DisplayAlert("Telnevex", "El pedido fue registrado correctamente.", "Aceptar");
					await Navigation.PopAsync();

				};
				confirmar.GestureRecognizers.Add(tapConfirmar);
				stackMenu.Children.Add(confirmar);
			}
		}

		/// <summary>
		/// Builds one product row: image, then name, weight and price stacked vertically, then a
		/// minus, counter and plus stepper on the right. The returned layout owns its counter,
		/// which starts at 0 on every rebuild.
		/// </summary>
		private StackLayout DrawProducto(productos item)
		{
			var mainSL = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(0, 0, 0, 10)
			};

			var sl2 = new StackLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			var label1 = new CustomLabel
			{
				Text = item.nombre,
				FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
				FontFamily = "Montserrat-Light",
				TextColor = Xamarin.Forms.Color.FromHex("#a5a5a5"),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Start,
			};

			// An empty or null price is shown as "$ 0", so adding such a product raises the item
			// count without changing the total.
			var label2 = new CustomLabel
			{
				Text = "$ " + ((String.IsNullOrEmpty(item.precio) ? "0" : item.precio)),
				FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
				FontFamily = "Montserrat-Light",
				TextColor = Xamarin.Forms.Color.FromHex("#a5a5a5"),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Start,
			};
			var label3 = new CustomLabel
			{
				Text = item.gramaje,
				FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
				FontFamily = "Montserrat-Light",
				TextColor = Xamarin.Forms.Color.FromHex("#a5a5a5"),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Start,
			};

			// Images are looked up by the product's ean, and only the first image found is shown.
			var imagenList = App.Database.GetImagenes(item.ean);
			var image = new Image
			{
				Source = (imagenList.Count == 0) ? "imagen_faltante.jpg" : ImageSource.FromStream(() => new MemoryStream(imagenList.FirstOrDefault().imagen)),
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center
			};

			// Both branches use the same width; AspectFit is set only when a real image is
			// present.
			if (imagenList.Count == 0)
			{
				image.WidthRequest = (Device.Idiom == TargetIdiom.Phone) ? 80 : 130;
			}
			else
			{
				image.WidthRequest = (Device.Idiom == TargetIdiom.Phone) ? 80 : 130;
				image.Aspect = Aspect.AspectFit;
			}
			var sl3 = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(0),
				Spacing = 0
			};

			var sl4 = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};

			var menos = new Image { Margin = new Thickness(10), Source = "menos.png", HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 20 : 35 };
			var mas = new Image { Margin = new Thickness(10), Source = "mas.png", HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 20 : 35 };
			// Holds this product's quantity as text; the stepper handlers parse it back on every
			// tap, so it must hold only digits.
			var label4 = new CustomLabel
			{
				Text = "0",
				FontSize = (Device.Idiom == TargetIdiom.Phone) ? 15 : 21,
				FontFamily = "Montserrat-Bold",
				TextColor = Xamarin.Forms.Color.FromHex("#000000"),
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				WidthRequest = (Device.Idiom == TargetIdiom.Phone) ? 30 : 60
			};

			var tapMas = new TapGestureRecognizer();
			tapMas.Tapped += (s, e) =>
			{
				// The counter is parsed as a short, so it is limited to the Int16 range.
				short numero = Convert.ToInt16(label4.Text);
				numero++;
				itemsTotal++;
				// The unit price is read back from label2's display text, so label2 must keep the
				// "$ <number>" format; the number may have decimals and thousands separators of
				// the device's culture. Example: "$ 150" adds 150 to precioTotal.
				precioTotal = precioTotal + Convert.ToDouble(label2.Text.Replace("$", "").Trim());
				label4.Text = numero.ToString();

				lblItems.Text = itemsTotal.ToString();
				// "N2" formats with two decimals in the device culture, for example 150 + 150
				// shows as 300.00 with an English culture.
				lblTotal.Text = precioTotal.ToString("N2");
			};
			mas.GestureRecognizers.Add(tapMas);

			var tapMenos = new TapGestureRecognizer();
			// Mirrors the plus handler in reverse.
			tapMenos.Tapped += (s, e) =>
			{
				short numero = Convert.ToInt16(label4.Text);
				// Only a counter above zero is lowered, so a product and the totals never go below
				// zero through this button; at zero a tap leaves everything as it is.
				if (numero > 0)
				{
					numero--;
					itemsTotal--;
					precioTotal = precioTotal - Convert.ToDouble(label2.Text.Replace("$", "").Trim());
					lblItems.Text = itemsTotal.ToString();
					lblTotal.Text = precioTotal.ToString("N2");
				}
				label4.Text = numero.ToString();
			};
			menos.GestureRecognizers.Add(tapMenos);

			sl4.Children.Add(menos);
			sl4.Children.Add(label4);
			sl4.Children.Add(mas);

			sl2.Children.Add(label1);
			sl2.Children.Add(label3);
			// The price label is added last, so it appears below the name and the weight.
			sl2.Children.Add(label2);

			sl3.Children.Add(image);
			sl3.Children.Add(sl2);
			sl3.Children.Add(sl4);

			mainSL.Children.Add(sl3);
			return mainSL;
		}
	}
}
