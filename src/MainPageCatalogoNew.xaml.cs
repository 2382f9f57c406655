/*
 * Drives a catalog screen where the user moves from category tiles to brand tiles, then to
 * subcategories, and finally to product cards. Everything is drawn in code into stackMenu and
 * stackHeader. The fields id_categoria, id_marca, id_subcategoria and nivel hold the current
 * position. Tap handlers set them and then call ShowCategorias, ShowMarcas or ShowProductos, which
 * clear and rebuild the view, while the back button walks nivel down one step. A search prompt
 * filters the local catalog into product cards, and two extra constructors open straight on a
 * given list or product. DrawProducto builds each card, whose labels, buttons and popups change
 * with App.Pais.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Acr.UserDialogs;
using Telnevex.Interfaces;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.Connectivity;
using Rg.Plugins.Popup.Extensions;

namespace Telnevex
{
	public partial class MainPageCatalogoNew : CustomPage
    {
        /// <summary>
        /// Brand tiles drawn by DrawMarcas. ShowMarcas fills this only while id_marca is 0, with
        /// the distinct brands of the current category ordered by orden. It reuses the list
        /// unchanged when a brand is tapped, so the grid keeps the same tiles and only gains the
        /// subcategory row.
        /// </summary>
        List<marca> marcas;
        /// <summary>
        /// Selected category id, set by a category tile tap. It filters brands, subcategories and
        /// products. The back handlers never clear it, but ShowCategorias does not read it, and the
        /// next category tap overwrites it.
        /// </summary>
        long id_categoria = 0;
        /// <summary>
        /// Selected brand id, with 0 meaning none. ShowMarcas branches on it: 0 builds the brand
        /// list, and any other value looks up that brand's subcategories. DrawMarcas also compares
        /// each tile's id with it to decide where the subcategory row goes.
        /// </summary>
        long id_marca = 0;
        /// <summary>
        /// Selected subcategory id. An entry tap in AgregarSubcategorias sets it, and so does
        /// ShowMarcas when a brand has a single subcategory. ShowProductos uses it to filter
        /// products when no list is passed.
        /// </summary>
        long id_subcategoria = 0;
        /// <summary>
        /// Navigation depth read by the back button. 0 leaves the page, 1 returns from brands to
        /// categories, and 2 returns from subcategories or products to the plain brand grid.
        /// Category taps and DrawMarcas set it; ShowProductos leaves it alone, so a search keeps
        /// the level it started from.
        /// </summary>
        int nivel = 0;

        /// <summary>
        /// Default entry point. It attaches the menu, back and search taps, then opens on the
        /// category grid and finally picks the header image by country.
        /// </summary>
        public MainPageCatalogoNew()//main
        {
            this.InitializeComponent();

            string countryName = App.Pais.ToUpper() == "AR" ? "Argentina" : App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile";
            // Logs a country-tagged analytics event each time the page is created. App.Pais is
            // upper-cased here, while the rest of the class compares it in lower case ("cl", "ar",
            // "uy", "py").
            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Futuros Lanzamientos");

            // iPhone models 10 to 14 get the compact header.
            if(Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("iphone") && (Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("10") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("11") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("12") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("13") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("14")))
            {
                // The model test is a lower-cased substring match, so any model string containing
                // "iphone" and any of the digit pairs 10 to 14 qualifies. The back and search
                // icons drop to 25 by 25, and the header gains 30 units of top padding.
                imgAtras.HeightRequest = 25;
                imgAtras.WidthRequest = 25;

                btnSearch.HeightRequest = 25;
                btnSearch.WidthRequest = 25;

                gridHeader.Padding = new Thickness(5, 30, 5, 0);
            }

            var gestureMenu = new TapGestureRecognizer();
            gestureMenu.Tapped += (sender, e) =>
            {
                // Setting IsPresented on the shared App.menu slides the app's side menu open.
                App.menu.IsPresented = true;
            };
            imgMenu.GestureRecognizers.Add(gestureMenu);

            var gesture = new TapGestureRecognizer();
            gesture.Tapped += async (s, e) =>
            {
                // Back first restores the grey backgrounds that ShowProductos turns white. The
                // level-specific redraw below then fills the menu again.
                stackMain.BackgroundColor = Color.FromHex("#f6f6f6");
                stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
                stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

                // Clears the page-wide popup flag, so the zoom, price, arguments and e-commerce
                // popups can be opened again after navigating back.
                PopupPage.isOpen = false;

                // Example: on a product list reached through a subcategory, nivel is 2. Back
                // clears brand and subcategory, sets nivel to 1 and shows the full brand grid. A
                // second back hits case 1 and shows categories, and a third pops the page. Any
                // other value of nivel does nothing.
                switch (nivel)
                {
                    case 0:
                        await Navigation.PopAsync();
                        break;
                    case 1:
                        // id_marca must be zeroed before returning to categories. Otherwise the
                        // next category tap would make ShowMarcas treat the old brand as selected
                        // instead of building a new brand list.
                        id_marca = 0;
                        nivel--;
                        ShowCategorias();
                        break;
                    case 2:
                        // Both ids are cleared so ShowMarcas takes its id_marca == 0 branch and
                        // redraws the brands with no subcategory row expanded. DrawMarcas then
                        // sets nivel to 1 again.
                        id_subcategoria = 0;
                        id_marca = 0;
                        nivel--;
                        ShowMarcas();
                        break;
                }
            };
            // The same handler serves every level, since it reads nivel only at tap time.
            btnBack.GestureRecognizers.Add(gesture);

            var gestureSearch = new TapGestureRecognizer();
            gestureSearch.Tapped += async (s, e) =>
            {
                // Shows a text prompt. The handler goes on only when the user confirms with text
                // that is not blank.
                PromptResult pResult = await UserDialogs.Instance.PromptAsync(new PromptConfig()
                {
                    InputType = Acr.UserDialogs.InputType.Name,
                    OkText = "Buscar",
                    Title = "Ingresa tu búsqueda"
                });

                if (pResult.Ok && !String.IsNullOrWhiteSpace(pResult.Text))
                {
                    try
                    {
                        // Case-insensitive substring search over the whole local catalog, matching
                        // ean, nombre, fert, descripcion or erp and skipping null fields. Example:
                        // typing "Choco" matches any product whose name or description contains
                        // "choco" in any casing, whatever category, brand or subcategory it
                        // belongs to.
                        List<productos_new> resultados = App.Database.GetCatalogoNew().Where(x => (x.ean != null && x.ean.ToLower().Contains(pResult.Text.ToLower())) || (x.nombre != null && x.nombre.ToLower().Contains(pResult.Text.ToLower())) || (x.fert != null && x.fert.ToLower().Contains(pResult.Text.ToLower())) || (x.descripcion != null && x.descripcion.ToLower().Contains(pResult.Text.ToLower())) || (x.erp != null && x.erp.ToLower().Contains(pResult.Text.ToLower()))).ToList();
                        // With no match the current view stays on screen and only an alert is
                        // shown. This also guards ShowProductos, which reads the first item of the
                        // list it gets.
                        if (resultados.Count == 0)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "La búsqueda no arrojó ningún resultado.", "Cerrar");
                            return;
                        }

                        // The matches replace the current view as product cards. Because
                        // prod_search is non-null, no category or subcategory title is drawn, and
                        // nivel is unchanged, so back still steps up from the level the search
                        // started at.
                        ShowProductos(resultados);
                        UserDialogs.Instance.HideLoading();
                    }
                    catch (Exception ex)
                    {
                        // An exception from the query or from building the cards is written to the
                        // console and reported with a generic alert.
                        UserDialogs.Instance.HideLoading();
                        Console.WriteLine(ex.Message);
                        await DisplayAlert("Telnevex", "Ocurrió un error al realizar la búsqueda.", "Cerrar");
                    }
                }
            };
            // The magnifier icon in the header opens the search prompt.
            btnSearch.GestureRecognizers.Add(gestureSearch);

            // Mostrar la pantalla de categorías primero
            ShowCategorias();

            // Chile ("cl") uses a different header image. It is also narrower than for other
            // countries on both idioms.
            imgHeader.Source = App.Pais == "cl" ? "innovaciones.png" : "futuroslanzamientos.png";

            if (Device.Idiom == TargetIdiom.Tablet)
            {
                // Widths are 250 against 350 on tablets and 320 against 420 on phones, Chile
                // first.
                imgHeader.WidthRequest = App.Pais == "cl" ? 250 : 350;
            }
            else
            {
                imgHeader.WidthRequest = App.Pais == "cl" ? 320 : 420;
            }
        }

        /// <summary>
        /// Opens the screen directly on a given product list. It has the same header tweaks and
        /// handlers as the default constructor, but draws no categories and sets no header image.
        /// nivel stays 0, so back pops the page.
        /// </summary>
        public MainPageCatalogoNew(List<productos_new> productos)//Search
        {
            this.InitializeComponent();

            string countryName = App.Pais.ToUpper() == "AR" ? "Argentina" : App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile";
            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Futuros Lanzamientos");

            // Same compact-header rule as in the default constructor.
            if (Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("iphone") && (Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("10") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("11") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("12") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("13") || Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("14")))
            {
                imgAtras.HeightRequest = 25;
                imgAtras.WidthRequest = 25;

                btnSearch.HeightRequest = 25;
                btnSearch.WidthRequest = 25;

                gridHeader.Padding = new Thickness(5, 30, 5, 0);
            }

            var gestureMenu = new TapGestureRecognizer();
            gestureMenu.Tapped += (sender, e) =>
            {
                App.menu.IsPresented = true;
            };
            imgMenu.GestureRecognizers.Add(gestureMenu);

            var gesture = new TapGestureRecognizer();
            gesture.Tapped += async (s, e) =>
            {
                stackMain.BackgroundColor = Color.FromHex("#f6f6f6");
                stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
                stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

                // Same popup-flag reset as in the default constructor's back handler.
                PopupPage.isOpen = false;

                switch (nivel)
                {
                    case 0:
                        await Navigation.PopAsync();
                        break;
                    case 1:
                        id_marca = 0;
                        nivel--;
                        ShowCategorias();
                        break;
                    case 2:
                        id_subcategoria = 0;
                        id_marca = 0;
                        nivel--;
                        ShowMarcas();
                        break;
                }
            };
            btnBack.GestureRecognizers.Add(gesture);

            var gestureSearch = new TapGestureRecognizer();
            gestureSearch.Tapped += async (s, e) =>
            {
                PromptResult pResult = await UserDialogs.Instance.PromptAsync(new PromptConfig()
                {
                    InputType = Acr.UserDialogs.InputType.Name,
                    OkText = "Buscar",
                    Title = "Ingresa tu búsqueda"
                });

                if (pResult.Ok && !String.IsNullOrWhiteSpace(pResult.Text))
                {
                    try
                    {
                        // Unlike the default constructor, this search does not look at the erp
                        // field.
                        List<productos_new> resultados = App.Database.GetCatalogoNew().Where(x => (x.ean != null && x.ean.ToLower().Contains(pResult.Text.ToLower())) || (x.nombre != null && x.nombre.ToLower().Contains(pResult.Text.ToLower())) || (x.fert != null && x.fert.ToLower().Contains(pResult.Text.ToLower())) || (x.descripcion != null && x.descripcion.ToLower().Contains(pResult.Text.ToLower()))).ToList();
                        if (resultados.Count == 0)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "La búsqueda no arrojó ningún resultado.", "Cerrar");
                            return;
                        }

                        ShowProductos(resultados);
                        UserDialogs.Instance.HideLoading();
                    }
                    catch (Exception ex)
                    {
                        UserDialogs.Instance.HideLoading();
                        Console.WriteLine(ex.Message);
                        await DisplayAlert("Telnevex", "Ocurrió un error al realizar la búsqueda.", "Cerrar");
                    }
                }
            };
            btnSearch.GestureRecognizers.Add(gestureSearch);

            // The list is drawn with prod_search set, so the category and subcategory title stays
            // hidden. It must hold at least one product, because ShowProductos reads its first
            // item.
            ShowProductos(productos);
        }

        /// <summary>
        /// Opens the screen on a single product card. Compared with the list constructor, it logs
        /// no analytics event, skips the compact iPhone header and does not reset PopupPage.isOpen
        /// on back. Its search also skips the erp field.
        /// </summary>
        public MainPageCatalogoNew(productos_new producto)//Search
        {
            this.InitializeComponent();

            var gestureMenu = new TapGestureRecognizer();
            gestureMenu.Tapped += (sender, e) =>
            {
                App.menu.IsPresented = true;
            };
            imgMenu.GestureRecognizers.Add(gestureMenu);

            var gesture = new TapGestureRecognizer();
            gesture.Tapped += async (s, e) =>
            {
                stackMain.BackgroundColor = Color.FromHex("#f6f6f6");
                stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
                stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

                // Nothing in this mode raises nivel above 0, so back pops the page; cases 1 and 2
                // mirror the other constructors.
                switch (nivel)
                {
                    case 0:
                        await Navigation.PopAsync();
                        break;
                    case 1:
                        id_marca = 0;
                        nivel--;
                        ShowCategorias();
                        break;
                    case 2:
                        id_subcategoria = 0;
                        id_marca = 0;
                        nivel--;
                        ShowMarcas();
                        break;
                }
            };
            btnBack.GestureRecognizers.Add(gesture);

            var gestureSearch = new TapGestureRecognizer();
            gestureSearch.Tapped += async (s, e) =>
            {
                PromptResult pResult = await UserDialogs.Instance.PromptAsync(new PromptConfig()
                {
                    InputType = Acr.UserDialogs.InputType.Name,
                    OkText = "Buscar",
                    Title = "Ingresa tu búsqueda"
                });

                if (pResult.Ok && !String.IsNullOrWhiteSpace(pResult.Text))
                {
                    try
                    {
                        // Same catalog filter as the list constructor: ean, nombre, fert and
                        // descripcion, case-insensitive.
                        List<productos_new> resultados = App.Database.GetCatalogoNew().Where(x => (x.ean != null && x.ean.ToLower().Contains(pResult.Text.ToLower())) || (x.nombre != null && x.nombre.ToLower().Contains(pResult.Text.ToLower())) || (x.fert != null && x.fert.ToLower().Contains(pResult.Text.ToLower())) || (x.descripcion != null && x.descripcion.ToLower().Contains(pResult.Text.ToLower()))).ToList();
                        if (resultados.Count == 0)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "La búsqueda no arrojó ningún resultado.", "Cerrar");
                            return;
                        }

                        ShowProductos(resultados);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        await DisplayAlert("Telnevex", "Ocurrió un error al realizar la búsqueda.", "Cerrar");
                    }
                }
            };
            btnSearch.GestureRecognizers.Add(gestureSearch);

            // Wrapping the product in a one-item list lets it go through the same ShowProductos
            // path as search results, without a title.
            List<productos_new> productos = new List<productos_new>
            {
                producto
            };

            ShowProductos(productos);
        }

        /// <summary>
        /// Muestra las categorias disponibles
        /// </summary>
        private void ShowCategorias()
        {
            // Every level draws into the same stackMenu, so both containers are emptied first. The
            // title strip is hidden because only product lists use it.
            stackMenu.Children.Clear();
            stackHeader.Children.Clear();
            stackHeader.IsVisible = false;

            stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
            // Resets the header to its default colour, undoing the colour a category tap applied.
            gridHeader.BackgroundColor = Color.FromHex("#3a68af");
            stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

            // DrawCategoria reads the catalog and builds the tile grid; this method only places
            // it.
            Grid layoutCategorias = DrawCategoria();

            stackMenu.Children.Add(layoutCategorias);
        }

        /// <summary>
        /// Muestra las marcas disponibles
        /// </summary>
        private void ShowMarcas()
        {
            // Brand level: clears the title strip and grey backgrounds like the category level,
            // but keeps the category's header colour.
            stackMenu.Children.Clear();
            stackHeader.Children.Clear();
            stackHeader.IsVisible = false;

            stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
            stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

            // With no brand chosen, the brand list for the current category is rebuilt. Otherwise
            // the cached list is kept and the chosen brand's subcategories are looked up.
            if (id_marca == 0)
            {
                // Pairs every catalog product with its brand. Products whose marca matches no
                // brand returned by GetMarcas(false) drop out of the join and give no tile.
                var prodMarca = from prod in App.Database.GetCatalogoNew()
                          join marca in App.Database.GetMarcas(false)
                              on prod.marca equals marca.id
                          select new { Prod = prod, Marca = marca };

                // Filtrar marcas
                var prodMarcaFilter = from p in prodMarca where p.Prod.categoria == id_categoria select p;
                var prodMarcaFilterOrder = prodMarcaFilter.OrderBy(m => m.Marca.orden);

                // Brands are made distinct by name. Grouping keeps the first entry per name in the
                // already sorted order, so the list stays ordered by orden. Example: products of
                // brand X (orden 2), Y (orden 1) and X again give [Y, X].
                marcas = prodMarcaFilterOrder.ToList().GroupBy(p => p.Marca.nombre).Select(p => p.First()).ToList().Select(p => p.Marca).ToList();
            }
            else
            {
                List<subcategoria> subcategorias = App.Database.GetSubcategorias();
                // Pairs products with subcategories; the filter below keeps those of the current
                // category and brand.
                var prodSubcategorias = from prod in App.Database.GetCatalogoNew()
                    join subcat in App.Database.GetSubcategorias()
                        on prod.subcategoria equals subcat.id
                    select new { Prod = prod, Subcat = subcat };

                // Filtrar subcategorias
                var prodSubcatFilter = from p in prodSubcategorias where p.Prod.categoria == id_categoria && p.Prod.marca == id_marca select p;
                var prodSubcatFilterOrder = prodSubcatFilter.OrderBy(m => m.Subcat.orden);

                // Distinct by subcategory name, in orden order, the same way the brand list is
                // built.
                var listProdSubcatFilter = prodSubcatFilterOrder.ToList().GroupBy(p => p.Subcat.nombre).Select(p => p.First()).ToList();

                // A brand with exactly one subcategory skips the expanded grid and opens its
                // products directly at nivel 2, so back returns to the plain brand grid. With zero
                // or several subcategories, the grid is redrawn and DrawMarcas inserts the list
                // under the tapped brand; with zero that list is empty.
                if (listProdSubcatFilter.Count == 1)
                {
                    nivel = 2;
                    id_subcategoria = listProdSubcatFilter.FirstOrDefault().Subcat.id;
                    // ShowProductos reads id_subcategoria, set just above, together with the
                    // current category and brand.
                    ShowProductos();
                    return;
                }
            }

            // Reached both for a fresh brand list and for a brand with several subcategories. In
            // the second case the grid is drawn from the marcas cached earlier.
            Grid layoutMarcas = DrawMarcas();
            stackMenu.Children.Add(layoutMarcas);
        }

        /// <summary>
        /// Mostrar los productos o información del producto
        /// </summary>
        private void ShowProductos(List<productos_new> prod_search = null, bool infaltable = false)
        {
            // Product views switch the page, scroll area and title strip to white. The back
            // handler turns them grey again.
            stackMain.BackgroundColor = Color.FromHex("#ffffff");
            stackCatalogo.BackgroundColor = Color.FromHex("#ffffff");

            stackMenu.Children.Clear();
            stackHeader.Children.Clear();
            // The title strip is shown for every product view but filled only when browsing, so
            // for a search it is visible and empty.
            stackHeader.IsVisible = true;

            scroll.BackgroundColor = Color.FromHex("#ffffff");
            stackHeader.BackgroundColor = Color.FromHex("#ffffff");
            stackMenu.BackgroundColor = Color.FromHex("#ffffff");

            // A list passed in is used as is. Otherwise the products of the selected category,
            // brand and subcategory are read from the catalog. Either way the list must not be
            // empty, since its first item names the title.
            List<productos_new> productos = prod_search ?? App.Database.GetCatalogoNew().Where(p => p.subcategoria == id_subcategoria && p.marca == id_marca && p.categoria == id_categoria).ToList();

            // Titulo categoria > subcategoria
            string nameCategoria = App.Database.GetCategoria(productos[0].categoria).nombre;
            // Both names are computed even for a search, where they are not shown. So the first
            // product's category, and its subcategory unless infaltable is true, must exist in the
            // database; with infaltable the subcategory lookup is skipped and INFALTABLES is
            // shown.
            string nameSubcategoria = infaltable ? "INFALTABLES" : App.Database.GetSubcategorias().Where(s => s.id == productos[0].subcategoria).FirstOrDefault().nombre;

            // Ocultar los titulos Categoria > Subcategoria cuando resultado de busqueda
            if (prod_search == null)
            {
                // Category name in semibold above the subcategory name in light weight, both
                // upper-cased.
                stackHeader.Children.Add(new StackLayout
                {
                    BackgroundColor = Color.FromHex("#ffffff"),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(5),
                    Children = {
                        new CustomLabel {
                                // Title text takes the header colour, which a category tap sets
                                // from that category's colour. Font size is 14 on tablets and 20
                                // on phones.
                                FontFamily = "Montserrat-SemiBold",
                                TextColor= gridHeader.BackgroundColor,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                HorizontalTextAlignment = TextAlignment.Start,
                                VerticalTextAlignment = TextAlignment.Center,
                                Text = nameCategoria.ToUpper(),
                                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                                LineBreakMode = LineBreakMode.NoWrap
                            },
                        new CustomLabel {
                                FontFamily = "Montserrat-Light",
                                TextColor= gridHeader.BackgroundColor,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                HorizontalTextAlignment = TextAlignment.Start,
                                VerticalTextAlignment = TextAlignment.Center,
                                Text = nameSubcategoria.ToUpper(),
                                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20
                            }
                    }
                });

                // A one-unit rule in the header colour closes the title block.
                stackHeader.Children.Add(new BoxView { Color = gridHeader.BackgroundColor, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand });
            }

            // Cards are ordered by orden, with ean breaking ties, whatever order the caller or the
            // search supplied.
            productos = productos.OrderBy(p => p.orden).ThenBy(p => p.ean).ToList();

            foreach (productos_new item in productos)
            {
                // Each product becomes one card built by DrawProducto and stacked in stackMenu.
                stackMenu.Children.Add(DrawProducto(item));
            }
        }

        /// <summary>
        /// Builds a two-column grid of brand tiles from marcas. A full-width subcategory row goes
        /// directly under the row that holds the brand whose id equals id_marca. Row definitions
        /// are added in the same order the row index advances, so row n always has its matching
        /// definition: 120 or 240 for tile rows, Auto for the subcategory row.
        /// </summary>
        private Grid DrawMarcas()
        {
            int column = 0;
            int row = 0;

            bool showSubCat = false;

            Grid layout = new Grid
            {
                RowSpacing = 20,
                ColumnSpacing = 20
            };

            layout.Children.Clear();
            layout.RowDefinitions.Clear();

            // First tile row, 120 high on tablets and 240 on phones. Later rows are added as rows
            // fill up.
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Device.Idiom == TargetIdiom.Tablet ? 120 : 240, GridUnitType.Absolute) });
            // Plain brand grid is level 1; it becomes 2 below only when a subcategory row is
            // drawn.
            nivel = 1;

            foreach (marca marca in marcas)
            {
                // A third tile means the previous row is full. Before opening a new row, the
                // subcategory row is inserted if the selected brand sat in the row just finished.
                // Example with brands A, B, C and B selected: A at (0,0) and B at (1,0); at C the
                // subcategories take row 1 and C lands at (0,2).
                if (column > 1)
                {
                    if(showSubCat)
                    {
                        // Showing subcategories puts the screen at level 2, so back collapses them
                        // by clearing the brand.
                        nivel = 2;

                        // Same subcategory lookup as in ShowMarcas: products of the current
                        // category and brand, distinct by name in orden order.
                        var prodSubcategorias = from prod in App.Database.GetCatalogoNew()
                            join subcat in App.Database.GetSubcategorias()
                                on prod.subcategoria equals subcat.id
                            select new { Prod = prod, Subcat = subcat };

                        // Filtrar Subcategorias
                        var subcatFilter = from p in prodSubcategorias where p.Prod.categoria == id_categoria && p.Prod.marca == id_marca select p;
                        var subcatFilterOrder = subcatFilter.OrderBy(m => m.Subcat.orden);
                        var subcatList = subcatFilterOrder.ToList().GroupBy(p => p.Subcat.nombre).Select(p => p.First()).ToList();

                        // row moves on before the call because AgregarSubcategorias appends its
                        // own Auto definition and places the list at the row index passed in.
                        row++;
                        AgregarSubcategorias(layout, row, subcatList.Select(s=>s.Subcat).ToList());
                        showSubCat = false;
                    }

                    // Opens the next tile row with a fresh absolute-height definition, after any
                    // subcategory row.
                    layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Device.Idiom == TargetIdiom.Tablet ? 120 : 240, GridUnitType.Absolute) });
                    column = 0;
                    row++;
                }

                // Brand logo built from stored bytes, or a fallback icon when none is stored. The
                // stream factory runs when the image loads, creating a new stream each time.
                var marcaImage = new Image
                {
                    HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 80 : 160,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Source = marca.imagen != null ? ImageSource.FromStream(() => new MemoryStream(marca.imagen)) : Util.GetIcono(3)
                };

                var gridImage = new Grid();

                // A brand with id -1 gets its name drawn in white over its image, both in one
                // cell. All other brands show the image alone.
                if (marca.id == -1)
                {
                    gridImage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100, GridUnitType.Star) });
                    gridImage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) });

                    gridImage.Children.Add(marcaImage);
                    gridImage.Children.Add(new CustomLabel
                    {
                        Text = marca.nombre,
                        TextColor = Color.FromHex("#ffffff"),
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        LineBreakMode = LineBreakMode.WordWrap,
                        FontFamily = "Montserrat-Light",
                        FontSize = Device.Idiom == TargetIdiom.Tablet ? 16 : 24
                    });
                }

                // Tile frame: white, thin light border, no shadow, with padding halved on tablets.
                var frameMarca = new Frame
                {
                    Padding = Device.Idiom == TargetIdiom.Tablet ? 20 : 40,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.FromHex("#ffffff"),
                    CornerRadius = 3,
                    HasShadow = false,
                    BorderColor = Color.FromHex("#F0F0F0")
                };

                if (marca.id == -1)
                {
                    frameMarca.Content = gridImage;
                }
                else
                {
                    frameMarca.Content = marcaImage;
                }

                var gestureMarca = new TapGestureRecognizer();
                // Tapping a brand selects it and redraws through ShowMarcas. That either opens the
                // products directly when there is one subcategory, or redraws this grid with the
                // subcategory row under the tapped tile. Each foreach iteration has its own marca
                // variable, so every tile captures its own brand.
                gestureMarca.Tapped += (s, e) =>
                {
                    id_marca = marca.id;
                    ShowMarcas();
                };
                frameMarca.GestureRecognizers.Add(gestureMarca);

                // Placed by column and row index; the grid creates columns as children are added.
                layout.Children.Add(frameMarca, column, row);

                // Flags that the selected brand is in the current row. Its subcategory list is
                // inserted when the row closes, or after the loop for the last row.
                if (marca.id == id_marca)
                {
                    showSubCat = true;
                }

                column++;
            }

            // A last row holding one tile gets a hidden frame in its second cell.
            if (column == 1)
            {
                layout.Children.Add(new Frame { IsVisible = false }, column, row);
            }

            // Selected brand in the last row: its subcategories go below the grid's final row.
            if (showSubCat)
            {
                nivel = 2;

                var prodSubcategorias = from prod in App.Database.GetCatalogoNew()
                    join subcat in App.Database.GetSubcategorias()
                        on prod.subcategoria equals subcat.id
                    select new { Prod = prod, Subcat = subcat };

                // Filtrar Subcategorias
                var subcatFilter = from p in prodSubcategorias where p.Prod.marca == id_marca && p.Prod.categoria == id_categoria select p;
                var subcatFilterOrder = subcatFilter.OrderBy(m => m.Subcat.orden);
                var subcatList = subcatFilterOrder.ToList().GroupBy(p => p.Subcat.nombre).Select(p => p.First()).ToList();

                // Same rule as inside the loop: advance row so it equals the index of the Auto
                // definition that AgregarSubcategorias adds.
                row++;
                AgregarSubcategorias(layout, row, subcatList.Select(s=>s.Subcat).ToList());
                showSubCat = false;
            }

            return layout;
        }

        /// <summary>
        /// Adds one Auto-height row to grid and fills it, across both columns, with a tappable
        /// entry per subcategory: the upper-cased name above a grey underline. The caller must pass
        /// a row index equal to the current row-definition count, so the new definition and the
        /// placed stack line up. An empty list still adds the row, with an empty stack.
        /// </summary>
        private void AgregarSubcategorias(Grid grid, int row, List<subcategoria> listSubcategorias)
        {
            // Auto height lets the row grow with the number of entries.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackLayout stackSubcat = new StackLayout
            {
                Spacing = 0,
                Padding = Device.Idiom == TargetIdiom.Tablet ? new Thickness(15, 0, 15, 0) : new Thickness(25, 0, 25, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start
            };

            // One entry per subcategory, in the order given; callers pass them sorted by orden.
            foreach (subcategoria subcat in listSubcategorias)
            {
                StackLayout stackSubcategoria = new StackLayout
                {
                    Padding = Device.Idiom == TargetIdiom.Tablet ? new Thickness(15, 5, 15, 5) : new Thickness(25, 10, 25, 10),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                CustomLabel labelSubcategoria = new CustomLabel();

                labelSubcategoria.TextColor = Color.FromHex("#868585");
                labelSubcategoria.FontFamily = "Montserrat-Light";
                labelSubcategoria.FontSize = Device.Idiom == TargetIdiom.Tablet ? 16 : 24;

                // nombre is upper-cased, so every subcategory passed in needs a non-null name.
                labelSubcategoria.Text = subcat.nombre.ToUpper();

                var gestureSubCat = new TapGestureRecognizer();

                gestureSubCat.Tapped += (s, e) =>
                {
                    // nivel is already 2 from DrawMarcas, so back from the product list returns to
                    // the brand grid with no brand selected.
                    id_subcategoria = subcat.id;
                    ShowProductos();
                };
                stackSubcategoria.GestureRecognizers.Add(gestureSubCat);
                stackSubcategoria.Children.Add(labelSubcategoria);
                stackSubcategoria.Children.Add(new BoxView
                {
                    HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 1 : 2,
                    Color = Color.FromHex("#868585")
                });

                stackSubcat.Children.Add(stackSubcategoria);
            }
            grid.Children.Add(stackSubcat, 0, row);
            // Spanning 2 columns lets the list run under both tiles of the row above.
            Grid.SetColumnSpan(stackSubcat, 2);
        }

        /// <summary>
        /// Builds the two-column grid of category tiles, one per distinct categoria_id in the
        /// catalog, in the order each id first appears there. Each tile lays the category's image
        /// and its white name over the whole cell. Tapping a tile sets nivel to 1, stores the
        /// category, recolours the header and moves on to the brands.
        /// </summary>
        private Grid DrawCategoria()
        {
            int column = 0;
            int row = 0;

            Grid layout = new Grid
            {
                RowSpacing = Device.Idiom == TargetIdiom.Tablet ? 4 : 6,
                ColumnSpacing = Device.Idiom == TargetIdiom.Tablet ? 4 : 6
            };
            layout.Children.Clear();

            layout.RowDefinitions.Clear();
            // First tile row, 180 high on tablets and 250 on phones.
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Device.Idiom == TargetIdiom.Tablet ? 180 : 250, GridUnitType.Absolute) });

            // Keeps the first product per categoria_id only to obtain the distinct ids. Each id is
            // then fetched with GetCategoria.
            var categorias = App.Database.GetCatalogoNew().GroupBy(e => e.categoria_id).Select(e => e.First()).ToList();
            foreach (var item in categorias)
            {
                // The category returned here must not be null, since its image, name, colour and
                // id are all read below.
                var cat = App.Database.GetCategoria(item.categoria_id);

                // Two tiles per row; the third tile starts a new row with a fresh definition.
                if (column > 1)
                {
                    layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Device.Idiom == TargetIdiom.Tablet ? 180 : 250, GridUnitType.Absolute) });
                    column = 0;
                    row++;
                }

                // Crear imagenes
                Image imgCategoria = new Image
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Aspect = Aspect.AspectFill,
                    Source = cat.lanzamiento != null ? ImageSource.FromStream(() => new MemoryStream(cat.lanzamiento)) : Util.GetIcono(3)
                };

                // The picture fills the cell with AspectFill, from the category's lanzamiento
                // bytes or a fallback icon. The RelativeLayout places both the image grid and the
                // label at 0,0 with the parent's full width and height, so the name sits centred
                // on top of the picture.
                RelativeLayout cellImage = new RelativeLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };

                // The grid wrapper lets the image stretch to the constraint size set below.
                Grid gridContainer = new Grid();

                gridContainer.Children.Add(imgCategoria);
                gridContainer.VerticalOptions = LayoutOptions.FillAndExpand;
                gridContainer.HorizontalOptions = LayoutOptions.FillAndExpand;
                gridContainer.RowSpacing = 0;
                gridContainer.ColumnSpacing = 0;
                gridContainer.Padding = 0;

                cellImage.Children.Add(
                    gridContainer,

                    Constraint.RelativeToParent((parent) =>
                    {
                        return 0;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return (0);
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Width;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Height;
                    })
                 );

                // Crear los labels
                cellImage.Children.Add(
                    new CustomLabel
                    {
                        Text = cat.nombre,
                        FontSize = Device.Idiom == TargetIdiom.Tablet ? 20 : 24,
                        FontFamily = "Montserrat-Light",
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        TextColor = Color.FromHex("#ffffff")
                    },
                    Constraint.RelativeToParent((parent) =>
                    {
                        return 0;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return 0;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Width;
                    }),
                    Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Height;
                    })
                 );

                StackLayout cellCat = new StackLayout
                {
                    Padding = 0,
                    Spacing = 0,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        cellImage
                    }
                };

                // Level 1 makes back return to categories. id_marca is still 0 here, because back
                // clears it before showing categories, so ShowMarcas builds this category's brand
                // list.
                var gestureCat = new TapGestureRecognizer();
                gestureCat.Tapped += (s, e) =>
                {
                    // Se agrega el nivel de navegacion
                    // Se muestran las marcas o productos
                    nivel = 1;
                    id_categoria = cat.id;

                    // Actualizar header
                    gridHeader.BackgroundColor = cat.color == null ? Color.FromHex("#000000") : Color.FromHex(cat.color);

                    // The header colour set above is read again by ShowProductos and DrawProducto
                    // for titles and button frames, so it is set before drawing. A null colour
                    // gives black; otherwise the stored string is parsed with Color.FromHex.
                    ShowMarcas();
                };

                cellImage.GestureRecognizers.Add(gestureCat);
                // The tap sits on the image cell; the StackLayout only wraps it for the grid.
                layout.Children.Add(cellCat, column, row);
                column++;
            }

            if (column == 1)
            {
                // Same hidden filler as in DrawMarcas for a half-full last row.
                layout.Children.Add(new Frame { IsVisible = false }, column, row);
            }

            return layout;
        }

        /// <summary>
        /// Builds one product card: name, optional activation date, description, an image carousel
        /// with arrows and dots, a three-column data block chosen by App.Pais, and a row of action
        /// buttons. The handlers inside capture item, images, imgprod and bulletsLayout, so each
        /// card's carousel and buttons act only on their own product. The carousel position is kept
        /// in item.id_imagen, on the product object passed in.
        /// </summary>
        private StackLayout DrawProducto(productos item)
        {
            StackLayout stack = new StackLayout();
            stack.HorizontalOptions = LayoutOptions.FillAndExpand;
            stack.Padding = new Thickness(0, 0, 0, 10);

            CustomLabel prodLabel = new CustomLabel();
            prodLabel.Text = item.nombre;
            prodLabel.FontSize = Device.Idiom == TargetIdiom.Tablet ? 16 : 22;
            prodLabel.FontFamily = "Montserrat-SemiBold";
            prodLabel.TextColor = Color.FromHex("#000000");
            prodLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
            prodLabel.HorizontalTextAlignment = TextAlignment.Center;

            bool showFechaActivacion = false;
            CustomLabel fechaActivacion = new CustomLabel();
            // The activation date line exists only for Chile, and only when record_activation has
            // a value.
            if(App.Pais == "cl")
            {
                if(item.record_activation != null)
                {
                	showFechaActivacion = true;
                	fechaActivacion.Text = "[ Fecha de activación: " + item.record_activation?.ToString("dd/MM/yyyy") + "]";
                	fechaActivacion.FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20;

                	// Color de la fecha de activación en rojo cuando faltan 7 días o menos
                	fechaActivacion.FontFamily = "Montserrat-Light";
                	// Days left are activation minus now. Example: 3.5 days ahead is at most 7, so
                	// red; 10 days ahead gives black. A date already passed is negative and is
                	// also red.
                	fechaActivacion.TextColor = (item.record_activation - DateTime.Now).Value.TotalDays <= 7 ?  Color.Red : Color.FromHex("#000000");
                	fechaActivacion.HorizontalOptions = LayoutOptions.FillAndExpand;
                	fechaActivacion.HorizontalTextAlignment = TextAlignment.Center;
                	fechaActivacion.Padding = new Thickness(0, 5, 0, 5);
                }
            }

            CustomLabel prodLabelDesc = new CustomLabel();
            prodLabelDesc.Text = item.descripcion;
            prodLabelDesc.FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20;
            prodLabelDesc.FontFamily = "Montserrat-Light";
            prodLabelDesc.TextColor = Color.FromHex("#a5a5a5");
            prodLabelDesc.HorizontalOptions = LayoutOptions.FillAndExpand;
            prodLabelDesc.HorizontalTextAlignment = TextAlignment.Center;

            StackLayout relleno = new StackLayout();
            relleno.Spacing = Device.Idiom == TargetIdiom.Tablet ? 5 : 10;
            relleno.Orientation = StackOrientation.Horizontal;
            relleno.HorizontalOptions = LayoutOptions.CenterAndExpand;

            // Obteniendo las imagenes del producto
            List<producto_imagen> images = App.Database.GetImagenes(item.ean, false);
            // Images are sorted by orden. The carousel index item.id_imagen refers to this sorted
            // list.
            images = images.OrderBy(i => i.orden).ToList();

            Image imgFutureProd = new Image();
            // Status icon chosen by whether record_status is "FP". It starts hidden and is added
            // to the image cell only for Chile.
            imgFutureProd.Source = item.record_status == "FP" ? Util.GetIcono(2) : Util.GetIcono(1);
            imgFutureProd.HorizontalOptions = LayoutOptions.End;
            imgFutureProd.VerticalOptions = LayoutOptions.Start;
            imgFutureProd.WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 50 : 80;
            imgFutureProd.HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 50 : 80;
            imgFutureProd.IsVisible = false;

            // Starts on the image at index 0, or a fallback icon when the product has none.
            Image imgprod = new Image
            {
                Source = images.Count > 0 ? ImageSource.FromStream(() => new MemoryStream(images.FirstOrDefault().imagen)) : Util.GetIcono(3),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(20)
            };

            // Size depends on whether a real image exists: 100 or 180 for the fallback icon, 150
            // or 220 with AspectFit for a photo, tablet first.
            if(images.Count == 0)
            {
                imgprod.WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 100 : 180;
                imgprod.HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 100 : 180;
            }
            else
            {
                imgprod.WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 150 : 220;
                imgprod.HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 150 : 220;
                imgprod.Aspect = Aspect.AspectFit;
            }

            // One star row and column, so the photo and the Chile status icon share the same cell,
            // the icon at the top right.
            Grid gridImage = new Grid();
            gridImage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100, GridUnitType.Star) });
            gridImage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) });

            gridImage.Children.Add(imgprod);

            if (App.Pais == "cl")
            {
                gridImage.Children.Add(imgFutureProd);
            }

            StackLayout stackImage = new StackLayout();
            stackImage.Orientation = StackOrientation.Horizontal;
            stackImage.HorizontalOptions = LayoutOptions.Center;
            stackImage.VerticalOptions = LayoutOptions.CenterAndExpand;

            // Holds the dots under the picture; DrawBullets rebuilds it on each move.
            StackLayout bulletsLayout = new StackLayout
            {
                Spacing = 5,
                Orientation = StackOrientation.Horizontal,
                Padding=new Thickness(0,0,0,20),
                HorizontalOptions =LayoutOptions.CenterAndExpand
            };

            // Arrow images wrapped in padded stacks so the tap target is larger than the icon.
            Image right = new Image { Source = "right2.png" };
            Image left = new Image { Source = "left2.png" };

            StackLayout stackRight = new StackLayout();
            stackRight.VerticalOptions = LayoutOptions.CenterAndExpand;
            stackRight.HorizontalOptions = LayoutOptions.FillAndExpand;
            stackRight.Padding = new Thickness(20, 25, 25, 25);
            stackRight.Children.Add(right);

            StackLayout stackLeft = new StackLayout();
            stackLeft.VerticalOptions = LayoutOptions.CenterAndExpand;
            stackLeft.HorizontalOptions = LayoutOptions.FillAndExpand;
            stackLeft.Padding = new Thickness(25, 25, 20, 25);
            stackLeft.Children.Add(left);

            var gestStackRight = new TapGestureRecognizer();
            // Next image, wrapping to the first. Example with 3 images: 0, 1, 2, then back to 0.
            // With one image the first test fails and the index stays 0. The arrow shrinks to 0.6
            // and back over 40 ms each as tap feedback, and nothing happens when the product has
            // no images.
            gestStackRight.Tapped += async (s, e) =>
            {
                if (images.Count>0) {
                    await right.ScaleTo(.6, 40, Easing.CubicOut);
                    if (images.Count > 1 && images.Count-1 > item.id_imagen)
                    {
                        // The image's tap handler is removed here; OnMoveNext attaches a new one.
                        imgprod.GestureRecognizers.Clear();
                        item.id_imagen++;
                        OnMoveNext(images, item, imgprod, bulletsLayout);
                    } else {
                        item.id_imagen = 0;
                        OnMoveNext(images, item, imgprod, bulletsLayout);
                    }
                    await right.ScaleTo(1, 40, Easing.CubicIn);
                }
            };
            stackRight.GestureRecognizers.Add(gestStackRight);

            var gestStackLeft = new TapGestureRecognizer();
            // Previous image, wrapping to the last. Example with 3 images: 0, then 2, 1, 0. Same
            // tap feedback and no-image guard as the right arrow.
            gestStackLeft.Tapped += async (s, e) =>
            {
                if (images.Count > 0) {
                    await left.ScaleTo(.6, 40, Easing.CubicOut);
                    if (images.Count>0 && item.id_imagen>0) {
                        imgprod.GestureRecognizers.Clear();
                        item.id_imagen--;
                        OnMoveNext(images, item, imgprod, bulletsLayout);
                    }
                    else {
                        // Wraps to the last index of the sorted list.
                        item.id_imagen = images.Count-1;
                        OnMoveNext(images, item, imgprod, bulletsLayout);
                    }
                    await left.ScaleTo(1, 40, Easing.CubicIn);
                }
            };
            stackLeft.GestureRecognizers.Add(gestStackLeft);

            // Left arrow, image cell and right arrow sit side by side in one horizontal row.
            stackImage.Children.Add(stackLeft);
            stackImage.Children.Add(gridImage);
            stackImage.Children.Add(stackRight);

            // Draws one dot per image, with the dot at item.id_imagen highlighted.
            DrawBullets(bulletsLayout, images.Count, item.id_imagen);

            var gestImage = new TapGestureRecognizer();
            // Zoom needs a connection and at least one image. The current image's media URL under
            // RestURL.rootURI is checked first, and the zoom popup opens only when UrlIsValid
            // returns 1 and no popup is open. Any other result shows the not-available alert.
            gestImage.Tapped += (s, e) =>
            {
                if (CrossConnectivity.Current.IsConnected) {
                    if (images.Count > 0)
                    {
                        if (Util.UrlIsValid(RestURL.rootURI + images[item.id_imagen].img_media) == 1)
                        {
                            // Zoom image
                            if (!PopupPage.isOpen)
                            {
                                Navigation.PushPopupAsync(new PopupPage(item, images[item.id_imagen].ean, RestURL.rootURI + images[item.id_imagen].img_media), true);
                            }
                        }
                        else {
                            DisplayAlert("Telnevex", "Imagen no disponible.", "Aceptar");
                        }
                    }
                } else
                {
                    DisplayAlert("Telnevex", "Necesita conexión para esta acción.", "Aceptar");
                }
            };
            // This is the handler the arrows remove; after the first move, the one from OnMoveNext
            // replaces it.
            imgprod.GestureRecognizers.Add(gestImage);

            CustomLabel labelCluster = new CustomLabel { Text = "CLUSTER" };
            labelCluster.FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20;
            labelCluster.FontFamily = "Montserrat-SemiBold";
            labelCluster.TextColor = Color.FromHex("#727273");
            labelCluster.HorizontalOptions = LayoutOptions.Start;
            labelCluster.HorizontalTextAlignment = TextAlignment.Start;
            labelCluster.VerticalOptions = LayoutOptions.Start;

            var gestCluster = new TapGestureRecognizer();
            gestCluster.Tapped += (sender, e) =>
            {
                // Lists the product's clusters by orden, one per line. An empty list gives a
                // no-data alert instead. The same recognizer is attached to both the Argentina and
                // the Chile cluster labels and their magnifier icons.
                string clusterlist = string.Empty;
                List<cluster_new> clusters = App.Database.GetProdClusterNew(item.ean);
                foreach (var cluster in clusters.OrderBy(c => c.orden))
                {
                    clusterlist += cluster.nombre + System.Environment.NewLine;
                }

                if (clusterlist.Length == 0)
                {
                    DisplayAlert("Telnevex", "No se encontraron datos en esta sección.", "Aceptar");
                    return;
                }

                // The cluster list itself is shown as the alert's message text.
                DisplayAlert("Cluster", clusterlist, "Cerrar");
            };
            labelCluster.GestureRecognizers.Add(gestCluster);

            Image lupaCluster = new Image { Source = "lupa_precio.png", WidthRequest = 15 };
            lupaCluster.GestureRecognizers.Add(gestCluster);

            // Ean
            StackLayout eanNuevo = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            // Argentina's first column: new EAN, new FERT and the cluster link. Every value goes
            // through ReplaceEmpty, so missing data shows as "-".
            eanNuevo.Children.Add(new CustomLabel
            {
                Text = "EAN NUEVO",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanNuevo.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.ean),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            // White BoxViews act as vertical spacers between label pairs: 10 on tablets, 25 on
            // phones.
            eanNuevo.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });

            // Fert
            eanNuevo.Children.Add(new CustomLabel
            {
                Text = "FERT NUEVO",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanNuevo.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.fert),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanNuevo.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });

            eanNuevo.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    labelCluster,
                    lupaCluster
                }
            });

            // EAN - UPB
            StackLayout eanNuevoUpb = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            // Chile's first column: EAN and UPB.
            eanNuevoUpb.Children.Add(new CustomLabel
            {
                Text = "EAN",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanNuevoUpb.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.ean),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanNuevoUpb.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            eanNuevoUpb.Children.Add(new CustomLabel
            {
                Text = "UPB",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanNuevoUpb.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.upb),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });

            // EAN - EAN DISPLAY
            StackLayout eanDisplay = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            // First column for any country other than Argentina or Chile: EAN, EAN DISPLAY and a
            // flag row.
            eanDisplay.Children.Add(new CustomLabel
            {
                Text = "EAN",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanDisplay.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.ean),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanDisplay.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            eanDisplay.Children.Add(new CustomLabel
            {
                Text = "EAN DISPLAY",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanDisplay.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.ean_display),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanDisplay.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            eanDisplay.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    new CustomLabel {
                        // The flag row reads ALTO EN AZÚCAR from item.azucar for countries other
                        // than "ar", and is hidden for "uy". A stored "0" shows toggle_on; any
                        // other value, including null, shows toggle_off.
                        Text = App.Pais != "ar" ? "ALTO EN AZÚCAR" : "SIN TACC",
                        FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                        IsVisible = App.Pais != "uy",
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#727273"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start
                    },
                    new Image {
                        Source = App.Pais != "ar" ? (item.azucar == "0" ? "toggle_on.png" : "toggle_off.png") : (item.tacc == "0" ? "toggle_on.png" : "toggle_off.png"),
                        WidthRequest = 15,
                        IsVisible = App.Pais != "uy"
                    }
                }
            });

            // EAN VIEJO - FERT VIEJO
            StackLayout eanViejo = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            // Argentina's second column: old EAN, old FERT and the SIN TACC flag from item.tacc.
            eanViejo.Children.Add(new CustomLabel
            {
                Text = "EAN VIEJO",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanViejo.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.ean_viejo),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanViejo.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            eanViejo.Children.Add(new CustomLabel
            {
                Text = "FERT VIEJO",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanViejo.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.fert_viejo),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanViejo.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            eanViejo.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    new CustomLabel {
                        Text = "SIN TACC",
                        FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#727273"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start
                    },
                    new Image {
                        Source = item.tacc == "0" ? "toggle_on.png" : "toggle_off.png",
                        WidthRequest = 15
                    }
                }
            });

            // SAP - CLUSTER
            CustomLabel labelClusterSap = new CustomLabel { Text = "CLUSTER" };
            labelClusterSap.FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20;
            labelClusterSap.FontFamily = "Montserrat-SemiBold";
            labelClusterSap.TextColor = Color.FromHex("#727273");
            labelClusterSap.HorizontalOptions = LayoutOptions.Start;
            labelClusterSap.HorizontalTextAlignment = TextAlignment.Start;
            labelClusterSap.VerticalOptions = LayoutOptions.Start;
            // Chile's cluster link reuses the recognizer built for the Argentina column, so both
            // show the same list for this product.
            labelClusterSap.GestureRecognizers.Add(gestCluster);

            Image lupaClusterSap = new Image { Source = "lupa_precio.png", WidthRequest = 15 };
            lupaClusterSap.GestureRecognizers.Add(gestCluster);

            // Chile's second column: SAP and the cluster link.
            StackLayout sapCluster = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            sapCluster.Children.Add(new CustomLabel
            {
                Text = "SAP",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            sapCluster.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.sap),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            sapCluster.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            sapCluster.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    labelClusterSap,
                    lupaClusterSap
                }
            });

            // FERT - GRAMAJE
            StackLayout fertGramaje = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            // Second column for other countries. The first label reads SAP for "py" and FERT
            // otherwise, but the value below is item.fert in both cases.
            fertGramaje.Children.Add(new CustomLabel
            {
                Text = App.Pais == "py" ? "SAP" : "FERT",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            fertGramaje.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.fert),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            fertGramaje.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            fertGramaje.Children.Add(new CustomLabel
            {
                Text = "GRAMAJE",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            fertGramaje.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.gramaje),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            fertGramaje.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            fertGramaje.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    new CustomLabel {
                        Text = "SIN TACC",
                        IsVisible = App.Pais != "ar",
                        FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#727273"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start
                    },
                    new Image {
                        Source = item.tacc == "0" ? "toggle_on.png" : "toggle_off.png",
                        WidthRequest = 15,
                        IsVisible = App.Pais != "ar"
                    }
                }
            });

            // Detalle de precios
            Image precioPopup = new Image { Source = "lupa_precio.png", HeightRequest = 15 };
            // Opens the price detail popup for this product's id and ean unless a popup is already
            // open. The magnifier sits beside the PRECIO label in upbPrecio.
            var gestPrecio = new TapGestureRecognizer();
            gestPrecio.Tapped += async (s, e) =>
            {
                if (!PopupPage.isOpen)
                {
                    await Navigation.PushPopupAsync(new PopupPage(item.id, item.ean), true);
                }
            };
            precioPopup.GestureRecognizers.Add(gestPrecio);

            // DUN - UPB
            StackLayout dunUpb = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            // Argentina's third column: DUN and UPB.
            dunUpb.Children.Add(new CustomLabel
            {
                Text = "DUN",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            dunUpb.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.dun),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            dunUpb.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            dunUpb.Children.Add(new CustomLabel
            {
                Text = "UPB",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            dunUpb.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.upb),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });

            // UPB - UNIDADES
            StackLayout upbPrecio = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            // Third column for other countries. The label reads UPB but shows item.unidades,
            // followed by PRECIO with its magnifier and the item.precio value.
            upbPrecio.Children.Add(new CustomLabel
            {
                Text = "UPB",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            upbPrecio.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.unidades),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });

            upbPrecio.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            upbPrecio.Children.Add(new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    new CustomLabel {
                        Text = "PRECIO",
                        FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#727273"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start
                    },
                    precioPopup
                }
            });

            upbPrecio.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.precio),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });

            // ERP CL
            StackLayout erp = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            // Chile's third column: ERP only.
            erp.Children.Add(new CustomLabel
            {
                Text = "ERP",
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            erp.Children.Add(new CustomLabel
            {
                Text = ReplaceEmpty(item.erp),
                FontSize = Device.Idiom == TargetIdiom.Tablet ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });

            StackLayout eanNuevoUpbStack = new StackLayout();
            eanNuevoUpbStack.Padding = new Thickness(0, 10, 0, 10);
            eanNuevoUpbStack.HorizontalOptions = LayoutOptions.FillAndExpand;
            eanNuevoUpbStack.Orientation = StackOrientation.Horizontal;
            // The three columns, with grey dividers, are picked by App.Pais. "ar" gives eanNuevo,
            // eanViejo and dunUpb; "cl" gives eanNuevoUpb, sapCluster and erp; any other value
            // gives eanDisplay, fertGramaje and upbPrecio. The blocks not picked are built but
            // never placed.
            eanNuevoUpbStack.Children.Add(App.Pais == "ar" ? eanNuevo : App.Pais == "cl" ? eanNuevoUpb : eanDisplay);
            eanNuevoUpbStack.Children.Add(
                new BoxView
                {
                    Color = Color.FromHex("#bababc"),
                    WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 0.5 : 2,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                }
            );
            eanNuevoUpbStack.Children.Add(App.Pais == "ar" ? eanViejo : App.Pais == "cl" ? sapCluster : fertGramaje);
            eanNuevoUpbStack.Children.Add(
                new BoxView
                {
                    Color = Color.FromHex("#bababc"),
                    WidthRequest = Device.Idiom == TargetIdiom.Tablet ? 0.5 : 2,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                }
            );
            eanNuevoUpbStack.Children.Add(App.Pais == "ar" ? dunUpb : App.Pais == "cl" ? erp : upbPrecio);


            // Compartir imagen
            CustomLabel compartir = new CustomLabel();
            compartir.Text = "COMPARTIR IMAGEN";
            compartir.FontSize = Device.Idiom == TargetIdiom.Tablet ? 12 : 18;
            compartir.FontFamily = "Montserrat-Light";
            compartir.TextColor = Color.FromHex("#ffffff");
            compartir.HorizontalOptions = LayoutOptions.CenterAndExpand;
            compartir.HorizontalTextAlignment = TextAlignment.Center;

            var gestCompartir = new TapGestureRecognizer();
            gestCompartir.Tapped += async (s, e) =>
            {
               // Disabled while working so repeated taps do not start several shares. Every exit
               // path re-enables the button.
               compartir.IsEnabled = false;
                // Sharing needs a connection and an IMG-SHOT image for the product's ean whose
                // img_alta URL passes UrlIsValid with 1. Storage permission is requested when not
                // granted, and the share call runs after the request either way. The product name
                // and the image URL go to the platform IShare service.
                try {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        UserDialogs.Instance.ShowLoading("Cargando...");

                        var img = App.Database.GetImagesByEan(item.ean).Where(i => i.tipo == "IMG-SHOT").FirstOrDefault();
                        
                        // No IMG-SHOT image stored for this ean: close the overlay, explain, and
                        // stop.
                        if (img == null)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "Imagen no disponible.", "Aceptar");
                            compartir.IsEnabled = true;
                            return;
                        }
                    
                        if (Util.UrlIsValid(img.img_alta) == 1)
                        {
                            var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
                            if (status != PermissionStatus.Granted)
                            {
                                await CrossPermissions.Current.RequestPermissionsAsync(Permission.Storage);
                            }
                            DependencyService.Get<IShare>().ShareText(item.nombre, img.img_alta);
                            compartir.IsEnabled = true;
                        }
                        else
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "Imagen no disponible.", "Aceptar");
                            compartir.IsEnabled = true;
                            return;
                        }

                        // The loading overlay is hidden only after the share call returns.
                        UserDialogs.Instance.HideLoading();
                        return;
                    }
                    // Offline: no loading overlay was shown, so only the alert is needed.
                    await DisplayAlert("Telnevex", "Necesita conexión para esta acción.", "Aceptar");
                    compartir.IsEnabled = true;
                } catch (Exception)
                {
                    // Any exception, including from the permission calls, closes the overlay and
                    // reports a generic share error.
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert("Telnevex", "Ocurrió un error al compartir la imagen.", "Aceptar");
                    compartir.IsEnabled = true;
                }
            };
            compartir.GestureRecognizers.Add(gestCompartir);

            // Argumentos
            CustomLabel argumentos = new CustomLabel();
            argumentos.Text = "ARGUMENTOS";
            argumentos.FontSize = Device.Idiom == TargetIdiom.Tablet ? 12 : 18;
            argumentos.FontFamily = "Montserrat-Light";
            argumentos.TextColor = Color.FromHex("#ffffff");
            argumentos.HorizontalOptions = LayoutOptions.CenterAndExpand;
            argumentos.HorizontalTextAlignment = TextAlignment.Center;
            // Hidden for Argentina.
            argumentos.IsVisible = (App.Pais != "ar");

            var gestArgumentos = new TapGestureRecognizer();
            gestArgumentos.Tapped += async (s, e) =>
            {
                argumentos.IsEnabled = false;
                try {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        // UrlIsValid gives three outcomes for the PDF at RestURL.argumentosURI
                        // plus the ean plus ".pdf". 1 opens it in a popup through the Google Docs
                        // embedded viewer, 0 reports an access problem, and any other value shows
                        // a coming-soon notice.
                        var status = Util.UrlIsValid(RestURL.argumentosURI + item.ean + ".pdf");
                        if (status == 1)
                        {
                            // When a popup is already open, no second one is pushed.
                            if (!PopupPage.isOpen)
                            {
                                await Navigation.PushPopupAsync(new PopupPage("https://docs.google.com/gview?embedded=true&url=" + RestURL.argumentosURI + item.ean + ".pdf"), true);
                                argumentos.IsEnabled = true;
                                return;
                            }
                            // Reached when a popup was already open: nothing is pushed and the
                            // label is re-enabled.
                            argumentos.IsEnabled = true;
                        }
                        else if (status == 0)
                        {
                            await DisplayAlert("Telnevex", "No se pudo acceder a la pantalla de argumentos, verifique su conexión e intente nuevamente.", "Aceptar");
                            argumentos.IsEnabled = true;
                            return;
                        }
                        else
                        {
                            await DisplayAlert("Telnevex", "Proximamente.", "Aceptar");
                            argumentos.IsEnabled = true;
                            return;
                        }
                    }
                    else
                    {
                        await DisplayAlert("Telnevex", "Necesita conexión para esta acción.", "Aceptar");
                        argumentos.IsEnabled = true;
                    }
                } catch (Exception)
                {
                    await DisplayAlert("Telnevex", "Ocurrió un error al acceder a la pantalla de argumentos.", "Aceptar");
                    argumentos.IsEnabled = true;
                }
            };
            argumentos.GestureRecognizers.Add(gestArgumentos);

            // Datos E-Commerce
            var gestDatosEcommerceS = new TapGestureRecognizer();
            gestDatosEcommerceS.Tapped += async (s, e) =>
            {
                // The e-commerce popup needs a non-empty ecomm_titulo. The description, nutrition
                // info and keywords are passed as they are, even when empty.
                if(!string.IsNullOrEmpty(item.ecomm_titulo)) {
                    if (!PopupPage.isOpen)
                    {
                        await Navigation.PushPopupAsync(new PopupPage(item.ecomm_titulo, item.ecomm_descripcion, item.ecomm_info_nutri, item.ecomm_keywords), true);
                    }
                } else {
                    await DisplayAlert("Telnevex", "Datos E-Commerce no disponibles.", "Aceptar");
                }
            };

            var frameArgumentos = new Frame
            {
                Padding = Device.Idiom == TargetIdiom.Tablet ? new Thickness(15,10) : new Thickness(25,20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = gridHeader.BackgroundColor,
                CornerRadius = 3,
                HasShadow = false
            };
            frameArgumentos.Content = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new CustomLabel
                    {
                        Text = "|",
						FontSize = Device.Idiom == TargetIdiom.Tablet ? 12 : 18,
						FontFamily = "Montserrat-Light",
						TextColor = Color.FromHex("#ffffff"),
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						HorizontalTextAlignment = TextAlignment.Center
                    },
                    compartir,
                    new CustomLabel
                    {
                        Text = "|",
						FontSize = Device.Idiom == TargetIdiom.Tablet ? 12 : 18,
						FontFamily = "Montserrat-Light",
						TextColor = Color.FromHex("#ffffff"),
						HorizontalOptions = LayoutOptions.CenterAndExpand,
						HorizontalTextAlignment = TextAlignment.Center
                    }
                }
            };

            // Second COMPARTIR IMAGEN label wired to the same share handler. This one is placed
            // for Argentina and Chile, while compartir is placed for the other countries.
            CustomLabel compartirImagen = new CustomLabel { Text = "COMPARTIR IMAGEN" };
            compartirImagen.FontSize = Device.Idiom == TargetIdiom.Tablet ? 12 : 18;
            compartirImagen.FontFamily = "Montserrat-Light";
            compartirImagen.TextColor = Color.FromHex("#ffffff");
            compartirImagen.HorizontalOptions = LayoutOptions.CenterAndExpand;
            compartirImagen.HorizontalTextAlignment = TextAlignment.Center;
            compartirImagen.GestureRecognizers.Add(gestCompartir);

            CustomLabel datosEcommerce = new CustomLabel { Text = "DATOS E-COMMERCE" };
            datosEcommerce.FontSize = Device.Idiom == TargetIdiom.Tablet ? 12 : 18;
            datosEcommerce.FontFamily = "Montserrat-Light";
            datosEcommerce.TextColor = Color.FromHex("#ffffff");
            datosEcommerce.HorizontalOptions = LayoutOptions.CenterAndExpand;
            datosEcommerce.HorizontalTextAlignment = TextAlignment.Center;
            datosEcommerce.GestureRecognizers.Add(gestDatosEcommerceS);

            // Button frames take the header colour current at build time, so they match the
            // category that was tapped.
            var frame_comshare = new Frame
            {
                Padding = Device.Idiom == TargetIdiom.Tablet ? new Thickness(15, 10) : new Thickness(25, 20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = gridHeader.BackgroundColor,
                CornerRadius = 3,
                HasShadow = false,
                Content = compartirImagen
            };

            var frame_datosEcommerceS = new Frame
            {
                Padding = Device.Idiom == TargetIdiom.Tablet ? new Thickness(15, 10) : new Thickness(25, 20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = gridHeader.BackgroundColor,
                CornerRadius = 3,
                HasShadow = false,
                Content = datosEcommerce
            };

            // Argentina's action row: e-commerce data and share image side by side.
            var layout_comShare = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = {
                    frame_datosEcommerceS,
                    frame_comshare
                }
            };

            // Contenido
            stack.Children.Add(prodLabel);

            // Card order from top: name, activation date when shown, description, spacer, image
            // carousel, dots, spacer, data columns, actions, spacer.
            if(showFechaActivacion)
                stack.Children.Add(fechaActivacion);

            stack.Children.Add(prodLabelDesc);
            stack.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 20});
            stack.Children.Add(stackImage);
            stack.Children.Add(bulletsLayout);
            stack.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 20});
            stack.Children.Add(eanNuevoUpbStack);
            // Action row by country: "ar" gets e-commerce data plus share, "cl" a single share
            // frame holding compartirImagen, and any other country a single share frame holding
            // compartir.
            if (App.Pais == "ar") {
                stack.Children.Add(layout_comShare);
            } else {
                var frame_compartirCl = new Frame
                {
                    Padding = Device.Idiom == TargetIdiom.Tablet ? new Thickness(15, 10) : new Thickness(25, 20),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = gridHeader.BackgroundColor,
                    CornerRadius = 3,
                    HasShadow = false,
                    Content = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Children = { compartirImagen }
                    }
                };

                var frame_compartir = new Frame
                {
                    Padding = Device.Idiom == TargetIdiom.Tablet ? new Thickness(15, 10) : new Thickness(25, 20),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = gridHeader.BackgroundColor,
                    CornerRadius = 3,
                    HasShadow = false,
                    Content = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Children = { compartir }
                    }
                };

                stack.Children.Add(App.Pais == "cl" ? frame_compartirCl : frame_compartir);
            }
            stack.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = Device.Idiom == TargetIdiom.Tablet ? 10 : 20});

            return stack;
        }

        /// <summary>
        /// Evalua si el texto viene vacio, si es asi muestra '-'
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string ReplaceEmpty(string text)
        {
            // Null or zero-length text becomes "-". Whitespace-only text is returned unchanged.
            if (text == null || text.Length == 0)
            {
                return "-";
            }

            return text;
        }

        /// <summary>
        /// Shows the image at item.id_imagen after an arrow tap, attaches a fresh zoom tap and
        /// redraws the dots. The arrow handlers keep item.id_imagen within the images list before
        /// calling.
        /// </summary>
        private void OnMoveNext(List<producto_imagen> images, productos item, Image imgprod, StackLayout bulletsLayout)
        {
            // When the stored bytes at the new index are null, the previous picture stays on
            // screen while the dots still move to the new index.
            if (images[item.id_imagen].imagen != null)
            {
                imgprod.Source = images[item.id_imagen].imagen != null ? ImageSource.FromStream(() => new MemoryStream(images[item.id_imagen].imagen)) : Util.GetIcono(3);
            }

            // On every platform the tap recognizer, which the arrows removed, is replaced so
            // exactly one zoom handler stays attached. This handler skips the URL check done by
            // the first one.
            imgprod.GestureRecognizers.Clear();
            var gestImage = new TapGestureRecognizer();
            gestImage.Tapped += (s, e) =>
            {
                if (CrossConnectivity.Current.IsConnected) {
                    if (!PopupPage.isOpen)
                    {

                        // The index is read when tapped, so the popup opens whichever image is
                        // current by then.
                        Navigation.PushPopupAsync(new PopupPage(item, images[item.id_imagen].ean, RestURL.rootURI + images[item.id_imagen].img_media), true);
                    }
                } else {
                    DisplayAlert("Telnevex", "Necesita conexión para esta acción.", "Aceptar");
                }
            };
            imgprod.GestureRecognizers.Add(gestImage);
            // Dots follow the new index.
            DrawBullets(bulletsLayout, images.Count, item.id_imagen);
        }
        /// <summary>
        /// Replaces the dots in layout with count images: the one at id_imagen uses dot_c and the
        /// rest use dot_g. A count of 0 leaves it empty, and an id_imagen outside 0 to count-1
        /// highlights none. Example: count 3 and id_imagen 1 give dot_g, dot_c, dot_g.
        /// </summary>
        private void DrawBullets(StackLayout layout, int count, int id_imagen)
        {
            layout.Children.Clear();
            for (int i = 0; i < count; i++)
            {
                Image radio = new Image();
                if (i == id_imagen)
                {
                    radio = new Image { Source = "dot_c", WidthRequest = 10 };
                }
                else
                {
                    radio = new Image { Source = "dot_g", WidthRequest = 10 };
                }

                layout.Children.Add(radio);
            }
        }
    }
}
