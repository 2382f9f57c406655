/*
 * Shows a catalogue of exhibidor rows from App.Database on two levels: a two-column grid of
 * categories, and a scrolling list of cards for one chosen category or for a text search. The
 * nivel field records which level is showing, and the back button uses it either to pop the page
 * or to redraw the grid. id_categoria carries a tapped category into ShowProductos, and the top
 * bar colour set by that tap tints the list title and the share buttons drawn afterwards. Each
 * card built by DrawProducto has its own image carousel; its index lives in the item's id_imagen
 * and moves through OnMoveNext and DrawBullets. Taps on a picture, on the cluster link or on share
 * open a PopupPage, an alert or the platform IShare service.
 */
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Telnevex.Droid;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Extensions;
using Telnevex.Interfaces;

namespace Telnevex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPageExhibidores : CustomPage
    {
        List<marca> marcas;
        /// <summary>
        /// id_categoria is the nivel1_id whose exhibidores ShowProductos lists when it is given no
        /// search results; only a category tile tap sets it.
        /// </summary>
        long id_categoria, id_marca, id_subcategoria;
        /// <summary>
        /// Current depth: 0 is the category grid, and it is the default at construction. 1 is a
        /// card list, reached from a category tap or a search. The back handler branches on this
        /// value, so any new screen must set it before it draws.
        /// </summary>
        int nivel;
        public MainPageExhibidores()
        {
            InitializeComponent();

            string pais = (App.Pais.ToUpper() == "AR" ? "Argentina" : (App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile"));
            // Logs one analytics event each time the page is built, named event_ plus the
            // upper-cased country code, with that code as the second argument.
            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Exhibidores y Muebles");

            // The model string is lower-cased and must contain iphone plus any of the substrings
            // 10 through 14. On a match the back and search icons shrink to 25 and the header gets
            // 30 units of top padding.
            if (Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("iphone") &&
                (Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("10") ||
                Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("11") ||
                Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("12") ||
                Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("13") ||
                Xamarin.Essentials.DeviceInfo.Model.ToLower().Contains("14")))
            {
                // These sizes and this padding are set once, at construction; other devices keep
                // the values from InitializeComponent.
                imgAtras.HeightRequest = 25;
                imgAtras.WidthRequest = 25;

                btnSearch.HeightRequest = 25;
                btnSearch.WidthRequest = 25;

                gridHeader.Padding = new Thickness(5, 30, 5, 0);
            }

            // Tapping the menu icon sets App.menu.IsPresented to true.
            var TapMenu = new TapGestureRecognizer();
            TapMenu.Tapped += (sender, e) =>
            {
                App.menu.IsPresented = true;
            };
            imgMenu.GestureRecognizers.Add(TapMenu);

            var TapBack = new TapGestureRecognizer();
            // Back first restores the grey backgrounds that ShowProductos turned white. It also
            // clears the static PopupPage.isOpen flag, so a popup can be opened again afterwards.
            TapBack.Tapped += async (s, e) =>
            {
                stackMain.BackgroundColor = Color.FromHex("#f6f6f6");
                stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
                stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");
                PopupPage.isOpen = false;

                // At level 0 back leaves the page. At levels 1 and 2 it lowers nivel by one and
                // redraws the category grid. Any other value does nothing.
                switch (nivel)
                {
                    case 0:
                        await Navigation.PopAsync();
                        break;
                    case 1:
                    case 2:
                        // The brand id is cleared every time the user backs out of a list.
                        id_marca = 0;
                        nivel--;
                        ShowCategorias();
                        break;
                }
            };
            btnBack.GestureRecognizers.Add(TapBack);

            var TapSearch = new TapGestureRecognizer();
            TapSearch.Tapped += async (s, e) =>
            {
                // Asks for free text. A cancelled prompt or blank input ends the handler without
                // changing the screen.
                PromptResult pResult = await UserDialogs.Instance.PromptAsync(new PromptConfig
                {
                    InputType = InputType.Name,
                    OkText = "Buscar",
                    Title = "Ingresa tu búsqueda"
                });

                if (pResult.Ok && !string.IsNullOrWhiteSpace(pResult.Text))
                {
                    try
                    {
                        // Case-insensitive substring match over ean, nombre and descripcion,
                        // skipping any null field: the text abc matches a row whose nombre is
                        // XABCY. The whole table is loaded and filtered in memory on each search.
                        List<exhibidor> source = App.Database.GetExhibidores().Where(x => (x.ean != null && x.ean.ToLower().Contains(pResult.Text.ToLower()) || (x.nombre != null && x.nombre.ToLower().Contains(pResult.Text.ToLower()) || (x.descripcion != null && x.descripcion.ToLower().Contains(pResult.Text.ToLower()))))).ToList();
                        // With no match the current screen stays as it is and only an alert is
                        // shown.
                        if (source.Count == 0)
                        {
                            UserDialogs.Instance.HideLoading();
                            await DisplayAlert("Telnevex", "La búsqueda no arrojó ningún resultado.", "Cerrar");
                        }
                        else
                        {
                            // The results are one level down, so back returns to the grid.
                            nivel = 1;
                            // Passing the results makes ShowProductos skip both the category
                            // filter and the category title header.
                            ShowProductos(source, false);
                        }
                        UserDialogs.Instance.HideLoading();
                    }
                    catch (Exception ex)
                    {
                        // An exception in the query is only written to the console; the screen
                        // stays as it was.
                        UserDialogs.Instance.HideLoading();
                        Console.WriteLine(ex.Message);
                    }
                }
            };
            btnSearch.GestureRecognizers.Add(TapSearch);

            // The page opens on the category grid while nivel still holds its default of 0.
            ShowCategorias();
        }

        /// <summary>
        /// Redraws level 0. It empties the list and header stacks, hides the header and resets the
        /// top bar to the default blue, so the colour set by an earlier category tap does not carry
        /// over to the grid.
        /// </summary>
        void ShowCategorias()
        {
            stackMenu.Children.Clear();
            stackHeader.Children.Clear();

            stackHeader.IsVisible = false;
            stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
            gridHeader.BackgroundColor = Color.FromHex("#3a68af");
            stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

            Grid grid = DrawCategoria();
            stackMenu.Children.Add(grid);
        }

        /// <summary>
        /// Clears the current content and then goes straight to the card list for id_categoria; no
        /// separate brand screen is drawn in between.
        /// </summary>
        void ShowMarcas()
        {
            stackMenu.Children.Clear();
            stackHeader.Children.Clear();

            stackHeader.IsVisible = false;
            stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
            stackCatalogo.BackgroundColor = Color.FromHex("#f6f6f6");

            ShowProductos();
        }

        /// <summary>
        /// Draws level 1. When prod_search is set, those rows are shown as given. When it is null,
        /// every exhibidor whose nivel1_id equals id_categoria is loaded. The backgrounds turn
        /// white here, and the back handler turns them grey again.
        /// </summary>
        void ShowProductos(List<exhibidor> prod_search = null, bool infaltable = false)
        {
            stackMain.BackgroundColor = Color.FromHex("#ffffff");
            stackCatalogo.BackgroundColor = Color.FromHex("#ffffff");
            stackMenu.Children.Clear();
            stackHeader.Children.Clear();

            // The header stack, hidden on level 0, is made visible here even for search results,
            // where it stays empty.
            stackHeader.IsVisible = true;
            scroll.BackgroundColor = Color.FromHex("#ffffff");
            stackHeader.BackgroundColor = Color.FromHex("#ffffff");
            stackMenu.BackgroundColor = Color.FromHex("#ffffff");

            var data = (prod_search != null ? prod_search : App.Database.GetExhibidores().Where(e => e.nivel1_id == this.id_categoria).ToList());

            // The title comes from the first row's category name. When browsing a category, every
            // row shares that nivel1_id.
            var title = data[0].nivel1_nombre;

            // Search results can span several categories, so the title and its underline are drawn
            // only when browsing a single category.
            if (prod_search == null)
            {
                stackHeader.Children.Add(
                    new StackLayout
                    {
                        BackgroundColor = Color.FromHex("#ffffff"),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Vertical,
                        Padding = new Thickness(5),
                        Children =
                    {
                        new CustomLabel
                        {
                            // Title and underline take the top bar's current colour, which the
                            // category tap set just before this call.
                            FontFamily = "Montserrat-SemiBold",
                            TextColor = gridHeader.BackgroundColor,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            HorizontalTextAlignment = TextAlignment.Start,
                            VerticalTextAlignment = TextAlignment.Center,
                            Text = title.ToUpper(),
                            FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                            LineBreakMode = LineBreakMode.NoWrap
                        }
                    }
                    }
                );
                stackHeader.Children.Add(
                        new BoxView
                        {
                            Color = gridHeader.BackgroundColor,
                            HeightRequest = 1,
                            HorizontalOptions = LayoutOptions.FillAndExpand
                        }
                    );
            }

            // Cards are ordered by ean as strings, so for example 100 sorts before 20.
            foreach (var item in data.OrderBy(p => p.ean))
                stackMenu.Children.Add(DrawProducto(item));
        }

        /// <summary>
        /// Builds the two-column category grid. i is the column (0 or 1) and j is the row. When i
        /// passes 1, a new fixed-height row is added and i goes back to 0. Five categories land in
        /// cells (0,0), (1,0), (0,1), (1,1) and (0,2).
        /// </summary>
        Grid DrawCategoria()
        {
            int i = 0;
            int j = 0;
            var grid = new Grid
            {
                RowSpacing = (Device.Idiom == TargetIdiom.Phone ? 4 : 6),
                ColumnSpacing = (Device.Idiom == TargetIdiom.Phone ? 4 : 6)
            };
            grid.Children.Clear();
            grid.RowDefinitions.Clear();

            // Rows are fixed at 180 on phones and 250 otherwise. The first row is added up front
            // and later rows are added as the loop wraps.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength((Device.Idiom == TargetIdiom.Phone ? 180 : 250), GridUnitType.Absolute) });

            // Keeps one row per distinct nivel1_nombre, the first of its group, then orders them
            // by nivel1_orden. Each tile uses that row's id, name and colour.
            var categorias = App.Database.GetExhibidores().GroupBy(e => e.nivel1_nombre).Select(e => e.First()).OrderBy(e => e.nivel1_orden).ToList();
            foreach (var cat in categorias)
            {
                if (i > 1)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength((Device.Idiom == TargetIdiom.Phone ? 180 : 250), GridUnitType.Absolute) });
                    i = 0;
                    j++;
                }

                // The tile picture comes from the category record for nivel1_id. When that record
                // has no image bytes, Util.GetIcono(3) is shown instead.
                var img = App.Database.GetCategoria(cat.nivel1_id);
                // FromStream takes a factory, so each load opens a new MemoryStream over the same
                // byte array.
                var cImage = new Image
                {
                    Aspect = Aspect.AspectFill,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Source = img.imagen != null ? ImageSource.FromStream(() => new System.IO.MemoryStream(img.imagen)) : Util.GetIcono(3)
                };

                // The RelativeLayout stacks the picture and the name, both sized to the whole
                // tile. The label is added second, so it is drawn over the image.
                var rLayout = new RelativeLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                var iGrid = new Grid
                {
                    Children =
                    {
                        cImage
                    },
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    Padding = 0
                };
                rLayout.Children.Add(
                    iGrid,
                    xConstraint: Constraint.RelativeToParent(parent =>
                    {
                        return 0;
                    }),
                    yConstraint: Constraint.RelativeToParent(parent =>
                    {
                        return 0;
                    }),
                    widthConstraint: Constraint.RelativeToParent(parent =>
                    {
                        return parent.Width;
                    }),
                    heightConstraint: Constraint.RelativeToParent(parent =>
                    {
                        return parent.Height;
                    })
                );

                rLayout.Children.Add(
                    new CustomLabel
                    {
                        Text = cat.nivel1_nombre,
                        FontSize = (Device.Idiom == TargetIdiom.Phone ? 20 : 24),
                        FontFamily = "Montserrat-Light",
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        TextColor = Color.FromHex("#ffffff")
                    },
                    xConstraint: Constraint.RelativeToParent(parent =>
                    {
                        return 0;
                    }),
                    yConstraint: Constraint.RelativeToParent(parent =>
                    {
                        return 0;
                    }),
                    widthConstraint: Constraint.RelativeToParent(parent =>
                    {
                        return parent.Width;
                    }),
                    heightConstraint: Constraint.RelativeToParent(parent =>
                    {
                        return parent.Height;
                    })
                );

                var stack = new StackLayout
                {
                    Padding = 0,
                    Spacing = 0,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        rLayout
                    }
                };

                // A tile tap enters level 1 for that category, tints the top bar with
                // nivel1_color1 (black when it is null) and draws the list. Each foreach iteration
                // captures its own cat, so each tile keeps its own category.
                var TapRecognizer = new TapGestureRecognizer();
                TapRecognizer.Tapped += (s, e) =>
                {
                    nivel = 1;
                    id_categoria = cat.nivel1_id;
                    gridHeader.BackgroundColor = (cat.nivel1_color1 == null ? Color.FromHex("#000000") : Color.FromHex(cat.nivel1_color1));
                    ShowMarcas();
                };

                rLayout.GestureRecognizers.Add(TapRecognizer);
                grid.Children.Add(stack, i, j);
                i++;
            }

            // When i equals 1 after the loop, the last row holds a single tile, and an invisible
            // Frame fills the empty second cell. With five categories it goes in (1,2).
            if (i == 1)
                grid.Children.Add(new Frame { IsVisible = false }, i, j);
            return grid;
        }

        /// <summary>
        /// Builds one card: name and description, an image carousel with arrows and dots, the info
        /// columns, the cluster link and the share button. The card's closures share images, imagen
        /// and bulletsLayout, and item.id_imagen holds the carousel index.
        /// </summary>
        StackLayout DrawProducto(exhibidor item)
        {
            var stack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0, 0, 0, 10)
            };

            // lblCodigo shows nombre and lblMedidas shows descripcion.
            var lblCodigo = new CustomLabel
            {
                Text = item.nombre,
                FontSize = (Device.Idiom == TargetIdiom.Phone ? 16 : 22),
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#000000"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            var lblMedidas = new CustomLabel
            {
                Text = item.descripcion,
                FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#a5a5a5"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };

            var imagesProducts = new StackLayout
            {
                Spacing = (Device.Idiom == TargetIdiom.Phone ? 5 : 10),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            // Images for this ean, sorted by orden so that index 0 is the one shown first.
            var images = App.Database.GetImagenesExhibicion(item.ean, false);
            images = images.OrderBy(i => i.orden).ToList();
            // Starts on the first image, or on the Util.GetIcono(3) icon when the list is empty or
            // the first row has no bytes.
            var imagen = new Image
            {
                Source = images.Count == 0 || images.FirstOrDefault().imagen == null ? Util.GetIcono(3) : ImageSource.FromStream(() => new System.IO.MemoryStream(images.FirstOrDefault().imagen))
            };
            imagen.HorizontalOptions = LayoutOptions.Center;
            imagen.VerticalOptions = LayoutOptions.Center;

            // Without images the icon is drawn smaller: 100 on phones and 180 otherwise. Real
            // pictures get 150 and 220 with AspectFit.
            if (images.Count == 0)
            {
                imagen.WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 100 : 180);
                imagen.HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 100 : 180);
            }
            else
            {
                imagen.WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 150 : 220);
                imagen.HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 150 : 220);
                imagen.Aspect = Aspect.AspectFit;
            }

            var imagesStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            var bulletsLayout = new StackLayout
           {
               Spacing = 5,
               Orientation = StackOrientation.Horizontal,
               Padding = new Thickness(0, 0, 0, 20),
               HorizontalOptions = LayoutOptions.CenterAndExpand
           };
            var right = new Image { Source = "right2.png" };
            var left = new Image { Source = "left2.png" };
            // The arrow images sit inside padded stacks, and the tap recognizers are attached to
            // those stacks, so the touch area is larger than the arrow picture.
            var imgRight = new StackLayout
            {
                Children =
                {
                    right
                },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 25, 25, 25)
            };
            var imgLeft = new StackLayout
            {
                Children =
                {
                    left
                },
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(25, 25, 20, 25)
            };

            var TapNext = new TapGestureRecognizer();
            TapNext.Tapped += async (s, e) =>
            {
                // With no images both arrows do nothing.
                if (images.Count > 0)
                {
                    // The arrow shrinks to 60 percent over 40 ms and grows back after the move, as
                    // press feedback.
                    await right.ScaleTo(0.6, 40, Easing.CubicOut);
                    // Moves forward while the index is below the last position and otherwise wraps
                    // to 0: with three images the sequence is 0, 1, 2, 0. A single image always
                    // takes the wrap branch and stays on 0.
                    if (images.Count > 1 && images.Count - 1 > item.id_imagen)
                    {
                        // The tap handler on the image is removed before the index changes;
                        // OnMoveNext adds a new one.
                        imagen.GestureRecognizers.Clear();
                        item.id_imagen++;
                        OnMoveNext(images, item, imagen, bulletsLayout);
                    }
                    else
                    {
                        item.id_imagen = 0;
                        OnMoveNext(images, item, imagen, bulletsLayout);
                    }
                    await right.ScaleTo(1, 40, Easing.CubicIn);
                }
            };
            imgRight.GestureRecognizers.Add(TapNext);

            var TapPrev = new TapGestureRecognizer();
            TapPrev.Tapped += async (s, e) =>
            {
                if (images.Count > 0)
                {
                    await left.ScaleTo(0.6, 40, Easing.CubicOut);
                    // Moves back while the index is above 0 and otherwise wraps to the last
                    // position: with three images the sequence is 0, 2, 1, 0.
                    if (images.Count > 0 && item.id_imagen > 0)
                    {
                        imagen.GestureRecognizers.Clear();
                        item.id_imagen--;
                        OnMoveNext(images, item, imagen, bulletsLayout);
                    }
                    else
                    {
                        item.id_imagen = images.Count - 1;
                        OnMoveNext(images, item, imagen, bulletsLayout);
                    }
                    await left.ScaleTo(1, 40, Easing.CubicIn);
                }
            };
            imgLeft.GestureRecognizers.Add(TapPrev);

            imagesStack.Children.Add(imgLeft);
            imagesStack.Children.Add(imagen);
            imagesStack.Children.Add(imgRight);

            // The first set of dots is drawn from item.id_imagen while the card is built.
            DrawBullets(bulletsLayout, images.Count, item.id_imagen);

            // A tap on the picture opens a PopupPage with the current image's img_media path
            // appended to RestURL.rootURI. This happens only when the device is online, no popup
            // is open, the list is not empty and Util.UrlIsValid returns 1. Otherwise an alert is
            // shown for a missing connection or an invalid URL. The arrow handlers replace this
            // recognizer through OnMoveNext.
            var TapImage = new TapGestureRecognizer();
            TapImage.Tapped += (s, e) =>
            {
                if (CrossConnectivity.Current.IsConnected)
                {
                    if (!PopupPage.isOpen && images.Count > 0)
                    {
                        if (Util.UrlIsValid(RestURL.rootURI + images[item.id_imagen].img_media) == 1)
                        {
                            if (!PopupPage.isOpen)
                                Navigation.PushPopupAsync(new PopupPage(item, images[item.id_imagen].ean, RestURL.rootURI + images[item.id_imagen].img_media), true);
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

            imagen.GestureRecognizers.Add(TapImage);


            var lblInfoTitle = new CustomLabel
            {
                Text = "CLUSTER",
                FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                FontFamily = "Montserrat-SemiBold",
                TextColor = Color.FromHex("#727273"),
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalOptions = LayoutOptions.Start
            };
            // Shows the cluster names for the ean in an alert, one per line in orden order; when
            // none are found, a not-found alert is shown instead. The same recognizer is attached
            // to the CLUSTER label and to the magnifier icon.
            var TapInfo = new TapGestureRecognizer();
            TapInfo.Tapped += (sender, e) =>
            {
                string clusters = string.Empty;
                List<cluster> c_cluster = App.Database.GetProdCluster(item.ean);
                foreach (var c in c_cluster.OrderBy(c => c.orden))
                {
                    clusters = clusters + c.nombre + Environment.NewLine;
                }
                if (clusters.Length == 0)
                {
                    DisplayAlert("Telnevex", "No se encontraron datos en esta sección.", "Aceptar");
                    return;
                }
                DisplayAlert("Cluster", clusters, "Cerrar");
            };
            lblInfoTitle.GestureRecognizers.Add(TapInfo);
            var imgHelpCluster = new Image { Source = "lupa_precio.png", WidthRequest = 15 };
            imgHelpCluster.GestureRecognizers.Add(TapInfo);

            // First info column: the CÓDIGO caption and the ean value, with the CLUSTER link and
            // its icon below them.
            var lblCodigoTitle = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            lblCodigoTitle.Children.Add(
                new CustomLabel
                {
                    Text = "CÓDIGO",
                    FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                    FontFamily = "Montserrat-SemiBold",
                    TextColor = Color.FromHex("#727273"),
                    HorizontalOptions = LayoutOptions.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                }
            );
            // ReplaceEmpty shows a dash for a null or empty value, here and in every other value
            // label.
            lblCodigoTitle.Children.Add(
                new CustomLabel
                {
                    Text = ReplaceEmpty(item.ean),
                    FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                    FontFamily = "Montserrat-Light",
                    TextColor = Color.FromHex("#a5a5a5"),
                    HorizontalOptions = LayoutOptions.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                }
            );
            lblCodigoTitle.Children.Add(new StackLayout { Orientation = StackOrientation.Horizontal, Children = { lblInfoTitle, imgHelpCluster } });
            var lblMedidasTitle = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            lblMedidasTitle.Children.Add(
                new CustomLabel
                {
                    Text = "MEDIDAS",
                    FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                    FontFamily = "Montserrat-SemiBold",
                    TextColor = Color.FromHex("#727273"),
                    HorizontalOptions = LayoutOptions.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                }
            );
            lblMedidasTitle.Children.Add(
                new CustomLabel
                {
                    Text = ReplaceEmpty(item.medidas),
                    FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                    FontFamily = "Montserrat-Light",
                    TextColor = Color.FromHex("#a5a5a5"),
                    HorizontalOptions = LayoutOptions.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                }
            );
            // The CUBICAJE $ column shows cubicaje_valor as stored text.
            var csLblTitle = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            csLblTitle.Children.Add(
                new CustomLabel
                {
                    Text = "CUBICAJE $",
                    FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                    FontFamily = "Montserrat-SemiBold",
                    TextColor = Color.FromHex("#727273"),
                    HorizontalOptions = LayoutOptions.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                }
            );
            csLblTitle.Children.Add(
                new CustomLabel
                {
                    Text = ReplaceEmpty(item.cubicaje_valor),
                    FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                    FontFamily = "Montserrat-Light",
                    TextColor = Color.FromHex("#a5a5a5"),
                    HorizontalOptions = LayoutOptions.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                }
            );
            // The units figure is not part of infoLayout; it is added to the card directly under
            // that row.
            var csuLblTitle = new StackLayout { Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand };
            csuLblTitle.Children.Add(
                new CustomLabel
                {
                    Text = "CUBICAJE UNIDADES",
                    FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                    FontFamily = "Montserrat-SemiBold",
                    TextColor = Color.FromHex("#727273"),
                    HorizontalOptions = LayoutOptions.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                }
            );
            csuLblTitle.Children.Add(
                new CustomLabel
                {
                    Text = ReplaceEmpty(item.cubicaje_unidades),
                    FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                    FontFamily = "Montserrat-Light",
                    TextColor = Color.FromHex("#a5a5a5"),
                    HorizontalOptions = LayoutOptions.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                }
            );
            var infoLayout = new StackLayout
            {
                Padding = new Thickness(0, 10, 0, 10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                    {
                        lblCodigoTitle,
                        new BoxView
                        {
                            WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 0.5 : 2),
                            Color = Color.FromHex("#bababc"),
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand
                        },
                        lblMedidasTitle,
                        new BoxView
                        {
                            WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 0.5 : 2),
                            Color = Color.FromHex("#bababc"),
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand
                        },
                        csLblTitle
                    }
            };

            var shareStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
            };
            var compartir = new CustomLabel
            {
                Text = "COMPARTIR IMAGEN",
                FontSize = (Device.Idiom == TargetIdiom.Phone ? 12 : 18),
                FontFamily = "Montserrat-Light",
                TextColor = Color.FromHex("#ffffff"),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };
            // Shares the first row that GetImagesByEan returns for the ean, independent of the
            // carousel index, passing nombre and that row's img_alta URL to the IShare service. It
            // needs a connection and a URL for which Util.UrlIsValid returns 1. Before sharing it
            // checks the storage permission and requests it when it is not granted.
            var TapShare = new TapGestureRecognizer();
            TapShare.Tapped += async (s, e) =>
            {
                // The label is disabled while sharing so a second tap is not handled during the
                // request. Each branch enables it again.
                compartir.IsEnabled = false;
                try
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        // The loading overlay is hidden on every path: in the failure branches
                        // before their alerts, and otherwise after the block.
                        UserDialogs.Instance.ShowLoading("Cargando...");

                        var img = App.Database.GetImagesByEan(item.ean).FirstOrDefault();
                        if (img != null)
                        {
                            if (Util.UrlIsValid(img.img_alta) == 1)
                            {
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
                    // Any exception in the block, including one from the permission plugin or
                    // IShare, hides the overlay, shows an error alert and enables the label again.
                    UserDialogs.Instance.HideLoading();
                    await DisplayAlert("Telnevex", "Ocurrió un error al compartir la imagen.", "Aceptar");
                    compartir.IsEnabled = true;
                }
            };
            compartir.GestureRecognizers.Add(TapShare);
            shareStack.Children.Add(compartir);
            // The share button is a Frame tinted with the top bar's colour at build time, so it
            // matches the chosen category.
            var shareButton = new Frame
            {
                Padding = (Device.Idiom == TargetIdiom.Phone ? new Thickness(15, 10, 15, 10) : new Thickness(25, 20, 25, 20)),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = gridHeader.BackgroundColor,
                HasShadow = false,
                CornerRadius = 3,
                Content = shareStack
            };
            // Card order from top to bottom: name, description, spacer, carousel, dots, spacer,
            // info row, units, spacer, share button, spacer.
            stack.Children.Add(lblCodigo);
            stack.Children.Add(lblMedidas);
            stack.Children.Add(new BoxView
            {
                Color = Color.FromHex("#ffffff"),
                HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 10 : 20)
            });
            stack.Children.Add(imagesStack);
            stack.Children.Add(bulletsLayout);
            stack.Children.Add(new BoxView
            {
                Color = Color.FromHex("#ffffff"),
                HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 10 : 20)
            });
            stack.Children.Add(infoLayout);
            stack.Children.Add(csuLblTitle);
            stack.Children.Add(new BoxView
            {
                Color = Color.FromHex("#ffffff"),
                HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 10 : 25),
                HorizontalOptions = LayoutOptions.Center
            });
            stack.Children.Add(shareButton);
            stack.Children.Add(new BoxView
            {
                Color = Color.FromHex("#ffffff"),
                HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 10 : 20)
            });
            return stack;
        }

        /// <summary>
        /// Returns a dash for null or zero-length text. Text made only of spaces is returned
        /// unchanged.
        /// </summary>
        string ReplaceEmpty(string text)
        {
            return text == null || text.Length == 0 ? "-" : text;
        }

        /// <summary>
        /// Shows images[item.id_imagen] in imgprod, replaces its tap recognizer and redraws the
        /// dots. Callers must first set item.id_imagen within 0 to images.Count - 1, and both arrow
        /// handlers do so.
        /// </summary>
        void OnMoveNext(List<producto_imagen_exhib> images, exhibidor item, Image imgprod, StackLayout bulletsLayout)
        {
            // An image row without bytes leaves the previous picture in place; only the dots move.
            if (images[item.id_imagen].imagen != null)
            {
                imgprod.Source = images[item.id_imagen].imagen != null ? ImageSource.FromStream(() => new System.IO.MemoryStream(images[item.id_imagen].imagen)) : Util.GetIcono(3);
            }
            // On every platform the tap handler, which the arrows removed, is rebuilt so the popup
            // reads the current index and the medium-size URL. The handler reads item.id_imagen
            // when tapped, not when created.
            imgprod.GestureRecognizers.Clear();
            // Applies the same connectivity, URL and open-popup checks as the card's first picture
            // tap, minus the empty-list check. Only the arrow handlers call this method, and they
            // do so only when the list is not empty.
            var TapImage2 = new TapGestureRecognizer();
            TapImage2.Tapped += (s, e) =>
            {
                if (CrossConnectivity.Current.IsConnected)
                {
                    if (Util.UrlIsValid(RestURL.rootURI + images[item.id_imagen].img_media) == 1)
                    {
                        if (!PopupPage.isOpen)
                            Navigation.PushPopupAsync(new PopupPage(item, images[item.id_imagen].ean, RestURL.rootURI + images[item.id_imagen].img_media), true);
                    }
                    else
                    {
                        DisplayAlert("Telnevex", "Imagen no disponible.", "Aceptar");
                    }
                }
                else
                {
                    DisplayAlert("Telnevex", "Necesita conexión para esta acción.", "Aceptar");
                }
            };
            imgprod.GestureRecognizers.Add(TapImage2);
            DrawBullets(bulletsLayout, images.Count, item.id_imagen);
        }

        /// <summary>
        /// Clears the layout and adds count dots, with dot_c at position id_imagen and dot_g
        /// everywhere else. Count 3 with index 1 gives grey, current, grey. A count of 0 leaves the
        /// layout empty.
        /// </summary>
        void DrawBullets(StackLayout layout, int count, int id_imagen)
        {
            layout.Children.Clear();
            for (int i = 0; i < count; i++)
            {
                var img = new Image();
                if (i == id_imagen)
                {
                    img = new Image
                    {
                        Source = "dot_c",
                        WidthRequest = 10
                    };
                }
                else
                {
                    img = new Image
                    {
                        Source = "dot_g",
                        WidthRequest = 10
                    };
                }
                layout.Children.Add(img);
            }
        }
    }
}
