/*
 * Drives the pre-login screen. It sizes the layout, wires taps on four buttons and, for guest
 * entry, runs a local-database sync before opening the menu. DataSync first brings the local
 * schema up to date by recreating tables or adding missing columns. Then, when online and the last
 * sync is from another day or another AM/PM half, it pulls brands, lines, categories, manuals,
 * home items and the product catalogue from REST endpoints. Image downloads run only after their
 * records are stored. Each async method catches its own exceptions, logs them, hides the loading
 * dialog, alerts the user and returns false so the caller stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Xamarin.Forms;
using System.Globalization;

namespace Telnevex
{
    public partial class PreloginPage : CustomPage
    {
        /// <summary>
        /// Builds the screen from App-wide values (country code, screen size, login flag), so
        /// App.Pais, App.ScreenHeight and App.ScreenWidth must already be set before this page is
        /// created.
        /// </summary>
        public PreloginPage()
        {
            InitializeComponent();

            var pais = App.Pais.ToUpper() == "AR" ? "Argentina" : App.Pais.ToUpper() == "UY" ? "Uruguay" : "Chile";
            // The analytics event name and its parameter both use the upper-cased country code, so
            // "ar" logs as event_AR with value AR.
            DependencyService.Get<Interfaces.IAnalyticsService>().LogEvent("event_" + App.Pais.ToUpper(), App.Pais.ToUpper(), "Pantalla de Pre-Login");
            // Scroll and stack are both fixed to the screen height less 25 units, so the content
            // fills the screen rather than sizing to its children.
            scroll.HeightRequest = App.ScreenHeight - 25;
            stack.HeightRequest = App.ScreenHeight - 25;
            // Guest and registration entry are offered only when App.LoginActivo is on and the app
            // runs on iOS; elsewhere only the sign-in and back buttons remain.
            btnInvitado.IsVisible = (App.LoginActivo && Device.RuntimePlatform == "iOS") ? true : false;
            btnRegistro.IsVisible = (App.LoginActivo && Device.RuntimePlatform == "iOS") ? true : false;
            // Every country except the lower-case code "ar" gets an underscore and its code
            // appended to the support mailbox name; the comparison is case-sensitive, so "AR"
            // would also get a suffix.
            var soporte = App.Pais != "ar" ? "_" + App.Pais : string.Empty;
            lblMail.Text = "Escribenos a soporte" + soporte + "@ayudaapp.example";

            // Taps are attached through gesture recognizers on the button views rather than click
            // events; each handler below pushes or replaces pages on this page's navigation.
            var gestureRecognizer = new TapGestureRecognizer();
            gestureRecognizer.Tapped += async (s, e) => { await Navigation.PushAsync(new LoginPage()); };
            btnIniciar.GestureRecognizers.Add(gestureRecognizer);

            var gestureRecognizer2 = new TapGestureRecognizer();
            gestureRecognizer2.Tapped += async (s, e) => {
                // The loading dialog stays up for the whole sync, including all image downloads,
                // and is hidden on both the failure and the success path.
                UserDialogs.Instance.ShowLoading("Cargando...");
                var res = await DataSync(0);
                // A false result means DataSync has already shown its own error alert, so the
                // guest flow just stops here and stays on this page.
                if (!res) { UserDialogs.Instance.HideLoading(); return; }
                UserDialogs.Instance.HideLoading();
                // A user id of -1 is set before opening the menu as a guest, that is, without any
                // sign-in through LoginPage.
                App.UserId = -1;
                await Navigation.PushAsync(new MenuPage());
            };
            btnInvitado.GestureRecognizers.Add(gestureRecognizer2);

            var gestureRecognizer3 = new TapGestureRecognizer();
            gestureRecognizer3.Tapped += async (s, e) => { await Navigation.PushAsync(new RegisterPage()); };
            btnRegistro.GestureRecognizers.Add(gestureRecognizer3);

            var gestureRecognizer4 = new TapGestureRecognizer();
            gestureRecognizer4.Tapped += async (s, e) => {
                // Pushed it goes back; as the root it goes back to the choice of country.
                if (Navigation.NavigationStack.Count > 1)
                    await Navigation.PopAsync();
                else
                    App.Instance.SetRootPage(new CountryPage());
            };
            btnVolver.GestureRecognizers.Add(gestureRecognizer4);

            // The logo is a square whose side is the screen width divided by 2.3; for example, a
            // 360-unit-wide screen gives a side of about 156.5.
            logo.WidthRequest = App.ScreenWidth / 2.3;
            logo.HeightRequest = App.ScreenWidth / 2.3;
            var defHeight = Device.Idiom == TargetIdiom.Tablet ? 70 : 100;
            // The top margin is a fifth of the screen height less 70 on tablets or 100 on phones;
            // for example, an 800-unit phone screen gives 160 - 100 = 60.
            logo.Margin = new Thickness(0, (App.ScreenHeight / 5) - defHeight, 0, 0);
        }

        /// <summary>
        /// The perfil argument is only passed through to GetImages; the guest flow calls this with
        /// 0.
        /// </summary>
        async Task<bool> DataSync(int perfil)
        {
            try
            {
                var forceSync = false;
                // A stored country that differs from the current one, when one has been stored,
                // means the local data belongs to another country, so every table is wiped and a
                // full sync is forced.
                if (App.Pais != Settings.PaisSettings && Settings.PaisSettings != String.Empty)
                {
                    forceSync = true;
                    await DisplayAlert("Telnevex", "El cambio de país requiere sincronizar nuevamente todos los datos. Demorará unos segundos, por favor aguarde.", "Aceptar");

                    App.Database.CleanTables();
                    // Resets the catalogue sync record (id 0) to an early date after the wipe, so
                    // no stale timestamp from the previous country survives.
                    App.Database.UpdateItem(new catalogo_sync { id = 0, fecha = new DateTime(2016, 1, 1) });
                }

                // A products table without record_status counts as an old schema. Five tables are
                // dropped and recreated from their current classes, and a full download is forced
                // to refill them.
                if (!App.Database.ExistsFieldOnTable("productos", "record_status"))
                {
                    forceSync = true;
                    App.Database.DeleteTable<productos>();
                    App.Database.DeleteTable<manuales_cat>();
                    App.Database.DeleteTable<manuales_subcat>();
                    App.Database.DeleteTable<manuales_detalle>();
                    App.Database.DeleteTable<home>();

                    App.Database.CreateTable<productos>();
                    App.Database.CreateTable<manuales_cat>();
                    App.Database.CreateTable<manuales_subcat>();
                    App.Database.CreateTable<manuales_detalle>();
                    App.Database.CreateTable<home>();
                }

                // Re-checks the column after any recreation and adds it through a raw column
                // definition only if it is still absent; each check below follows the same
                // pattern, so running it repeatedly changes nothing once the schema is current.
                if (!App.Database.ExistsFieldOnTable("productos", "record_status"))
                {
                    App.Database.CreateProductColumns("record_status", "VARCHAR(1)", "DEFAULT ''");
                }

                if (!App.Database.ExistsFieldOnTable("productos", "record_update"))
                {
                    App.Database.CreateProductColumns("record_update", "DATE", "");
                }

                if (!App.Database.ExistsFieldOnTable("marca", "record_update"))
                {
                    App.Database.CreateMarcaColumns("record_update", "DATE", "");
                }

                if (!App.Database.ExistsFieldOnTable("marca", "img1"))
                {
                    App.Database.CreateMarcaColumns("img1", "VARCHAR(255)", "");
                }

                if (!App.Database.ExistsFieldOnTable("marca", "record_status"))
                {
                    App.Database.CreateMarcaColumns("record_status", "VARCHAR(1)", "DEFAULT ''");
                }

                if (!App.Database.ExistsFieldOnTable("categoria", "img1"))
                {
                    App.Database.CreateCategoriaColumns("img1", "VARCHAR(255)", "");
                }

                if (!App.Database.ExistsFieldOnTable("categoria", "record_update"))
                {
                    App.Database.CreateCategoriaColumns("record_update", "DATE", "");
                }

                if (!App.Database.ExistsFieldOnTable("categoria", "record_status"))
                {
                    App.Database.CreateCategoriaColumns("record_status", "VARCHAR(1)", "DEFAULT ''");
                }

                // Tables added to the model later are created only when absent, leaving any
                // existing rows untouched.
                if (!App.Database.ExistsTable("producto_competencia"))
                {
                    App.Database.CreateTable<producto_competencia>();
                }

                if (!App.Database.ExistsTable("producto_imagen"))
                {
                    App.Database.CreateTable<producto_imagen>();
                }

                // With no connection the method skips all downloads and still returns true, so a
                // guest enters with whatever data is already stored locally.
                if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                {
                    DateTime ultSync = App.Database.GetUltimaSync();
                    // Syncs when forced, when the last sync was on another calendar day, or when
                    // it fell in the other AM/PM half of today. For example, a sync at 09:00
                    // followed by a visit at 14:00 compares "am" with "pm" and syncs again. The
                    // en-US culture keeps the "tt" designator fixed whatever the device language
                    // is.
                    if (forceSync || ultSync.Date != DateTime.Now.Date || ultSync.ToString("tt", new CultureInfo("en-US")).ToLower() != DateTime.Now.ToString("tt", new CultureInfo("en-US")).ToLower())
                    {
                        // GET: Marcas
                        var json = await RestService.CallRest(RestURL.marcasURI);
                        var resMarcas = JsonConvert.DeserializeObject<List<marca>>(json);

                        List<marca> marcas_db = App.Database.GetMarcas();
                        // Server brands with no stored row are collected first, because the join
                        // below keeps only ids present on both sides.
                        var marcas_new = resMarcas.Where(x => !marcas_db.Any(x2 => x2.id == x.id)).ToList();
                        // The join copies each stored brand's downloaded image onto its fresh
                        // server record, so images survive the clean-and-save. For example, server
                        // ids {1,2,3} and stored ids {1,2,5} join to 1 and 2 with their images, 3
                        // is appended as new, and 5 disappears with CleanMarcas.
                        resMarcas = resMarcas.Join(marcas_db, record => record.id, stored => stored.id, (record, stored) =>
                        {
                            record.imagen = stored.imagen;
                            return record;
                        }).ToList();
                        if (marcas_new.Count > 0) { resMarcas.AddRange(marcas_new); }
                        App.Database.CleanMarcas();
                        App.Database.SaveAllItems(resMarcas);

                        // GET: Lineas
                        json = await RestService.CallRest(RestURL.lineasURI);
                        var resSubcategorias = JsonConvert.DeserializeObject<List<subcategoria>>(json);
                        // Lines and categories are replaced wholesale: cleared, then saved as
                        // returned by the server.
                        App.Database.CleanSubcategorias();
                        App.Database.SaveAllItems(resSubcategorias);

                        // GET: Categorias
                        json = await RestService.CallRest(RestURL.categoriasURI);
                        var resCategorias = JsonConvert.DeserializeObject<List<categoria>>(json);
                        App.Database.CleanCategorias();
                        App.Database.SaveAllItems(resCategorias);

                        // GET: Manuales
                        App.Database.CleanManuales();

                        json = await RestService.CallRest(RestURL.manualescatURI);
                        var resManual1 = JsonConvert.DeserializeObject<List<manuales_cat>>(json);
                        App.Database.SaveAllItems(resManual1);

                        json = await RestService.CallRest(RestURL.manualesubcatURI);
                        var resManual2 = JsonConvert.DeserializeObject<List<manuales_subcat>>(json);
                        App.Database.SaveAllItems(resManual2);

                        json = await RestService.CallRest(RestURL.manualesdetalleURI);
                        var resManual3 = JsonConvert.DeserializeObject<List<manuales_detalle>>(json);
                        App.Database.SaveAllItems(resManual3);

                        // Manual images are fetched right after the manual records are saved; if
                        // that download fails, the whole sync reports failure before home and
                        // catalogue are fetched.
                        if (!await GetImagesManuales())
                            return false;

                        // GET: Home
                        json = await RestService.CallRest(RestURL.homeURI);
                        var resHomes = JsonConvert.DeserializeObject<List<home>>(json);

                        // Home items are upserted by id: a stored item is overwritten only when
                        // its record_update differs, and unknown ids are inserted.
                        foreach (var hom in resHomes)
                        {
                            var h = App.Database.GetHome(hom.id);
                            if (h != null)
                            {
                                if (hom.record_update != h.record_update)
                                {
                                    App.Database.UpdateItem(hom);
                                }
                            }
                            else
                            {
                                App.Database.SaveItem(hom);
                            }
                        }

                        // GET: Catalogo
                        json = await RestService.CallRest(RestURL.catalogoURI);
                        var resCatalogo = JsonConvert.DeserializeObject<List<productos>>(json);

                        // A max id of 0 is treated as an empty catalogue. The whole download is
                        // then saved, the sync time is stamped, and images are fetched for the
                        // rows GetImagenes returns.
                        int catalogoMaxId = App.Database.GetCatalogoMaxId();
                        if (catalogoMaxId == 0)
                        {
                            App.Database.SaveAllItems(resCatalogo);
                            App.Database.UpdateItem(new catalogo_sync { id = 0, fecha = DateTime.Now });
                            if (!await GetImages(App.Database.GetImagenes("", false), perfil))
                                return false;
                        }
                        else
                        {
                            // Otherwise only a delta is applied. The incoming records considered
                            // are those updated after the previous sync time read above, and
                            // stored products missing from the server list are deleted first.
                            var changedRecords = resCatalogo.Where(x => x.record_update > ultSync).ToList();
                            var recordsToUpdate = new List<productos>();
                            var recordsToAdd = new List<productos>();

                            List<productos> catalogo = App.Database.GetCatalogoAll();

                            var catToDel = catalogo.Where(x => !resCatalogo.Any(x2 => x2.id == x.id)).ToList();
                            foreach (var item in catToDel) { App.Database.DeleteItem(item); }

                            foreach (var prod in changedRecords)
                            {
                                // Ids above the stored maximum are new; lower ids are inserted
                                // when not stored and updated when found. For example, with max
                                // 500, id 501 is added, and id 120 is added or updated depending
                                // on whether it is stored.
                                if (prod.id > catalogoMaxId) { recordsToAdd.Add(prod); continue; }
                                var cat = catalogo.Where(x => x.id == prod.id).FirstOrDefault();
                                if (cat == null) { recordsToAdd.Add(prod); continue; }
                                recordsToUpdate.Add(prod);
                            }

                            if (recordsToAdd.Count > 0) { App.Database.SaveAllItems(recordsToAdd); }

                            if (recordsToUpdate.Count > 0) { App.Database.UpdateAllItems(recordsToUpdate); }
                        }
                        // The country and sync time are recorded only after every step succeeded;
                        // any exception skips them, so the next attempt still sees the old date
                        // and syncs again.
                        Settings.PaisSettings = App.Pais;
                        App.Database.UpdateItem(new catalogo_sync { id = 0, fecha = DateTime.Now });
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure anywhere in the sync, including a network or JSON error, ends here.
                // It is logged locally and through Util.PostLog with its stack trace, then
                // reported to the user, and the method returns false.
                Console.WriteLine(ex.Message);
                await Util.PostLog("DataSync -> " + ex.Message + "(" + ex.StackTrace + ")");
                UserDialogs.Instance.HideLoading();
                await DisplayAlert("Telnevex", "Ocurrió un error durante la sincronización de datos.", "Aceptar");
                return false;
            }
        }

        /// <summary>
        /// Downloads missing images for products, brands, categories and home items in that order.
        /// Each group runs on a background task with at most five downloads at once, and each await
        /// finishes before the next group starts.
        /// </summary>
        async Task<bool> GetImages(List<producto_imagen> lista, int perfil = 0)
        {
            try
            {
                await Task.Factory.StartNew(() =>
                {
                    return Parallel.ForEach(lista, new ParallelOptions { MaxDegreeOfParallelism = 5 }, producto =>
                    {
                        // Only products with a non-blank img_baja are fetched; the relative path
                        // is appended to the root URI, and a null download leaves the existing
                        // image untouched.
                        if (producto.img_baja.Trim().Length > 0)
                        {
                            string imageUrl = string.Empty;
                            TextInfo cultInfo = new CultureInfo("en-US", false).TextInfo;
                            imageUrl = String.Format("{0}{1}", RestURL.rootURI, producto.img_baja);
                            byte[] imageData = Util.DownloadImage(imageUrl);
                            if (imageData != null) { producto.imagen = imageData; }
                        }
                    });
                });

                // Product images are written in one batch after all parallel downloads finish,
                // rather than row by row inside the loop.
                App.Database.UpdateAllItems(lista);

                List<marca> marcas = App.Database.GetMarcas(false);
                await Task.Factory.StartNew(() =>
                {
                    return Parallel.ForEach(marcas, new ParallelOptions { MaxDegreeOfParallelism = 5 }, marca =>
                    {
                        // Each brand with a non-zero id is re-read from the database, and only one
                        // still without an image is fetched.
                        if (marca.id != 0)
                        {
                            marca marcaSync = App.Database.GetMarca(marca.id);
                            if (marcaSync.imagen == null)
                            {
                                // The image file name is the brand name lower-cased with spaces
                                // turned into underscores, passed through Util.RemoveSpecialChars,
                                // plus ".jpg"; "Mi Marca" becomes "mi_marca" before that call.
                                string imageUrl = String.Format("{0}{1}.jpg", RestURL.marcasImgURI, Util.RemoveSpecialChars(marca.nombre.ToLower().Replace(" ", "_")));
                                byte[] imageData = Util.DownloadImage(imageUrl);
                                if (imageData != null) { marcaSync.imagen = imageData; } else { marcaSync.imagen = null; }
                                App.Database.UpdateItem(marcaSync);
                            }
                        }
                    });
                });

                List<categoria> categorias = App.Database.GetCategorias(false);
                await Task.Factory.StartNew(() =>
                {
                    return Parallel.ForEach(categorias, new ParallelOptions { MaxDegreeOfParallelism = 5 }, categoria =>
                    {
                        if (categoria.id != 0)
                        {
                            categoria catSync = App.Database.GetCategoria(categoria.id);
                            if (catSync.imagen == null)
                            {
                                // Categories follow the brand pattern, except that the file name
                                // ends in ".png" and uses the categories image URI.
                                string imageUrl = String.Format("{0}{1}.png", RestURL.categoriasImgURI, Util.RemoveSpecialChars(categoria.nombre.ToLower().Replace(" ", "_")));
                                byte[] imageData = Util.DownloadImage(imageUrl);
                                if (imageData != null) { catSync.imagen = imageData; } else { catSync.imagen = null; }
                                App.Database.UpdateItem(catSync);
                            }
                        }
                    });
                });

                List<home> homes = App.Database.GetHomeList(false);
                await Task.Factory.StartNew(() =>
                {
                    return Parallel.ForEach(homes, new ParallelOptions { MaxDegreeOfParallelism = 5 }, imghome =>
                    {
                        // Home items are fetched only when they have an app image path and no
                        // stored image yet, so repeated syncs skip items that already have one.
                        if (!String.IsNullOrEmpty(imghome.img_app) && imghome.imagen == null)
                        {
                            byte[] imageData = Util.DownloadImage(RestURL.rootURI + imghome.img_app);
                            if (imageData != null) { imghome.imagen = imageData; } else { imghome.imagen = null; }
                            App.Database.UpdateItem(imghome);
                        }
                    });
                });

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                await Util.PostLog("GetImages -> " + ex.Message + "(" + ex.StackTrace + ")");
                UserDialogs.Instance.HideLoading();
                await DisplayAlert("Telnevex", "Ocurrió un error durante la descarga de imágenes.", "Aceptar");
                return false;
            }
        }
        /// <summary>
        /// Downloads manual images in three passes: category logos, subcategory images, then detail
        /// pages. Each pass runs at most five downloads at once and saves as it goes.
        /// </summary>
        async Task<bool> GetImagesManuales()
        {
            try
            {
                List<manuales_cat> manual_cat = App.Database.GetManualesCat(false);
                await Task.Factory.StartNew(() =>
                {
                    return Parallel.ForEach(manual_cat, new ParallelOptions { MaxDegreeOfParallelism = 5 }, mc =>
                    {
                        // A category logo is fetched only when its img1 path is set and no logo
                        // has been stored yet.
                        if (!String.IsNullOrEmpty(mc.img1) && mc.logo_b == null)
                        {
                            byte[] imageData = Util.DownloadImage(RestURL.rootURI + mc.img1);
                            if (imageData != null) { mc.logo_b = imageData; } else { mc.logo_b = null; }
                            App.Database.UpdateItem(mc);
                        }
                    });
                });

                List<manuales_subcat> manual_subcat = App.Database.GetManualesSubcat(false);
                await Task.Factory.StartNew(() =>
                {
                    return Parallel.ForEach(manual_subcat, new ParallelOptions { MaxDegreeOfParallelism = 5 }, sc =>
                    {
                        if (!String.IsNullOrEmpty(sc.img1) && sc.url_b == null)
                        {
                            // The subcategory image is taken from img1 with any "-gris" removed
                            // from the path before it is fetched.
                            byte[] imageData = Util.DownloadImage(RestURL.rootURI + sc.img1.Replace("-gris", ""));
                            if (imageData != null) { sc.url_b = imageData; } else { sc.url_b = null; }
                            App.Database.UpdateItem(sc);
                        }
                        // Each non-empty img2 is stored as a new manuales_imagen row with id 0
                        // that is linked to the subcategory by id_subcategoria.
                        if (!String.IsNullOrEmpty(sc.img2))
                        {
                            byte[] imageData = Util.DownloadImage(RestURL.rootURI + sc.img2);
                            var mi = new manuales_imagen { id = 0, id_subcategoria = sc.id };
                            if (imageData != null) { mi.imagen = imageData; } else { mi.imagen = null; }
                            App.Database.SaveItem(mi);
                            Console.WriteLine("subcategoria: " + sc.id);
                        }
                    });
                });

                List<manuales_detalle> manual_det = App.Database.GetManualesDetalle(false);
                await Task.Factory.StartNew(() =>
                {
                    return Parallel.ForEach(manual_det, new ParallelOptions { MaxDegreeOfParallelism = 5 }, det =>
                    {
                        if (!String.IsNullOrEmpty(det.img2))
                        {
                            byte[] imageData = null;
                            string img = "";
                            var uri = new Uri(RestURL.rootURI + det.img2);
                            img = Path.GetFileName(uri.AbsolutePath);

                            // Multi-page details derive one file per page by dropping the last
                            // character of the base file name and appending the page number. For
                            // example, "guia1.jpg" with 3 pages fetches guia1.jpg, guia2.jpg and
                            // guia3.jpg.
                            if (det.paginas > 1)
                            {
                                string extension = Path.GetExtension(img);
                                string name = Path.GetFileNameWithoutExtension(img);
                                name = name.Substring(0, name.Length - 1);

                                for (int i = 1; i <= det.paginas; i++)
                                {
                                    var newimg = name + i + extension;
                                    // The page file name is swapped into the original relative
                                    // path, so each page keeps the same folder as img2.
                                    var newpath = det.img2.Replace(img, newimg);
                                    imageData = Util.DownloadImage(RestURL.rootURI + newpath);

                                    // Every page gets its own image row linked by id_detalle,
                                    // whether or not its download returned data.
                                    var mi = new manuales_imagen { id = 0, id_detalle = det.id };
                                    if (imageData != null) { mi.imagen = imageData; } else { mi.imagen = null; }
                                    App.Database.SaveItem(mi);
                                    Console.WriteLine("detalle: " + det.id);
                                }
                            }
                            else
                            {
                                // A detail with one page or fewer stores a single image row from
                                // img2 as given.
                                imageData = Util.DownloadImage(RestURL.rootURI + det.img2);
                                var mi = new manuales_imagen { id = 0, id_detalle = det.id };
                                if (imageData != null) { mi.imagen = imageData; } else { mi.imagen = null; }
                                App.Database.SaveItem(mi);
                                Console.WriteLine("detalle: " + det.id);
                            }
                        }
                    });
                });

                return true;
            }
            catch (Exception ex)
            {
                // Failures here are logged and alerted separately from DataSync, which then stops
                // when it sees false.
                Console.WriteLine(ex.Message);
                await Util.PostLog("GetImagesManuales -> " + ex.Message + "(" + ex.StackTrace + ")");
                UserDialogs.Instance.HideLoading();
                await DisplayAlert("Telnevex", "Ocurrió un error durante la descarga de imágenes de manual.", "Aceptar");
                return false;
            }
        }
    }
}
