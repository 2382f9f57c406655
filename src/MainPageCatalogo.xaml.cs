/*
 * Drives a three-level product catalogue screen that is rebuilt in code at each step: a grid of
 * categories, then a grid of brands for the chosen category with an expandable list of
 * subcategories, then product cards for the chosen subcategory. The fields nivel, id_categoria,
 * id_marca, id_subcategoria and the cached marcas list hold the selection. Tap handlers set them
 * and call ShowCategorias, ShowMarcas or ShowProductos, which clear stackMenu and stackHeader and
 * refill them through DrawCategoria, DrawMarcas and DrawProducto. The back button walks nivel down
 * one step at a time and pops the page at level 0. A search prompt and two extra constructors can
 * show any product list directly, and what each card shows depends on App.Pais.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acr.UserDialogs;
using Telnevex.Interfaces;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Telnevex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPageCatalogo : CustomPage
    {
        /// <summary>
        /// Brands of the current category. ShowMarcas builds this list when id_marca is 0, and
        /// DrawMarcas reuses it unchanged when a brand is expanded. DrawMarcas may append an entry
        /// with id -1 for the infaltable products, and that entry stays in the list until
        /// ShowMarcas rebuilds it.
        /// </summary>
        List<marca> marcas;
        /// <summary>
        /// Current selection, shared by all tap handlers. A zero id means nothing is chosen at that
        /// level. ShowProductos with no list filters the catalogue on all three ids, and id_marca
        /// -1 marks the infaltable entry.
        /// </summary>
        long id_categoria, id_marca, id_subcategoria;
        /// <summary>
        /// DrawMarcas sets this to 1, or to 2 once a brand is expanded. The back handlers read it
        /// to decide which screen to rebuild.
        /// </summary>
        int nivel;//0: Categoria, 1: Marca, 2:Subcategoria

        /// <summary>
        /// Opens the catalogue at the category level. It logs an analytics event named from
        /// App.Pais in upper case, adjusts the header on some iPhone models and wires the menu,
        /// back and search taps. It ends with ShowCategorias, which draws the first grid while
        /// nivel is still 0.
        /// </summary>
        public MainPageCatalogo()
        {
            InitializeComponent();
            // The event name is "event_" followed by the upper-cased App.Pais, for example
            // "event_CL" for "cl", and the same code is passed as the second argument.
            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Catálogos");
            // The smaller header icons and the 30-point top padding apply only to iPhone models
            // 10 to 14.
            if (DeviceInfo.Model.ToLower().Contains("iphone")
                && (DeviceInfo.Model.ToLower().Contains("10") || DeviceInfo.Model.ToLower().Contains("11") || DeviceInfo.Model.ToLower().Contains("12") || DeviceInfo.Model.ToLower().Contains("13")
                || DeviceInfo.Model.ToLower().Contains("14")))
            {
                imgAtras.HeightRequest = 25;
                imgAtras.WidthRequest = 25;
                btnSearch.HeightRequest = 25;
                btnSearch.WidthRequest = 25;
                gridHeader.Padding = new Thickness(5, 30, 5, 0);
            }
            var tapMenu = new TapGestureRecognizer();
            // Opening the side menu only sets App.menu.IsPresented and leaves the page state
            // untouched.
            tapMenu.Tapped += (sender, e) => { App.menu.IsPresented = true; };
            imgMenu.GestureRecognizers.Add(tapMenu);

            var tapBack = new TapGestureRecognizer();
            tapBack.Tapped += async (s, e) =>
            {
                // The backgrounds go back to the shared grey because ShowProductos turns them
                // white, and neither ShowCategorias nor ShowMarcas resets stackMain.
                stackMain.BackgroundColor = Color.FromHex("#f6f6f6");
                stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
                stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

                // Resets the static PopupPage.isOpen flag, which the image and e-commerce taps
                // check before pushing a popup.
                PopupPage.isOpen = false;
                // Each step undoes one level. On a product list reached from a brand (nivel 2),
                // back clears id_subcategoria and id_marca, sets nivel 1 and calls ShowMarcas,
                // which rebuilds the brand list for id_categoria with nothing expanded. A second
                // back at nivel 1 returns to the categories, and a third at 0 pops the page. A
                // search result keeps whatever nivel was current when the search ran, so searching
                // from the brands and pressing back shows the categories.
                switch (nivel)
                {
                    case 0:
                        // At level 0 there is nothing left to undo, so the page itself is removed
                        // from the navigation stack.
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
            btnBack.GestureRecognizers.Add(tapBack);

            //Buscador
            var searchtap = new TapGestureRecognizer();
            searchtap.Tapped += async (s, e) =>
            {
                // Ok is false when the prompt is cancelled. Blank or whitespace-only text is
                // ignored too, so the screen stays as it is.
                var pResult = await UserDialogs.Instance.PromptAsync(new PromptConfig { InputType = InputType.Name, OkText = "Buscar", Title = "Ingresa tu búsqueda" });
                if (pResult.Ok && !String.IsNullOrWhiteSpace(pResult.Text))
                {
                    try
                    {
                        // Matches the text as a case-insensitive substring of ean, nombre, fert,
                        // descripcion or erp and skips null fields. For example, "ABC" finds a
                        // product whose nombre is "Galleta abc" because both sides are lowered.
                        // The whole catalogue is scanned on each search.
                        var productos = App.Database.GetCatalogo()
                            .Where(x => ((x.ean != null && x.ean.ToLower().Contains(pResult.Text.ToLower()))
                                   || (x.nombre != null && x.nombre.ToLower().Contains(pResult.Text.ToLower()))
                                   || (x.fert != null && x.fert.ToLower().Contains(pResult.Text.ToLower()))
                                   || (x.descripcion != null && x.descripcion.ToLower().Contains(pResult.Text.ToLower()))
                                   || (x.erp != null && x.erp.ToLower().Contains(pResult.Text.ToLower()))))
                            .ToList();

                        // An empty result keeps the current screen and only shows the alert.
                        if (productos.Count == 0)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "La búsqueda no arrojó ningún resultado.", "Cerrar");
                        }
                        else
                        {
                            // Passing a non-null list makes ShowProductos skip the category header
                            // and the database query. It also leaves nivel and the ids as they
                            // were.
                            ShowProductos(productos);
                        }

                        UserDialogs.Instance.HideLoading();
                    }
                    catch(Exception ex)
                    {
                        // Any exception from the query or from drawing the cards is written to the
                        // console and reported with a generic alert.
                        UserDialogs.Instance.HideLoading();
                        Console.WriteLine(ex.Message);
                        await DisplayAlert("Telnevex", "Ocurrió un error al realizar la búsqueda.", "Cerrar");
                    }
                }
            };
            btnSearch.GestureRecognizers.Add(searchtap);
            // The first screen is the category grid. id_marca is still 0 here, which matters
            // because a category tap calls ShowMarcas, and ShowMarcas branches on id_marca.
            ShowCategorias();
        }

        /// <summary>
        /// Opens the page directly on a given product list, with the same analytics, header sizing,
        /// menu, back and search wiring as the catalogue constructor. The list must not be empty,
        /// since ShowProductos reads its first element. No category header is drawn, because a list
        /// is passed.
        /// </summary>
        public MainPageCatalogo(List<productos> productos)
        {
            InitializeComponent();
            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Catálogos");
            if (DeviceInfo.Model.ToLower().Contains("iphone")
                && (DeviceInfo.Model.ToLower().Contains("10") || DeviceInfo.Model.ToLower().Contains("11") || DeviceInfo.Model.ToLower().Contains("12") || DeviceInfo.Model.ToLower().Contains("13")
                || DeviceInfo.Model.ToLower().Contains("14")))
            {
                imgAtras.HeightRequest = 25;
                imgAtras.WidthRequest = 25;
                btnSearch.HeightRequest = 25;
                btnSearch.WidthRequest = 25;
                gridHeader.Padding = new Thickness(5, 30, 5, 0);
            }
            var tapMenu = new TapGestureRecognizer();
            tapMenu.Tapped += (sender, e) => { App.menu.IsPresented = true; };
            imgMenu.GestureRecognizers.Add(tapMenu);

            var tapBack = new TapGestureRecognizer();
            // On this page nivel never leaves 0, since only product cards are shown, so back
            // always pops the page.
            tapBack.Tapped += async (s, e) =>
            {
                stackMain.BackgroundColor = Color.FromHex("#f6f6f6");
                stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
                stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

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
            btnBack.GestureRecognizers.Add(tapBack);

            var searchtap = new TapGestureRecognizer();
            searchtap.Tapped += async (s, e) =>
            {
                var pResult = await UserDialogs.Instance.PromptAsync(new PromptConfig { InputType = InputType.Name, OkText = "Buscar", Title = "Ingresa tu búsqueda" });
                if (pResult.Ok && !String.IsNullOrWhiteSpace(pResult.Text))
                {
                    try
                    {
                        // Same case-insensitive substring search as the catalogue constructor, but
                        // over ean, nombre, fert and descripcion only.
                        var prods = App.Database.GetCatalogo()
                            .Where(x => ((x.ean != null && x.ean.ToLower().Contains(pResult.Text.ToLower()))
                                   || (x.nombre != null && x.nombre.ToLower().Contains(pResult.Text.ToLower()))
                                   || (x.fert != null && x.fert.ToLower().Contains(pResult.Text.ToLower()))
                                   || (x.descripcion != null && x.descripcion.ToLower().Contains(pResult.Text.ToLower()))))
                            .ToList();

                        if (prods.Count == 0)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "La búsqueda no arrojó ningún resultado.", "Cerrar");
                        }
                        else
                        {
                            ShowProductos(prods);
                        }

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
            btnSearch.GestureRecognizers.Add(searchtap);

            ShowProductos(productos);
        }
        /// <summary>
        /// Opens the page on one product, wrapped in a one-element list for ShowProductos. This
        /// constructor logs no analytics event and makes no iPhone header adjustment. Its search
        /// uses ean, nombre, fert and descripcion.
        /// </summary>
        public MainPageCatalogo(productos producto)
        {
            InitializeComponent();

            //Menu
            var tapMenu = new TapGestureRecognizer();
            tapMenu.Tapped += (sender, e) => { App.menu.IsPresented = true; };
            imgMenu.GestureRecognizers.Add(tapMenu);

            var tapBack = new TapGestureRecognizer();
            // As in the list constructor, nivel stays 0 here because only product cards are shown,
            // so back always pops the page.
            tapBack.Tapped += async (s, e) =>
            {
                stackMain.BackgroundColor = Color.FromHex("#f6f6f6");
                stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
                stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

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
            btnBack.GestureRecognizers.Add(tapBack);

            var searchtap = new TapGestureRecognizer();
            searchtap.Tapped += async (s, e) => {
                var pResult = await UserDialogs.Instance.PromptAsync(new PromptConfig { InputType = InputType.Name, OkText = "Buscar", Title = "Ingresa tu búsqueda" });
                if (pResult.Ok && !String.IsNullOrWhiteSpace(pResult.Text))
                {
                    try
                    {
                        var prods = App.Database.GetCatalogo()
                            .Where(x => ((x.ean != null && x.ean.ToLower().Contains(pResult.Text.ToLower()))
                                   || (x.nombre != null && x.nombre.ToLower().Contains(pResult.Text.ToLower()))
                                   || (x.fert != null && x.fert.ToLower().Contains(pResult.Text.ToLower()))
                                   || (x.descripcion != null && x.descripcion.ToLower().Contains(pResult.Text.ToLower()))))
                            .ToList();

                        // Here the empty case returns early, so the products already on screen
                        // stay.
                        if (prods.Count == 0)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "La búsqueda no arrojó ningún resultado.", "Cerrar");
                            return;
                        }

                        ShowProductos(prods);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        await DisplayAlert("Telnevex", "Ocurrió un error al realizar la búsqueda.", "Cerrar");
                    }
                }
            };
            btnSearch.GestureRecognizers.Add(searchtap);

            ShowProductos(new List<productos> { producto });
        }

        /// <summary>
        /// Resets to the category grid. It empties both containers, hides the header strip and
        /// restores the default header colour #3a68af, which a category tap later replaces with
        /// that category's own colour.
        /// </summary>
        void ShowCategorias()
        {
            stackMenu.Children.Clear();
            stackHeader.Children.Clear();
            stackHeader.IsVisible = false;

            stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
            gridHeader.BackgroundColor = Color.FromHex("#3a68af");
            stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

            stackMenu.Children.Add(DrawCategoria());
        }
        /// <summary>
        /// Called with id_marca 0, this rebuilds the brand list for id_categoria. Called after a
        /// brand tap, it looks up that brand's subcategories instead. A brand with exactly one
        /// subcategory skips the list and opens its products at once; otherwise DrawMarcas redraws
        /// the same brands with the tapped one expanded.
        /// </summary>
        void ShowMarcas()
        {

            stackMenu.Children.Clear();
            stackHeader.Children.Clear();
            stackHeader.IsVisible = false;

            stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
            stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

            if (id_marca == 0)
            {
                // Joins each catalogue product to its brand, keeps the products of the current
                // category and sorts them by the brand's orden. At this point a brand appears once
                // per product.
                var respMarcas = App.Database.GetCatalogo().Join(App.Database.GetMarcas(false), prod => prod.marca, marca => marca.id, (prod, marca) => new { Prod = prod, Marca = marca })
               .Where(p => p.Prod.categoria == id_categoria).OrderBy(m => m.Marca.orden);

                // Grouping by brand name collapses those repeats, and taking the first row of each
                // group and then its Marca gives the distinct brands. For example, products P1 and
                // P2 of brand A and P3 of brand B give [A, B] when A.orden is lower. Two brand
                // records with the same nombre also collapse into one.
                marcas = respMarcas.GroupBy(p => p.Marca.nombre).Select(p => p.First()).ToList().Select(p => p.Marca).ToList();
            }
            else
            {
                // Same join pattern on subcategories, limited to products of both the current
                // category and the tapped brand, and ordered by the subcategory's orden.
                var respsubclist = App.Database.GetCatalogo().Join(App.Database.GetSubcategorias(), prod => prod.subcategoria, subcat => subcat.id, (prod, subcat) => new { Prod = prod, Subcat = subcat })
                    .Where(p => p.Prod.categoria == id_categoria && p.Prod.marca == id_marca).OrderBy(m => m.Subcat.orden);

                // Keeps one entry per subcategory name. For example, five products spread over
                // subcategories S1 and S2 give two entries.
                var list_subcats = respsubclist.GroupBy(p => p.Subcat.nombre).Select(p => p.First()).ToList();

                // With a single subcategory there is nothing to choose. nivel becomes 2, the id is
                // stored and the product list replaces the brand grid, so back then returns to the
                // brand list. With zero subcategories the code falls through to DrawMarcas, which
                // shows an empty list.
                if (list_subcats.Count == 1)
                {
                    nivel = 2;
                    id_subcategoria = list_subcats.First().Subcat.id;
                    ShowProductos();
                    return;
                }
            }

            // Reached both for a fresh brand list and for an expanded brand. DrawMarcas tells the
            // two apart by comparing each brand's id with id_marca.
            stackMenu.Children.Add(DrawMarcas());
        }
        /// <summary>
        /// With prod_search null, this lists the products of the selected category, brand and
        /// subcategory and adds a header with their names. With a list given, that list is shown
        /// and no header is drawn, except for the infaltable list. The list must not be empty,
        /// because the names are taken from productos[0].
        /// </summary>
        void ShowProductos(List<productos> prod_search = null, bool infaltable = false)
        {
            // White backgrounds mark the product view; the back handler sets them grey again.
            stackMain.BackgroundColor = Color.FromHex("#ffffff");
            stackCatalogo.BackgroundColor = Color.FromHex("#ffffff");
            stackMenu.Children.Clear();
            stackHeader.Children.Clear();
            stackHeader.IsVisible = true;

            scroll.BackgroundColor = Color.FromHex("#ffffff");
            stackHeader.BackgroundColor = Color.FromHex("#ffffff");
            stackMenu.BackgroundColor = Color.FromHex("#ffffff");

            // Without a list, the products are those matching all three selected ids exactly.
            // id_subcategoria must therefore already be set, either by a subcategory tap or by
            // ShowMarcas.
            var productos = (prod_search != null) ? prod_search : App.Database.GetCatalogo().Where(p => p.subcategoria == id_subcategoria
            && p.marca == id_marca && p.categoria == id_categoria).ToList();
            // Both names come from the first product only. A list whose products span several
            // categories still gets just one name, and it is shown only when the header is drawn.
            var nombre_categoria = App.Database.GetCategoria(productos[0].categoria).nombre;
            var nombre_subcategoria = (infaltable) ? "INFALTABLES" : App.Database.GetSubcategorias().FirstOrDefault(s => s.id == productos[0].subcategoria).nombre;

            // The header is drawn on the browse path and for infaltables, and skipped for lists
            // from a search or a constructor.
            if (prod_search == null || infaltable)
            {
                // Shows the category name in semi-bold above the subcategory name (or INFALTABLES)
                // in light weight. Both are upper-cased, coloured like gridHeader and sized 14
                // points on phones and 20 elsewhere. The category line does not wrap.
                stackHeader.Children.Add(new StackLayout()
                {
                    BackgroundColor = Color.FromHex("#ffffff"),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(5),
                    Children = {
                        new CustomLabel{
                            FontFamily = "Montserrat-SemiBold",
                            TextColor = gridHeader.BackgroundColor,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            HorizontalTextAlignment = TextAlignment.Start,
                            VerticalTextAlignment = TextAlignment.Center,
                            Text = nombre_categoria.ToUpper(),
                            FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                            LineBreakMode = LineBreakMode.NoWrap
                        },
                        new CustomLabel{
                            FontFamily = "Montserrat-Light",
                            TextColor = gridHeader.BackgroundColor,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            HorizontalTextAlignment = TextAlignment.Start,
                            VerticalTextAlignment = TextAlignment.Center,
                            Text = nombre_subcategoria.ToUpper(),
                            FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20
                        }
                    }
                });

                // A one-unit rule in the same colour separates the header from the cards.
                stackHeader.Children.Add(new BoxView()
                {
                    Color = gridHeader.BackgroundColor,
                    HeightRequest = 1,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                });
            }

            // Cards follow orden, with ean breaking ties. Each card is built in full by
            // DrawProducto, including its own image lookups.
            foreach (var item in productos.OrderBy(p => p.orden).ThenBy(p => p.ean))
            {
                stackMenu.Children.Add(DrawProducto(item));
            }
        }

        /// <summary>
        /// Lays out the brands two per row, each as a framed logo. The subcategory list of the
        /// expanded brand (the one whose id equals id_marca) is inserted as a full-width row
        /// directly below that brand's row. Row definitions are appended in the same order the rows
        /// are filled, so each index matches its definition. Example with five brands and the
        /// second one expanded: row 0 holds brands 1 and 2, row 1 the subcategories, row 2 brands 3
        /// and 4, and row 3 brand 5 plus a hidden filler.
        /// </summary>
        Grid DrawMarcas()
        {
            int col = 0, row = 0;
            bool opened = false;

            var grid = new Grid() { RowSpacing = 20, ColumnSpacing = 20 };
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            // Brand rows are 120 units tall on phones and 240 elsewhere. Subcategory rows get Auto
            // height in AgregarSubcategorias.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength((Device.Idiom == TargetIdiom.Phone) ? 120 : 240, GridUnitType.Absolute) });//row of images

            // Stays at level 1 unless a brand turns out to be expanded, which raises it to 2
            // below.
            nivel = 1;

            // Infaltable products are those of this category whose infaltable field is "si" in any
            // letter case. The -1 brand's tap handler captures this list.
            var prod_infaltables = App.Database.GetCatalogo().Where(p => p.categoria_id == id_categoria && p.infaltable.ToLower() == "si").ToList();

            if (prod_infaltables.Count > 0)
            {
                var cate = App.Database.GetCategoria(id_categoria);
                // The check keeps a single -1 entry even though marcas is reused across redraws.
                // Its orden of 999 does not reorder anything: the entry is appended after the real
                // brands. Its image comes from the category's infaltable field.
                if (!marcas.Any(m => m.id == -1))
                {
                    marcas.Add(new marca() { id = -1, orden = 999, imagen = cate.infaltable });
                }
            }

            foreach (var marca in marcas)
            {
                // col reaches 2 after the second brand of a row, so a new row starts here. If the
                // row just finished holds the expanded brand, its subcategory row is inserted
                // first and takes the next index.
                if (col > 1)
                {
                    if (opened)
                    {
                        // Same query as in ShowMarcas, repeated here to get the subcategories to
                        // list.
                        nivel = 2;
                        var respsubclist = App.Database.GetCatalogo().Join(App.Database.GetSubcategorias(), prod => prod.subcategoria, subcat => subcat.id, (prod, subcat) => new { Prod = prod, Subcat = subcat })
                        .Where(p => p.Prod.categoria == id_categoria && p.Prod.marca == id_marca).OrderBy(m => m.Subcat.orden);

                        var list_subcats = respsubclist.GroupBy(p => p.Subcat.nombre).Select(p => p.First()).ToList();

                        row++;
                        AgregarSubcategorias(grid, row, list_subcats.Select(s => s.Subcat).ToList());

                        opened = false;
                    }
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength((Device.Idiom == TargetIdiom.Phone) ? 120 : 240, GridUnitType.Absolute) });
                    col = 0;
                    row++;
                }

                // The logo comes from the brand's image bytes, or from Util.GetIcono(3) when there
                // are none. It is 80 units tall on phones and 160 elsewhere. The stream factory
                // makes a new MemoryStream each time the source is read.
                Image img = new Image()
                {
                    HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 80 : 160,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Source = marca.imagen != null ? ImageSource.FromStream(() => new System.IO.MemoryStream(marca.imagen)) : Util.GetIcono(3)
                };

                Grid layout = new Grid();

                // The -1 entry overlays a white label on its image inside a one-cell grid; real
                // brands show the image alone.
                if (marca.id == -1)
                {
                    layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100, GridUnitType.Star) });
                    layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star) });
                    layout.Children.Add(img);

                    layout.Children.Add(new CustomLabel()
                    {
                        Text = marca.nombre,
                        TextColor = Color.FromHex("#ffffff"),
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        LineBreakMode = LineBreakMode.WordWrap,
                        FontFamily = "Montserrat-Light",
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 16 : 24
                    });
                }

                var frame = new Frame()
                {
                    Padding = (Device.Idiom == TargetIdiom.Phone) ? new Thickness(20) : new Thickness(40),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.FromHex("#ffffff"),
                    CornerRadius = 3,
                    HasShadow = false,
                    BorderColor = Color.FromHex("#F0F0F0")
                };

                if (marca.id == -1)
                {
                    frame.Content = layout;
                }
                else
                {
                    frame.Content = img;
                }


                var tap = new TapGestureRecognizer();
                // The lambda captures this marca and prod_infaltables. Tapping -1 shows the
                // infaltable list with the fixed title, one level below the brands. Any other
                // brand redraws the grid with that brand expanded, or goes straight to products if
                // it has one subcategory.
                tap.Tapped += (s, e) =>
                {
                    id_marca = marca.id;
                    if(id_marca == -1)
                    {
                        nivel = 2;
                        ShowProductos(prod_infaltables, true);
                    }
                    else
                    {
                        ShowMarcas();
                    }                  
                };
                frame.GestureRecognizers.Add(tap);

                // Each brand frame goes into the current cell; col and row were advanced above.
                grid.Children.Add(frame, col, row);

                // Marks that the current row holds the expanded brand, so its subcategories follow
                // once the row is complete.
                if (marca.id == id_marca)
                {
                    opened = true;
                }

                col++;
            }

            // An odd number of brands leaves one empty cell in the last row, and the hidden frame
            // fills it. For example, three brands end with col 1 in row 1.
            if (col == 1)
            {
                //Ponemos una caja vacia
                grid.Children.Add(new Frame() { IsVisible = false }, col, row);
            }

            // The expanded brand sat in the last row, which the loop never closed, so its
            // subcategories are added after that row here.
            if (opened)
            {
                nivel = 2;
                var respsubclist = App.Database.GetCatalogo().Join(App.Database.GetSubcategorias(), prod => prod.subcategoria, subcat => subcat.id, (prod, subcat) => new { Prod = prod, Subcat = subcat })
                    .Where(p => p.Prod.marca == id_marca && p.Prod.categoria == id_categoria).OrderBy(m => m.Subcat.orden);

                var list_subcats = respsubclist.GroupBy(p => p.Subcat.nombre).Select(p => p.First()).ToList();

                row++;
                AgregarSubcategorias(grid, row, list_subcats.Select(s => s.Subcat).ToList());

                opened = false;
            }

            return grid;
        }

        /// <summary>
        /// Appends an Auto-height row at the given index, holding a vertical list of subcategory
        /// names that spans both columns. Each entry is upper-cased with a thin grey rule beneath
        /// it. Tapping an entry stores id_subcategoria and opens the product list, leaving nivel at
        /// 2 as DrawMarcas set it. The caller must pass the index of the row it is adding, since
        /// this method only appends a definition and does not check the position.
        /// </summary>
        void AgregarSubcategorias(Grid grid, int row, List<subcategoria> listSubcategorias)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            StackLayout layout = new StackLayout()
            {
                Spacing = 0,
                Padding = (Device.Idiom == TargetIdiom.Phone) ? new Thickness(15, 0, 15, 0) : new Thickness(25, 0, 25, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start
            };

            foreach (var subcat in listSubcategorias)
            {
                StackLayout labelLayout = new StackLayout()
                {
                    Padding = (Device.Idiom == TargetIdiom.Phone) ? new Thickness(15, 5, 15, 5) : new Thickness(25, 10, 25, 10),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                var theLabel = new CustomLabel()
                {
                    TextColor = Color.FromHex("#868585"),
                    FontFamily = "Montserrat-Light",
                    FontSize = (Device.Idiom == TargetIdiom.Phone) ? 16 : 24,
                    Text = subcat.nombre.ToUpper()
                };
                var tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) =>
                {
                    id_subcategoria = subcat.id;
                    ShowProductos();
                };
                labelLayout.GestureRecognizers.Add(tap);
                labelLayout.Children.Add(theLabel);
                labelLayout.Children.Add(new BoxView
                {
                    HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 1 : 2,
                    Color = Color.FromHex("#868585")
                });

                layout.Children.Add(labelLayout);
            }

            // Column 0 with a span of 2 makes the list run under both brand cells.
            grid.Children.Add(layout, 0, row);
            Grid.SetColumnSpan(layout, 2);
        }

        /// <summary>
        /// Builds the category grid two per row, in orden order. Each category's image fills its
        /// cell and its name is centred in white on top. Rows are 180 units tall on phones and 250
        /// elsewhere, with spacing of 4 or 6. Tapping a cell records the category, sets the header
        /// colour and moves to the brand list.
        /// </summary>
        Grid DrawCategoria()
        {
            int col = 0, row = 0;

            var grid = new Grid() { RowSpacing = (Device.Idiom == TargetIdiom.Phone) ? 4 : 6, ColumnSpacing = (Device.Idiom == TargetIdiom.Phone) ? 4 : 6 };
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength((Device.Idiom == TargetIdiom.Phone) ? 180 : 250, GridUnitType.Absolute) });//row of images

            foreach (var cat in App.Database.GetCategorias(false).OrderBy(c => c.orden))
            {
                if (col > 1)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength((Device.Idiom == TargetIdiom.Phone) ? 180 : 250, GridUnitType.Absolute) });
                    col = 0;
                    row++;
                }

                // AspectFill crops the image to cover the cell. The icon from Util.GetIcono(3) is
                // used when the category has no image bytes.
                Image img = new Image()
                {
                    Aspect = Aspect.AspectFill,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Source = cat.imagen != null ? ImageSource.FromStream(() => new System.IO.MemoryStream(cat.imagen)) : Util.GetIcono(3)
                };

                RelativeLayout relativeLayout = new RelativeLayout() { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
                Grid layout = new Grid { Children = { img }, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, RowSpacing = 0, ColumnSpacing = 0, Padding = 0 };

                // Both children of the RelativeLayout get the parent's full size at origin 0,0, so
                // the label lies exactly over the image.
                relativeLayout.Children.Add(
                   layout,
                   Constraint.RelativeToParent((RelativeLayout parent) => { return 0; }),
                   Constraint.RelativeToParent((RelativeLayout parent) => { return 0; }),
                   Constraint.RelativeToParent((RelativeLayout parent) => { return parent.Width; }),
                   Constraint.RelativeToParent((RelativeLayout parent) => { return parent.Height; })
              );

                relativeLayout.Children.Add(
                           new CustomLabel()
                           {
                               Text = cat.nombre,
                               FontSize = (Device.Idiom == TargetIdiom.Phone) ? 20 : 24,
                               FontFamily = "Montserrat-Light",
                               HorizontalTextAlignment = TextAlignment.Center,
                               VerticalTextAlignment = TextAlignment.Center,
                               TextColor = Color.FromHex("#ffffff")
                           },
                           Constraint.RelativeToParent((RelativeLayout parent) => { return 0; }),
                           Constraint.RelativeToParent((RelativeLayout parent) => { return 0; }),
                           Constraint.RelativeToParent((RelativeLayout parent) => { return parent.Width; }),
                           Constraint.RelativeToParent((RelativeLayout parent) => { return parent.Height; })
                );

                StackLayout layoutInner = new StackLayout()
                {
                    Padding = 0,
                    Spacing = 0,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = { relativeLayout }
                };

                var tap = new TapGestureRecognizer();
                // cat.color is read as a hex colour, and null gives #000000. The header labels and
                // the buttons of every product card drawn afterwards copy
                // gridHeader.BackgroundColor, so they take this colour too.
                tap.Tapped += (s, e) =>
                {
                    nivel = 1;
                    id_categoria = cat.id;
                    gridHeader.BackgroundColor = (cat.color == null) ? Color.FromHex("#000000") : Color.FromHex(cat.color);
                    ShowMarcas();
                };
                relativeLayout.GestureRecognizers.Add(tap);

                grid.Children.Add(layoutInner, col, row);

                col++;

            }

            // An odd count leaves the last row with one category, and the hidden frame takes the
            // second cell.
            if (col == 1)
            {
                //Ponemos una caja vacia
                grid.Children.Add(new Frame() { IsVisible = false }, col, row);
            }

            return grid;

        }

        /// <summary>
        /// Builds one product card: name, description, an image carousel with left and right arrows
        /// and position dots, a three-column data table chosen by App.Pais, and action buttons.
        /// Every handler captures item, images and the views created here, so each card keeps its
        /// own carousel position in item.id_imagen.
        /// </summary>
        StackLayout DrawProducto(productos item)
        {
            StackLayout layout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0, 0, 0, 10)
            };

            var newLabel = new CustomLabel()
            {
                Text = item.nombre,
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 16 : 22,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#000000"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };

            var newDescription = new CustomLabel()
            {
                Text = item.descripcion,
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };

            //Imagen
            var images = App.Database.GetImagenes(item.ean, false);
            // Sorting by orden fixes the carousel order. The first image after sorting is the one
            // shown at first.
            images = images.OrderBy(i => i.orden).ToList();

            // Badge placed in the top right corner over the product image: Util.GetIcono(2) for
            // status "P", Util.GetIcono(1) otherwise. It starts hidden.
            var imgreco = new Image()
            {
                Source = (item.record_status == "P") ? Util.GetIcono(2) : Util.GetIcono(1),
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = (Device.Idiom == TargetIdiom.Phone) ? 50 : 80,
                HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 50 : 80,
                IsVisible = false
            };

            // The badge is visible when the product was inserted fewer than App.Novedades days
            // ago. For example, with App.Novedades 30, a product inserted 10.5 days ago gives
            // TotalDays 10.5 and shows the badge.
            if ((DateTime.Now - item.record_insert).TotalDays < App.Novedades)
            {
                imgreco.IsVisible = true;
            }
            // Status "P" shows the badge whatever the insert date.
            if (item.record_status == "P")
            {
                imgreco.IsVisible = true;
            }

            // The product picture comes from the first sorted image's bytes, or from
            // Util.GetIcono(3) when there is none. A 20-unit margin surrounds it.
            var imgprod = new Image()
            {
                Source = (images.Count > 0) ? ImageSource.FromStream(() => new System.IO.MemoryStream(images.FirstOrDefault().imagen)) : Util.GetIcono(3),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = 20
            };

            // The icon is drawn smaller (100 or 180) than a real photo (150 or 220). Only photos
            // use AspectFit, which keeps their proportions inside the box.
            if (images.Count == 0)
            {
                imgprod.WidthRequest = (Device.Idiom == TargetIdiom.Phone) ? 100 : 180;
                imgprod.HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 100 : 180;
            }
            else
            {
                imgprod.WidthRequest = (Device.Idiom == TargetIdiom.Phone) ? 150 : 220;
                imgprod.HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 150 : 220;
                imgprod.Aspect = Aspect.AspectFit;
            }

            // A one-cell grid stacks the badge over the picture. The badge is added only for
            // App.Pais "cl", so elsewhere it never appears, even when marked visible.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star)});
            grid.Children.Add(imgprod);
            if(App.Pais == "cl")
                grid.Children.Add(imgreco);

            // The row holds the left arrow, the picture and the right arrow.
            StackLayout rowLayout = new StackLayout();
            rowLayout.Orientation = StackOrientation.Horizontal;
            rowLayout.HorizontalOptions = LayoutOptions.Center;
            rowLayout.VerticalOptions = LayoutOptions.CenterAndExpand;

            var bulletsLayout = new StackLayout();
            bulletsLayout.Spacing = 5;
            bulletsLayout.Orientation = StackOrientation.Horizontal;
            bulletsLayout.Padding = new Thickness(0, 0, 0, 20);
            bulletsLayout.HorizontalOptions = LayoutOptions.CenterAndExpand;

            var right = new Image() { Source = "right2.png" };
            var left = new Image() { Source = "left2.png" };

            // The arrow images sit in padded StackLayouts, and the taps are attached to those
            // layouts rather than to the small images.
            var next = new StackLayout() { VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(20, 25, 25, 25) };
            next.Children.Add(right);
            var before = new StackLayout() { VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(25, 25, 20, 25)  };
            before.Children.Add(left);

            var tapNext = new TapGestureRecognizer();
            // Moves to the next image, wrapping to the first. With three images the index goes 0 →
            // 1 → 2 → 0. With one image the index stays 0 and the same picture is shown again, and
            // nothing happens when there are no images. The arrow shrinks to 60% over 40 ms and
            // grows back after the move.
            tapNext.Tapped += async (s, e) =>
            {
                if (images.Count > 0)
                {
                    await right.ScaleTo(.6, 40, Easing.CubicOut);
                    if (images.Count > 1 && (images.Count - 1) > item.id_imagen)
                    {
                        imgprod.GestureRecognizers.Clear();
                        item.id_imagen++;
                        OnMoveNext(images, item, imgprod, bulletsLayout);
                    }
                    else
                    {
                        item.id_imagen = 0;
                        OnMoveNext(images, item, imgprod, bulletsLayout);
                    }
                    await right.ScaleTo(1, 40, Easing.CubicIn);
                }
            };
            next.GestureRecognizers.Add(tapNext);

            var tapBefore = new TapGestureRecognizer();
            // Mirror of the right arrow, wrapping from 0 to the last index. With three images the
            // index goes 2 → 1 → 0 → 2.
            tapBefore.Tapped += async (s, e) =>
            {
                if (images.Count > 0)
                {
                    await left.ScaleTo(.6, 40, Easing.CubicOut);
                    if (images.Count > 0 && item.id_imagen > 0)
                    {
                        imgprod.GestureRecognizers.Clear();
                        item.id_imagen--;
                        OnMoveNext(images, item, imgprod, bulletsLayout);
                    }
                    else
                    {
                        item.id_imagen = images.Count - 1;
                        OnMoveNext(images, item, imgprod, bulletsLayout);
                    }
                    await left.ScaleTo(1, 40, Easing.CubicIn);
                }
            };
            before.GestureRecognizers.Add(tapBefore);

            rowLayout.Children.Add(before);
            rowLayout.Children.Add(grid);
            rowLayout.Children.Add(next);

            // Draws the first set of dots, one per image, with item.id_imagen highlighted.
            DrawBullets(bulletsLayout, images.Count, item.id_imagen);

            //ver imagen
            var tapImage = new TapGestureRecognizer();
            // Opening the full image needs a connection, at least one image, and a URL that
            // Util.UrlIsValid reports as 1. The URL is built from RestURL.rootURI and the current
            // image's img_media. An open popup blocks a second one. With a connection but no
            // images, the tap does nothing.
            tapImage.Tapped += (s, e) =>
            {
                if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                {
                    if (images.Count > 0)
                    {
                        var valid = Util.UrlIsValid(RestURL.rootURI + images[item.id_imagen].img_media);

                        if (valid == 1)
                        {
                            if (!PopupPage.isOpen)
                            {
                                Navigation.PushPopupAsync(new PopupPage(item, images[item.id_imagen].ean, RestURL.rootURI + images[item.id_imagen].img_media), true);
                            }
                        }
                        else
                        {
                            DisplayAlert("Telnevex", "Imagen no disponible.", "Aceptar");
                        }
                    }
                }
                else
                {
                    DisplayAlert("Telnevex", "Necesita conexión para esta acción.", "Aceptar");
                }
            };
            imgprod.GestureRecognizers.Add(tapImage);

            // The CLUSTER label and the magnifier icon share one tap handler, which also serves
            // the CLUSTER row of the "cl" layout below.
            var lblCluster = new CustomLabel() { Text = "CLUSTER" };
            lblCluster.FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20;
            lblCluster.FontFamily = "Montserrat-SemiBold";
            lblCluster.TextColor = Color.FromHex("#727273");
            lblCluster.HorizontalOptions = LayoutOptions.Start;
            lblCluster.HorizontalTextAlignment = TextAlignment.Start;
            lblCluster.VerticalOptions = LayoutOptions.Start;

            //Información de cluster
            var tap = new TapGestureRecognizer();
            // Lists the product's cluster names by orden, one per line. For example, clusters B
            // (orden 2) and A (orden 1) give A, a newline, B, a newline. With no clusters the
            // message stays empty and a no-data alert is shown instead.
            tap.Tapped += (sender, e) =>
            {
                var mensaje = string.Empty;
                var clusters = App.Database.GetProdCluster(item.ean);
                foreach (var cluster in clusters.OrderBy(c => c.orden))
                {
                    mensaje = mensaje + cluster.nombre + System.Environment.NewLine;
                }

                if (mensaje.Length == 0)
                {
                    DisplayAlert("Telnevex", "No se encontraron datos en esta sección.", "Aceptar");
                }
                else
                {
                    DisplayAlert("Cluster", mensaje, "Cerrar");
                }
            };
            lblCluster.GestureRecognizers.Add(tap);

            var puntico = new Image() { Source = "lupa_precio.png", WidthRequest = 15 };
            puntico.GestureRecognizers.Add(tap);

            // First column for App.Pais "ar": new EAN and FERT, then the cluster link. Missing
            // values show as "-" through ReplaceEmpty.
            var clusterView = new StackLayout()
            {
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new CustomLabel() { Text = "EAN NUEVO",
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#727273"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new CustomLabel() { Text = ReplaceEmpty(item.ean),
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-Light",
                        TextColor = Color.FromHex("#a5a5a5"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center},
                    new CustomLabel() { Text = "FERT NUEVO",
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#727273"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new CustomLabel() { Text = ReplaceEmpty(item.fert),
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-Light",
                        TextColor = Color.FromHex("#a5a5a5"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center},
                    new StackLayout{
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            lblCluster, puntico
                        }
                    }
                }
            };

            // First column for "cl": EAN and UPB.
            var eanupb = new StackLayout() { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            eanupb.Children.Add(new CustomLabel()
            {
                Text = "EAN",
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanupb.Children.Add(new CustomLabel()
            {
                Text = ReplaceEmpty(item.ean),
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanupb.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            eanupb.Children.Add(new CustomLabel()
            {
                Text = "UPB",
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanupb.Children.Add(new CustomLabel()
            {
                Text = ReplaceEmpty(item.upb),
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });

            // First column for any other country: EAN, SKU and the precio value.
            var eanprice = new StackLayout() { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            eanprice.Children.Add(new CustomLabel() { Text = "EAN",
                            FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                            FontFamily = "Montserrat-SemiBold",
                            TextColor = Color.FromHex("#727273"),
                            HorizontalOptions = LayoutOptions.Start,
                            HorizontalTextAlignment = TextAlignment.Start});
            eanprice.Children.Add(new CustomLabel()
            {
                Text = ReplaceEmpty(item.ean),
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });

            eanprice.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            eanprice.Children.Add(new CustomLabel()
            {
                Text = "SKU",
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            eanprice.Children.Add(new CustomLabel()
            {
                Text = ReplaceEmpty(item.sku),
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });

            eanprice.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center });

            eanprice.Children.Add(
                new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                            new CustomLabel() { Text = "PRECIO MOD.",
                                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                                FontFamily = "Montserrat-SemiBold",
                                TextColor = Color.FromHex("#727273"),
                                HorizontalOptions = LayoutOptions.Start,
                                HorizontalTextAlignment = TextAlignment.Start}
                        }
                }
            );
            eanprice.Children.Add(new CustomLabel()
            {
                Text = ReplaceEmpty(item.precio),
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });

            // Second column for "ar": old EAN and FERT, plus a toggle image that is on when tacc
            // is "0".
            var eanview = new StackLayout()
            {
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new CustomLabel() { Text = "EAN VIEJO",
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#727273"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new CustomLabel() { Text = ReplaceEmpty(item.ean_viejo),
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-Light",
                        TextColor = Color.FromHex("#a5a5a5"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center},
                    new CustomLabel() { Text = "FERT VIEJO",
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#727273"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new CustomLabel() { Text = ReplaceEmpty(item.fert_viejo),
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-Light",
                        TextColor = Color.FromHex("#a5a5a5"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center},
                    new StackLayout{
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            new CustomLabel() { Text = "SIN TACC",
                                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                                FontFamily = "Montserrat-SemiBold",
                                TextColor = Color.FromHex("#727273"),
                                HorizontalOptions = LayoutOptions.Start,
                                HorizontalTextAlignment = TextAlignment.Start},
                            new Image() {
                                Source = (item.tacc == "0")?"toggle_on.png":"toggle_off.png",
                                WidthRequest = 15
                            }
                        }
                    }
                }
            };

            var lblClusterAdd = new CustomLabel() { Text = "CLUSTER" };
            lblClusterAdd.FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20;
            lblClusterAdd.FontFamily = "Montserrat-SemiBold";
            lblClusterAdd.TextColor = Color.FromHex("#727273");
            lblClusterAdd.HorizontalOptions = LayoutOptions.Start;
            lblClusterAdd.HorizontalTextAlignment = TextAlignment.Start;
            lblClusterAdd.VerticalOptions = LayoutOptions.Start;
            lblClusterAdd.GestureRecognizers.Add(tap);

            var lupaCluster = new Image() { Source = "lupa_precio.png", WidthRequest = 15 };
            lupaCluster.GestureRecognizers.Add(tap);

            // Second column for "cl": SAP and a second cluster link wired to the same tap handler.
            var sap = new StackLayout()
            {
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new CustomLabel() { Text = "SAP",
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#727273"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new CustomLabel() { Text = ReplaceEmpty(item.sap),
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-Light",
                        TextColor = Color.FromHex("#a5a5a5"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center},
                    new StackLayout{
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                             lblClusterAdd, lupaCluster
                        }
                    }
                }
            };

            // Second column for other countries: display EAN, gramaje and precio_iva.
            var gramaje = new StackLayout()
            {
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new CustomLabel() { Text = "EAN DISPLAY",
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#727273"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new CustomLabel() { Text = ReplaceEmpty(item.ean_display),
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-Light",
                        TextColor = Color.FromHex("#a5a5a5"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center},
                    new CustomLabel() { Text = "GRAMAJE",
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#727273"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new CustomLabel() { Text = ReplaceEmpty(item.gramaje),
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-Light",
                        TextColor = Color.FromHex("#a5a5a5"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                    new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center},
                    new StackLayout{
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children = {
                            new CustomLabel() { Text = "PRECIO TRAD.",
                                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                                FontFamily = "Montserrat-SemiBold",
                                TextColor = Color.FromHex("#727273"),
                                HorizontalOptions = LayoutOptions.Start,
                                HorizontalTextAlignment = TextAlignment.Start}
                           }
                    },
                    new CustomLabel() { Text = ReplaceEmpty(item.precio_iva),
                        FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                        FontFamily = "Montserrat-Light",
                        TextColor = Color.FromHex("#a5a5a5"),
                        HorizontalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Start},
                }
            };

            // Third column for "ar": DUN and UPB.
            var dun = new StackLayout() { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            dun.Children.Add(new CustomLabel() { Text = "DUN",
                            FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                            FontFamily = "Montserrat-SemiBold",
                            TextColor = Color.FromHex("#727273"),
                            HorizontalOptions = LayoutOptions.Start,
                            HorizontalTextAlignment = TextAlignment.Start});
            dun.Children.Add(new CustomLabel()
            {
                Text = ReplaceEmpty(item.dun),
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            dun.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            dun.Children.Add(new CustomLabel()
            {
                Text = "UPB",
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            dun.Children.Add(new CustomLabel()
            {
                Text = ReplaceEmpty(item.upb),
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });

            // Third column for other countries: box EAN, the unidades value under a UPB caption,
            // and the TACC toggle.
            var unidades = new StackLayout() { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };

            unidades.Children.Add(new CustomLabel() { Text = "EAN CAJA",
                            FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                            FontFamily = "Montserrat-SemiBold",
                            TextColor = Color.FromHex("#727273"),
                            HorizontalOptions = LayoutOptions.Start,
                            HorizontalTextAlignment = TextAlignment.Start});
            unidades.Children.Add(new CustomLabel()
            {
                Text = ReplaceEmpty(item.ean_caja),
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            unidades.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            unidades.Children.Add(new CustomLabel()
            {
                Text = "UPB",
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            unidades.Children.Add(new CustomLabel()
            {
                Text = ReplaceEmpty(item.unidades),
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });
            unidades.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 25, HorizontalOptions = LayoutOptions.Center });
            unidades.Children.Add(
                new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        new CustomLabel(){ Text = "SIN TACC",
                                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                                FontFamily = "Montserrat-SemiBold",
                                TextColor = Color.FromHex("#727273"),
                                HorizontalOptions = LayoutOptions.Start,
                                HorizontalTextAlignment = TextAlignment.Start,
                            IsVisible = App.Pais != "ar" },
                        new Image() {
                                Source = (item.tacc == "0")?"toggle_on.png":"toggle_off.png",
                                WidthRequest = 15,
                            IsVisible = App.Pais != "ar"
                        }
                    }
                }
            );
            

            // Third column for "cl": ERP only.
            var erp = new StackLayout() { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            erp.Children.Add(new CustomLabel() { Text = "ERP",
                            FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                            FontFamily = "Montserrat-SemiBold",
                            TextColor = Color.FromHex("#727273"),
                            HorizontalOptions = LayoutOptions.Start,
                            HorizontalTextAlignment = TextAlignment.Start});
            erp.Children.Add(new CustomLabel()
            {
                Text = ReplaceEmpty(item.erp),
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 14 : 20,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start
            });

            // All three country layouts are built for every card, but only one set is attached.
            // "ar" gets clusterView, eanview and dun; "cl" gets eanupb, sap and erp; any other
            // value gets eanprice, gramaje and unidades. Thin grey BoxViews, 0.5 or 2 wide,
            // separate the columns.
            var tableView = new StackLayout();
            tableView.Padding = new Thickness(0, 10, 0, 10);
            tableView.HorizontalOptions = LayoutOptions.FillAndExpand;
            tableView.Orientation = StackOrientation.Horizontal;
            tableView.Children.Add((App.Pais == "ar") ? clusterView : (App.Pais == "cl") ? eanupb : eanprice);
            tableView.Children.Add(new BoxView { Color = Color.FromHex("#bababc"), WidthRequest = (Device.Idiom == TargetIdiom.Phone) ? 0.5 : 2, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.FillAndExpand });
            tableView.Children.Add((App.Pais == "ar") ? eanview : (App.Pais == "cl") ? sap : gramaje);
            tableView.Children.Add(new BoxView { Color = Color.FromHex("#bababc"), WidthRequest = (Device.Idiom == TargetIdiom.Phone) ? 0.5 : 2, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.FillAndExpand });
            tableView.Children.Add((App.Pais == "ar") ? dun : (App.Pais == "cl") ? erp : unidades);

            //Boton Compartir Imagen
            var compartir = new CustomLabel()
            {
                Text = "COMPARTIR IMAGEN",
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 12 : 18,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#ffffff"),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };

            var tapShare = new TapGestureRecognizer();
            // Shares the product's shot image. With a connection, it takes the first image of type
            // IMG-SHOT for the product's ean, checks img_alta with Util.UrlIsValid, and passes
            // nombre and that URL to the platform IShare service. The label is disabled while this
            // runs and re-enabled on each exit path.
            tapShare.Tapped += async (s, e) =>
            {
                compartir.IsEnabled = false;

                try
                {
                    if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                    {
                        UserDialogs.Instance.ShowLoading("Cargando...");
                        var img = App.Database.GetImagesByEan(item.ean).Where(i => i.tipo == "IMG-SHOT").FirstOrDefault();
                        if (img == null)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "Imagen no disponible.", "Aceptar");
                            compartir.IsEnabled = true;
                            return;
                        }

                        var valid = Util.UrlIsValid(img.img_alta);

                        if (valid == 1)
                        {
                            // Storage permission is checked, and requested if not granted, before
                            // the share call.
                            var status = await Plugin.Permissions.CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Storage);
                            if (status != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                            {
                                var results = await Plugin.Permissions.CrossPermissions.Current.RequestPermissionsAsync(Plugin.Permissions.Abstractions.Permission.Storage);
                            }

                            DependencyService.Get<IShare>().ShareText(item.nombre, img.img_alta);
                            compartir.IsEnabled = true;
                        }
                        else
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "Imagen no disponible.", "Aceptar");
                            compartir.IsEnabled = true;
                        }
                        UserDialogs.Instance.HideLoading();
                    }
                    else
                    {
                        await DisplayAlert("Telnevex", "Necesita conexión para esta acción.", "Aceptar");
                        compartir.IsEnabled = true;
                    }
                }
                catch (Exception)
                {
                    // Any failure, including in the permission calls or the share service, hides
                    // the loading dialog, shows an alert and re-enables the label.
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert("Telnevex", "Ocurrió un error al compartir la imagen.", "Aceptar");
                    compartir.IsEnabled = true;
                }
            };
            compartir.GestureRecognizers.Add(tapShare);

            //Datos Ecommerce
            var tapEcomm = new TapGestureRecognizer();
            // Opens a popup with the e-commerce title, description, nutrition info and keywords
            // when a title exists. A null or empty title counts as no data. The static
            // PopupPage.isOpen flag prevents a second popup.
            tapEcomm.Tapped += async (s, e) =>
            {
                if (!string.IsNullOrEmpty(item.ecomm_titulo))
                {
                    if (!PopupPage.isOpen)
                    {
                        await Navigation.PushPopupAsync(new PopupPage(item.ecomm_titulo, item.ecomm_descripcion, item.ecomm_info_nutri, item.ecomm_keywords), true);
                    }
                }
                else
                {
                    await DisplayAlert("Telnevex", "Datos E-Commerce no disponibles.", "Aceptar");
                }
            };

            // A second share label with the same tap handler, used in the "ar" button pair and the
            // "cl" button.
            var compartirArgumentos = new CustomLabel()
            {
                Text = "COMPARTIR IMAGEN",
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 12 : 18,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#ffffff"),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            compartirArgumentos.GestureRecognizers.Add(tapShare);

            var argumentosDatosEcomm = new CustomLabel()
            {
                Text = "DATOS E-COMMERCE",
                FontSize = (Device.Idiom == TargetIdiom.Phone) ? 12 : 18,
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#ffffff"),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            argumentosDatosEcomm.GestureRecognizers.Add(tapEcomm);

            // Button frames take the header colour at build time, so cards drawn after a category
            // tap match that category's colour.
            var frameCompartir = new Frame()
            {
                Padding = (Device.Idiom == TargetIdiom.Phone) ? new Thickness(15, 10, 15, 10) : new Thickness(25, 20, 25, 20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = gridHeader.BackgroundColor,
                CornerRadius = 3,
                HasShadow = false,
                Content = compartirArgumentos
            };

            var frameDatosEcomm = new Frame()
            {
                Padding = (Device.Idiom == TargetIdiom.Phone) ? new Thickness(15, 10, 15, 10) : new Thickness(25, 20, 25, 20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = gridHeader.BackgroundColor,
                CornerRadius = 3,
                HasShadow = false,
                Content = argumentosDatosEcomm
            };

            // Button row for "ar": e-commerce data and image sharing side by side.
            var argumentoslayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    frameDatosEcomm,
                    frameCompartir
                }
            };


            // Final card order: name, description, spacer, image row, dots, spacer, data table,
            // buttons, spacer.
            layout.Children.Add(newLabel);
            layout.Children.Add(newDescription);
            layout.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 20 });
            layout.Children.Add(rowLayout);
            layout.Children.Add(bulletsLayout);
            layout.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 20 });
            layout.Children.Add(tableView);
            // Only "ar" offers the e-commerce button. "cl" wraps compartirArgumentos and other
            // countries wrap compartir, each in a single full-width frame.
            if (App.Pais == "ar")
            {
                layout.Children.Add(argumentoslayout);
            }
            else
            {
                var frameCompartirArgumentos = new Frame()
                {
                    Padding = (Device.Idiom == TargetIdiom.Phone) ? new Thickness(15, 10, 15, 10) : new Thickness(25, 20, 25, 20),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = gridHeader.BackgroundColor,
                    CornerRadius = 3,
                    HasShadow = false,
                    Content = new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Children = { compartirArgumentos }
                    }
                };

                var framecompartirentabla = new Frame()
                {
                    Padding = (Device.Idiom == TargetIdiom.Phone) ? new Thickness(15, 10, 15, 10) : new Thickness(25, 20, 25, 20),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = gridHeader.BackgroundColor,
                    CornerRadius = 3,
                    HasShadow = false,
                    Content = new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Children = { compartir }
                    }
                };

                layout.Children.Add((App.Pais == "cl") ? frameCompartirArgumentos : framecompartirentabla);
            }
            layout.Children.Add(new BoxView { Color = Color.FromHex("#ffffff"), HeightRequest = (Device.Idiom == TargetIdiom.Phone) ? 10 : 20 });

            return layout;
        }

        /// <summary>
        /// Null or empty text becomes "-" so that each table cell shows something; whitespace-only
        /// text is kept as it is.
        /// </summary>
        string ReplaceEmpty(string text)
        {
            if (text == null || text.Length == 0)
                return "-";
            return text;
        }

        /// <summary>
        /// This shows the image at item.id_imagen, attaches a new full-image tap handler and
        /// redraws the bullets. An entry with null image bytes leaves the current picture shown
        /// but still moves the bullets.
        /// </summary>
        private void OnMoveNext(List<producto_imagen> images, productos item, Image imgprod, StackLayout bulletsLayout)
        {
            if (images[item.id_imagen].imagen != null)
            {
                // The factory makes a new MemoryStream whenever the source is read, so the same
                // bytes can be shown again later.
                imgprod.Source = (images[item.id_imagen].imagen != null) ? ImageSource.FromStream(() => new System.IO.MemoryStream(images[item.id_imagen].imagen)) : Util.GetIcono(3);
            }

            // The arrows removed the image's tap handler; a new one is added on every platform.
            imgprod.GestureRecognizers.Clear();
            //ver imagen
            var tapImage = new TapGestureRecognizer();
            // This handler reads item.id_imagen when it is tapped, so it opens whichever image is
            // current at that moment. It also checks connectivity and the open-popup flag.
            tapImage.Tapped += (s, e) =>
            {
                if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                {
                    if (!PopupPage.isOpen)
                    {
                        Navigation.PushPopupAsync(new PopupPage(item, images[item.id_imagen].ean, RestURL.rootURI + images[item.id_imagen].img_media), true);
                    }
                }
                else
                {
                    DisplayAlert("Telnevex", "Necesita conexión para esta acción.", "Aceptar");
                }
            };
            imgprod.GestureRecognizers.Add(tapImage);
            DrawBullets(bulletsLayout, images.Count, item.id_imagen);
        }

        /// <summary>
        /// Replaces the dots with one per image: "dot_c" at id_imagen and "dot_g" elsewhere, each
        /// 10 units wide. For example, count 3 and id_imagen 1 give grey, current, grey. A count of
        /// 0 leaves the row empty.
        /// </summary>
        void DrawBullets(StackLayout layout, int count, int id_imagen)
        {
            layout.Children.Clear();
            for (int i = 0; i < count; i++)
            {
                Image imgcircle = new Image();
                if (i == id_imagen)
                {
                    imgcircle = new Image() { Source = "dot_c", WidthRequest = 10 };
                }
                else
                {
                    imgcircle = new Image() { Source = "dot_g", WidthRequest = 10 };
                }
                layout.Children.Add(imgcircle);
            }
        }
    }
}
