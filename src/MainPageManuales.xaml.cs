/*
 * Lets the user browse manuals in three levels: category cards, subcategory cards with an optional
 * list of detail rows under the chosen card, and a zoomable stack of page images. The fields
 * nivel, id_categoria, id_subcategoria, id_detalle and addDetalle hold the current position. Each
 * tap handler sets these fields and then calls a Show method, which clears stackMenu and rebuilds
 * it from App.Database. The back button reads nivel to step up one level or to pop the page. Every
 * builder catches exceptions and writes the message to the console, so a failure leaves whatever
 * was already added on screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Telnevex.Interfaces;

namespace Telnevex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPageManuales : CustomPage
    {
        /// <summary>
        /// Selected category. A category tap sets it, and it is reset to 0 when going back from
        /// level 1.
        /// </summary>
        long id_categoria;
        /// <summary>
        /// Zero makes ShowDetalle show the subcategory's own images; any other value selects that
        /// detail row's images. It is not reset by the back button.
        /// </summary>
        long id_detalle;
        /// <summary>
        /// Selected subcategory. When it is nonzero, ShowSubcategorias expands its detail list
        /// under its card. Going back from level 2 resets it to 0, which collapses that list.
        /// </summary>
        long id_subcategoria;
        /// <summary>
        /// 0 means the category list, 1 means the subcategory list, and 2 means a subcategory is
        /// chosen (either its detail list or an image view). The back handler relies on these
        /// values.
        /// </summary>
        int nivel;
        /// <summary>
        /// Set to true once the detail list has been appended during a rebuild. Both tap handlers
        /// reset it to false so that the next ShowSubcategorias call can expand again.
        /// </summary>
        bool addDetalle;

        /// <summary>
        /// Zoom container for the image view. ShowDetalle replaces it on each call.
        /// </summary>
        PinchAndPanContainer content;

        public MainPageManuales()
        {
            InitializeComponent();

            string pais = App.Pais.ToUpper() == "AR" ? "Argentina" : (App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile");
            // Logs the page view under an event name built from the upper-cased country code.
            DependencyService.Get<IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Manuales");

            // This is a substring test on the lower-cased model string. For example, "iPhone12,1"
            // becomes "iphone12,1", which contains both "iphone" and "12", so the icons grow to 25
            // and the header gets 30 units of top padding.
            if (DeviceInfo.Model.ToLower().Contains("iphone") && (DeviceInfo.Model.ToLower().Contains("10") || DeviceInfo.Model.ToLower().Contains("11") || DeviceInfo.Model.ToLower().Contains("12") || DeviceInfo.Model.ToLower().Contains("13") || DeviceInfo.Model.ToLower().Contains("14")))
            {
                imgAtras.HeightRequest = 25;
                imgAtras.WidthRequest = 25;

                btnSearch.HeightRequest = 25;
                btnSearch.WidthRequest = 25;

                gridHeader.Padding = new Thickness(5, 30, 5, 0);
            }

            var tapMenu = new TapGestureRecognizer();
            // Opens the app's flyout menu.
            tapMenu.Tapped += (object sender, EventArgs e) =>
            {
                App.menu.IsPresented = true;
            };

            imgMenu.GestureRecognizers.Add(tapMenu);
            var tapBack = new TapGestureRecognizer();
            tapBack.Tapped += async (object s, EventArgs e) =>
            {
                // ShowDetalle disables scrollView on Android so that pinch and pan reach the zoom
                // container. Input is restored here before any rebuild, because every back step
                // leaves the image view.
                if (Xamarin.Forms.Device.RuntimePlatform == "Android")
                {
                    scrollView.IsEnabled = true;
                    scrollView.InputTransparent = false;
                }
                // Level 0 pops the page. Level 1 clears the category and redraws categories. Level
                // 2 clears the subcategory and redraws that category's subcategories with nothing
                // expanded. Any other value does nothing.
                switch (nivel)
                {
                    case 0:
                        await this.Navigation.PopAsync();
                        break;
                    case 1:
                        id_categoria = 0;
                        nivel--;
                        ShowCategorias();
                        break;
                    case 2:
                        id_subcategoria = 0;
                        nivel--;
                        ShowSubcategorias();
                        break;
                }
            };
            btnBack.GestureRecognizers.Add(tapBack);

            // The page opens on the category list with nivel at its default of 0.
            ShowCategorias();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // Only forwards to the base implementation.
            base.OnSizeAllocated(width, height);
        }

        private void ShowCategorias()
        {
            try
            {
                // Both stacks are cleared because every view is rebuilt from scratch; the header
                // stack is used only by ShowDetalle.
                stackMenu.Children.Clear();
                stackHeader.Children.Clear();

                stackHeader.IsVisible = false;

                stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
                gridHeader.BackgroundColor = Color.FromHex("#3a68af");

                // Cards appear in ascending orden order. An empty result leaves an empty list.
                var cats = App.Database.GetManualesCat(false).OrderBy(c => c.orden);

                foreach (var cat in cats)
                {
                    // Card height is 200 on tablets and 160 elsewhere, and it is passed to
                    // DrawCategoria.
                    int h = (Device.Idiom == TargetIdiom.Tablet ? 200 : 160);
                    stackMenu.Children.Add(DrawCategoria(cat, h));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private void ShowSubcategorias()
        {
            try
            {
                stackMenu.Children.Clear();
                stackHeader.Children.Clear();

                stackHeader.IsVisible = false;

                stackMenu.BackgroundColor = Color.FromHex("#f6f6f6");
                // Header takes the selected category's color. If no category has id_categoria, or
                // its color is null, the fallback "#3a68af" is used.
                gridHeader.BackgroundColor = Color.FromHex(App.Database.GetManualesCat(false).FirstOrDefault(c => c.id == id_categoria)?.color ?? "#3a68af");

                // All subcategories are loaded and filtered in memory to the selected category,
                // then ordered by orden.
                var subcats = App.Database.GetManualesSubcat(false).Where(s => s.id_categoria == id_categoria).OrderBy(m => m.orden).ToList();

                foreach (var subcat in subcats)
                {
                    stackMenu.Children.Add(DrawSubcategoria(subcat));

                    // The loop appends in order, so calling AgregarDetalle right after the
                    // matching card places the detail list directly beneath it. An id of 0 matches
                    // no card, and addDetalle keeps the list to a single insertion.
                    if (id_subcategoria != 0 && id_subcategoria == subcat.id && !addDetalle)
                    {
                        AgregarDetalle();
                        addDetalle = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Shows a header with the category name and either the subcategory or the detail name,
        /// then the page images inside a zoom container. It needs the category lookup to succeed,
        /// plus the subcategory lookup when id_detalle is 0 or the detail lookup otherwise. If the
        /// needed record is missing, the dereference throws and the catch leaves the partly built
        /// view.
        /// </summary>
        private void ShowDetalle()
        {
            try
            {
                stackMenu.Children.Clear();
                stackHeader.Children.Clear();

                stackHeader.IsVisible = true;

                stackMenu.BackgroundColor = Color.FromHex("#ffffff");
                stackHeader.BackgroundColor = Color.FromHex("#ffffff");


                var cat = App.Database.GetManualesCat(false).FirstOrDefault(p => p.id == id_categoria);
                var subcat = App.Database.GetManualesSubcat(false).FirstOrDefault(p => p.id == id_subcategoria);
                var detalle = App.Database.GetManualesDetalle(false).FirstOrDefault(p => p.id == id_detalle);

                // The subcategory color is used when no detail is selected; otherwise the detail's
                // color is used. The same choice repeats for both labels and the divider.
                gridHeader.BackgroundColor = id_detalle == 0 ? Color.FromHex(subcat.color) : Color.FromHex(detalle.color);

                stackHeader.Children.Add(new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(5),
                    Children = {

                        new CustomLabel()
                        {
                            // The first label shows the category name on one line. The second
                            // shows the subcategory or detail name and may wrap. Font size is 14
                            // on phones and 20 elsewhere.
                            FontFamily = "Montserrat-SemiBold",
                            TextColor = id_detalle == 0 ? Color.FromHex(subcat.color) : Color.FromHex(detalle.color),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            HorizontalTextAlignment = TextAlignment.Start,
                            VerticalTextAlignment = TextAlignment.Center,
                            Text = cat.descripcion.ToUpper(),
                            FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20),
                            LineBreakMode = LineBreakMode.NoWrap
                        },
                        new CustomLabel()
                        {
                            FontFamily = "Montserrat-Light",
                            TextColor =  id_detalle == 0 ? Color.FromHex(subcat.color) : Color.FromHex(detalle.color) ,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            HorizontalTextAlignment = TextAlignment.Start,
                            VerticalTextAlignment = TextAlignment.Center,
                            Text =  id_detalle == 0 ? subcat.descripcion.ToUpper() : detalle.descripcion.ToUpper(),
                            FontSize = (Device.Idiom == TargetIdiom.Phone ? 14 : 20)
                        },
                    }
                });

                // A one-unit-high divider separates the header from the images.
                stackHeader.Children.Add(new BoxView() { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, Color =  id_detalle == 0 ? Color.FromHex(subcat.color) : Color.FromHex(detalle.color) });

                content = new PinchAndPanContainer();
                content.VerticalOptions = LayoutOptions.FillAndExpand;
                content.HorizontalOptions = LayoutOptions.FillAndExpand;

                // Disables the outer scroll view on Android so gestures go to the zoom container;
                // the back handler undoes this.
                if (Xamarin.Forms.Device.RuntimePlatform == "Android")
                {
                    scrollView.IsEnabled = false;
                    scrollView.InputTransparent = true;
                }

                var stHolder = new StackLayout()
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };

                List<manuales_imagen> imagenes = new List<manuales_imagen>();

                // With no detail selected, images are fetched by subcategory id with true and 0.
                // Otherwise they are fetched by detail id with false and the detail's paginas
                // value.
                if (id_detalle == 0)
                {
                    imagenes = App.Database.GetImagenManual(true, id_subcategoria, 0);
                }
                else
                {
                    imagenes = App.Database.GetImagenManual(false, id_detalle, detalle.paginas);
                }

                foreach (var img in imagenes)
                {
                    stHolder.Children.Add(new Image()
                    {
                        Aspect = Aspect.AspectFit,
                        Source = (img.imagen != null ? ImageSource.FromStream(() => new MemoryStream(img.imagen)) : "imagen_faltante.jpg"),
                    });
                }

                // All images sit in one vertical stack so the container scales them together.
                content.Content = stHolder;

                stackMenu.Children.Add(content);

                // Called only after the container has been added to stackMenu.
                content.UpdateScale(1.01);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Builds one colored subcategory card with its picture, upper-cased name and a forward
        /// arrow. Height is 50 on phones and 100 elsewhere.
        /// </summary>
        private Frame DrawSubcategoria(manuales_subcat subcat)
        {
            try
            {
                Label id = new Label();
                id.Text = subcat.id.ToString();
                id.IsVisible = false;

                var cardFrame = new Frame
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0),
                    Content = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Padding = new Thickness(20, 5),
                        Spacing = 20,
                        Children = {
                    id,
                    new Image()
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.Start,
                        Source = (subcat.url_b != null ? ImageSource.FromStream(() => new MemoryStream(subcat.url_b)) : "logo_faltante.jpg"),
                        Aspect = Aspect.AspectFit,
                        WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 50 : 100)
                    },
                    new CustomLabel()
                    {
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#ffffff"),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        Text = subcat.descripcion.ToUpper(),
                        FontSize = (Device.Idiom == TargetIdiom.Phone ? 16 : 24)
                    },
                    new Image()
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.End,
                        Source = "adelante.png",
                        HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 15 : 25),
                    }
                }
                    }
                    ,
                    CornerRadius = 5,
                    HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 50 : 100),
                    BackgroundColor = Color.FromHex(subcat.color)
                };

                var tapSubcategoria = new TapGestureRecognizer();
                // Moves to level 2 and selects this subcategory. If any detail rows belong to it,
                // the subcategory list is redrawn with those rows expanded beneath this card.
                // Otherwise id_detalle is cleared and the subcategory's own images open directly.
                tapSubcategoria.Tapped += (object s, System.EventArgs e) =>
                {
                    nivel = 2;
                    id_subcategoria = subcat.id;
                    addDetalle = false;
                    
                    if (App.Database.GetManualesDetalle(false).Any(m => m.id_subcategoria == id_subcategoria))
                    {
                        ShowSubcategorias();
                    }
                    else
                    {
                        id_detalle = 0;
                        ShowDetalle();
                    }
                };

                cardFrame.GestureRecognizers.Add(tapSubcategoria);

                return cardFrame;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                // An empty Frame is returned so the caller's Children.Add still receives a view.
                return new Frame();
            }
        }

        /// <summary>
        /// Appends to stackMenu a vertical list of the selected subcategory's detail rows, ordered
        /// by orden. Each row has a grey label and a divider that is 1 unit high on phones and 2
        /// elsewhere. It must run right after the matching card is added, because the list lands
        /// wherever stackMenu currently ends.
        /// </summary>
        private void AgregarDetalle()
        {
            try
            {
                var stack = new StackLayout()
                {
                    Spacing = 0,
                    Padding = (Device.Idiom == TargetIdiom.Phone ? new Thickness(15, 0, 15, 0) : new Thickness(25, 0, 25, 0)),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Start
                };

                // The query is enumerated by the foreach below; an empty result still appends an
                // empty stack.
                var detalles = App.Database.GetManualesDetalle(false).Where(d => d.id_subcategoria == id_subcategoria).OrderBy(d => d.orden);

                foreach (var detalle in detalles)
                {
                    StackLayout sh = new StackLayout()
                    {
                        Spacing = 0,
                        Padding = (Device.Idiom == TargetIdiom.Phone ? new Thickness(15, 10, 15, 10) : new Thickness(25, 10, 25, 10)),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.Start,
                        Children = {
                          new CustomLabel
                            {
                                TextColor = Color.FromHex("#868585"),
                                FontFamily = "Montserrat-Light",
                                FontSize = (Device.Idiom == TargetIdiom.Phone ? 16 : 24),
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                VerticalTextAlignment = TextAlignment.Center,
                                Text = detalle.descripcion,
                            },
                            new BoxView
                            {
                                HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 1 : 2),
                                Color = Color.FromHex("#868585")
                            }
                    }
                    };


                    var tapDetalle = new TapGestureRecognizer();
                    // Each handler captures its own loop variable, so a tap opens that row's
                    // images. nivel stays at 2, so back returns to the subcategory list.
                    tapDetalle.Tapped += (object s, System.EventArgs e) =>
                    {
                        id_detalle = detalle.id;
                        ShowDetalle();
                    };

                    sh.GestureRecognizers.Add(tapDetalle);
                    stack.Children.Add(sh);
                }

                stackMenu.Children.Add(stack);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Builds one colored category card with its logo, upper-cased name and forward arrow. The
        /// caller passes the height in.
        /// </summary>
        private Frame DrawCategoria(manuales_cat cat, int height)
        {
            try
            {
                var cardFrame = new Frame
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0),
                    Content = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Padding = new Thickness(20, 5),
                        Spacing = 20,
                        Children = {
                    new Image()
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.Start,
                        Source = (cat.logo_b != null ? ImageSource.FromStream(() => new MemoryStream(cat.logo_b)) : "logo_faltante.jpg"),
                        Aspect = Aspect.AspectFit,
                        WidthRequest = (Device.Idiom == TargetIdiom.Phone ? 50 : 100)
                    },
                    new CustomLabel()
                    {
                        FontFamily = "Montserrat-SemiBold",
                        TextColor = Color.FromHex("#ffffff"),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalTextAlignment = TextAlignment.Start,
                        VerticalTextAlignment = TextAlignment.Center,
                        Text = cat.descripcion.ToUpper(),
                        FontSize = (Device.Idiom == TargetIdiom.Phone ? 16 : 24)
                    },
                    new Image()
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.End,
                        Source = "adelante.png",
                        HeightRequest = (Device.Idiom == TargetIdiom.Phone ? 15 : 25),
                    }
                }
                    }
                    ,
                    CornerRadius = 5,
                    HeightRequest = height,
                    BackgroundColor = Color.FromHex(cat.color)
                };

                var tapCategoria = new TapGestureRecognizer();
                tapCategoria.Tapped += (object s, System.EventArgs e) =>
                {
                    nivel = 1;
                    id_categoria = cat.id;
                    addDetalle = false;
                    ShowSubcategorias();
                };

                cardFrame.GestureRecognizers.Add(tapCategoria);

                return cardFrame;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                // An empty Frame keeps ShowCategorias adding a child even when a card fails to
                // build.
                return new Frame();
            }
        }
    }
}
