/*
 * Keeps a local catalogue database in step with a REST backend and offers helpers for downloads,
 * navigation, validation and small lookups. DataSync is the entry point. It migrates the local
 * schema and refreshes the status icons. It replaces whole tables through GetData, and it
 * reconciles tables that hold cached image bytes against the server list before passing the
 * changed rows to GetImages. GetImages downloads pictures in parallel through the synchronous,
 * retrying DownloadImage and writes each row back as soon as its bytes arrive. App.Pais decides
 * which endpoints and tables are used, and deltas are measured against a last-sync time that
 * DataSync rewrites only when every step finished without an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Acr.UserDialogs;
using Telnevex.Droid;
using Newtonsoft.Json;
using Plugin.Permissions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Thread = System.Threading.Thread;
using System.Net.Http;
using Plugin.VersionTracking;
using System.Threading.Tasks;

namespace Telnevex
{
    /// <summary>
    /// All members are static and the class keeps no fields of its own; shared state lives in
    /// App.Database, App.Token, App.Pais and App.UserId.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Replaces the whole local table for T with the list fetched from uri. An empty table
        /// argument calls CallRest without the token. Otherwise CallRest_ receives App.Token, an
        /// empty third argument and the table name. The result is true on success; if any step
        /// throws, the message is logged and the result is false.
        /// </summary>
        public static async Task<bool> GetData<T>(string uri, string table = "") where T : class
        {
            try
            {
                Console.WriteLine("--------->GetData(" + uri + "): " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());

                var json = string.Empty;
                if (string.IsNullOrEmpty(table))
                {
                    json = await RestService.CallRest(uri);
                }
                else
                {
                    json = await RestService.CallRest_(uri, App.Token, string.Empty, table);
                }

                // The table is cleaned before the count check, so a server answer of an empty list
                // leaves the local table empty. If the deserializer yields null, Count throws
                // after the clean, and the method returns false with the table already emptied.
                var dataList = JsonConvert.DeserializeObject<List<T>>(json);
                App.Database.CleanTable<T>();

                if (dataList.Count > 0)
                    App.Database.SaveAllItems<T>(dataList);

                Console.WriteLine("--------->EndGetData: " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs one full catalogue sync and returns true only if every step finished without
        /// throwing. The steps run strictly in sequence, and later ones depend on earlier ones:
        /// lastSync is read before anything is written, and the sync row and version are rewritten
        /// only at the very end.
        /// </summary>
        public static async Task<bool> DataSync(bool forceSync = false, bool firstTime = false)
        {
            try
            {
                // When the database reports a changed version, all 18 catalogue tables are dropped
                // and recreated empty. Every reconcile step below then takes its empty-local
                // branch and downloads every image again.
                if (App.Database.CheckVersionChanged())
                {
                    forceSync = true;
                    App.Database.DeleteTable<productos>();
                    App.Database.DeleteTable<categoria>();
                    App.Database.DeleteTable<home>();
                    App.Database.DeleteTable<manuales_cat>();
                    App.Database.DeleteTable<manuales_detalle>();
                    App.Database.DeleteTable<manuales_imagen>();
                    App.Database.DeleteTable<manuales_subcat>();
                    App.Database.DeleteTable<marca>();
                    App.Database.DeleteTable<producto_competencia>();
                    App.Database.DeleteTable<producto_imagen>();
                    App.Database.DeleteTable<producto_imagen_exhib>();
                    App.Database.DeleteTable<subcategoria>();
                    App.Database.DeleteTable<cluster>();
                    App.Database.DeleteTable<cluster_new>();
                    App.Database.DeleteTable<promocion_pack>();
                    App.Database.DeleteTable<exhibidor>();
                    App.Database.DeleteTable<productos_new>();
                    App.Database.DeleteTable<iconos>();

                    App.Database.CreateTable<productos>();
                    App.Database.CreateTable<categoria>();
                    App.Database.CreateTable<home>();
                    App.Database.CreateTable<manuales_cat>();
                    App.Database.CreateTable<manuales_detalle>();
                    App.Database.CreateTable<manuales_imagen>();
                    App.Database.CreateTable<manuales_subcat>();
                    App.Database.CreateTable<marca>();
                    App.Database.CreateTable<producto_competencia>();
                    App.Database.CreateTable<producto_imagen>();
                    App.Database.CreateTable<producto_imagen_exhib>();
                    App.Database.CreateTable<subcategoria>();
                    App.Database.CreateTable<cluster>();
                    App.Database.CreateTable<cluster_new>();
                    App.Database.CreateTable<promocion_pack>();
                    App.Database.CreateTable<exhibidor>();
                    App.Database.CreateTable<productos_new>();
                    App.Database.CreateTable<iconos>();
                }

                // Adds columns that older local databases may lack. Each check runs on every sync,
                // and a column is created only when ExistsFieldOnTable reports it absent, so
                // repeated syncs do not add it twice.
                if (!App.Database.ExistsFieldOnTable("productos", "record_status"))
                    App.Database.CreateProductColumns("record_status", "VARCHAR(1)", "DEFAULT ''");
                if (!App.Database.ExistsFieldOnTable("productos", "record_pub"))
                    App.Database.CreateProductColumns("record_pub", "VARCHAR(1)", "DEFAULT ''");
                if (!App.Database.ExistsFieldOnTable("productos", "record_update"))
                    App.Database.CreateProductColumns("record_update", "DATE", "");

                if (!App.Database.ExistsFieldOnTable("marca", "record_update"))
                    App.Database.CreateMarcaColumns("record_update", "DATE", "");
                if (!App.Database.ExistsFieldOnTable("marca", "img1"))
                    App.Database.CreateMarcaColumns("img1", "VARCHAR(255)", "");
                if (!App.Database.ExistsFieldOnTable("marca", "record_status"))
                    App.Database.CreateMarcaColumns("record_status", "VARCHAR(1)", "DEFAULT ''");

                if (!App.Database.ExistsFieldOnTable("categoria", "img1"))
                    App.Database.CreateCategoriaColumns("img1", "VARCHAR(255)", "");
                if (!App.Database.ExistsFieldOnTable("categoria", "record_update"))
                    App.Database.CreateCategoriaColumns("record_update", "DATE", "");
                if (!App.Database.ExistsFieldOnTable("categoria", "record_status"))
                    App.Database.CreateCategoriaColumns("record_status", "VARCHAR(1)", "DEFAULT ''");

                if (!App.Database.ExistsFieldOnTable("productos", "ecomm_titulo"))
                    App.Database.CreateProductColumns("ecomm_titulo", "VARCHAR(255)", "DEFAULT ''");
                if (!App.Database.ExistsFieldOnTable("productos", "ecomm_keywords"))
                    App.Database.CreateProductColumns("ecomm_keywords", "VARCHAR(255)", "DEFAULT ''");
                if (!App.Database.ExistsFieldOnTable("productos", "ecomm_descripcion"))
                    App.Database.CreateProductColumns("ecomm_descripcion", "VARCHAR(255)", "DEFAULT ''");
                if (!App.Database.ExistsFieldOnTable("productos", "ecomm_info_nutri"))
                    App.Database.CreateProductColumns("ecomm_info_nutri", "VARCHAR(255)", "DEFAULT ''");


                // The icon table is dropped whenever it exists and then recreated, so the three
                // icons fetched below are inserted as new rows on every sync. The other tables
                // here are created only when missing and keep their rows.
                if (App.Database.ExistsTable("iconos"))
                    App.Database.DeleteTable<iconos>();
                if (!App.Database.ExistsTable("iconos"))
                    App.Database.CreateTable<iconos>();
                if (!App.Database.ExistsTable("cluster_new"))
                    App.Database.CreateTable<cluster_new>();
                if (!App.Database.ExistsTable("producto_competencia"))
                    App.Database.CreateTable<producto_competencia>();
                if (!App.Database.ExistsTable("producto_imagen"))
                    App.Database.CreateTable<producto_imagen>();
                if (!App.Database.ExistsTable("producto_imagen_exhib"))
                    App.Database.CreateTable<producto_imagen_exhib>();


                // The 'A' default matters because GetImages skips product images whose
                // record_status is not 'A'.
                if (!App.Database.ExistsFieldOnTable("producto_imagen", "record_status"))
                    App.Database.CreateProductoImagenColumns("record_status", "VARCHAR(1)", "DEFAULT 'A'");

                // This value is read before any write in this method. Every delta filter below
                // compares record_update with it after ToUniversalTime. At a UTC-3 offset, a last
                // sync stored as 10:00 local is compared as 13:00 UTC, unless its Kind is already
                // Utc.
                var lastSync = App.Database.GetUltimaSync();

                // The icons download synchronously through the retrying DownloadImage. Because the
                // table was just recreated, a failed download leaves that id without a row, and
                // GetIcono then falls back to the bundled file.
                GetAndSaveIcono(1, RestURL.novedadIcono);
                GetAndSaveIcono(2, RestURL.discontinuoIcono);
                GetAndSaveIcono(3, RestURL.faltanteIcono);

                // Filled only in the "cl" branch below, from each exhibitor's files.
                var images = new List<producto_imagen_exhib>();

                // These wholesale replacements await GetData but ignore its bool, so a failed
                // fetch leaves that table as GetData left it and the sync goes on. "cl" and "ar"
                // share one products endpoint, while only "cl" uses its own subcategory endpoint.
                await GetData<productos>((App.Pais == "cl" || App.Pais == "ar") ? RestURL.productos_cl_URI : RestURL.catalogoURI_, "products");
                await GetData<producto_competencia>(RestURL.competenciaURI_, "producto_competencia");
                await GetData<subcategoria>((App.Pais == "cl") ? RestURL.subcategorias_cl_URI : RestURL.lineasURI_, "subcategorias");

                if (App.Pais == "ar" || App.Pais == "cl")
                {
                    // The launches endpoint is read twice. The first read replaces productos_new;
                    // the second reaches the clusters nested in each product, which GetData does
                    // not store.
                    await GetData<productos_new>(RestURL.lanzamientosURI, "products");

                    var json = await RestService.CallRest_(RestURL.lanzamientosURI, App.Token, string.Empty, "products");
                    var productos = JsonConvert.DeserializeObject<List<productos>>(json);

                    // Each nested cluster is copied field by field into a cluster_new row. The
                    // table is replaced only when at least one cluster is found, so an answer with
                    // no clusters keeps the previous rows.
                    var clusters = new List<cluster_new>();
                    foreach (var p in productos)
                    {
                        if (p.clusters.Count > 0)
                        {
                            var list = p.clusters.Select(x => new cluster_new()
                            {
                                codigo = x.codigo,
                                color = x.color,
                                ean = x.ean,
                                id = x.id,
                                img1 = x.img1,
                                nombre = x.nombre,
                                orden = x.orden,
                                record_status = x.record_status,
                                record_update = x.record_update
                            }).ToList();
                            clusters.AddRange(list);
                        }
                    }

                    if (clusters.Count > 0)
                    {
                        App.Database.CleanTable<cluster_new>();
                        App.Database.SaveAllItems<cluster_new>(clusters);
                    }
                }

                if (App.Pais == "cl")
                {
                    // Exhibitors follow the same two-read pattern: GetData replaces the exhibidor
                    // table, and a second call collects each exhibitor's files as exhibition image
                    // rows.
                    await GetData<exhibidor>(RestURL.exhibidoresURI, "exhibidores-muebles");

                    var json1 = await RestService.CallRest_(RestURL.exhibidoresURI, App.Token, string.Empty, "exhibidores-muebles");
                    var exhibidores = JsonConvert.DeserializeObject<List<exhibidor>>(json1);

                    // Every exhibitor's files are gathered into one list, which serves as the
                    // server side of the reconcile below.
                    foreach (var exhibidor in exhibidores)
                    {
                        images.AddRange(exhibidor.files);
                    }

                    // Reconciles exhibition images in four steps that the later blocks repeat for
                    // other tables. First, local rows whose id the server no longer lists are
                    // deleted.
                    var dbDataExhibImg = App.Database.GetImagenesExhibicion(string.Empty, true);

                    if (dbDataExhibImg.Count > 0)
                    {
                        foreach (var item in dbDataExhibImg)
                        {
                            var waste = images.FirstOrDefault(f => f.id.Equals(item.id));
                            if (waste == null)
                                App.Database.DeleteItem(item);
                        }

                        foreach (var item in images)
                        {
                            // Second, every server row already known locally takes the cached
                            // bytes from its local copy and overwrites that row. Server metadata
                            // is refreshed this way without a new download.
                            var delta = dbDataExhibImg.FirstOrDefault(f => f.id.Equals(item.id));
                            if (delta != null)
                            {
                                item.imagen = delta.imagen;
                                App.Database.UpdateItem(item);
                            }
                        }

                        // Third, only rows whose record_update is after the last sync count as
                        // changed. A row with a new id is inserted only here, so a new id that
                        // carries an older record_update is not stored.
                        var updates = images.Where(x => x.record_update > lastSync.ToUniversalTime()).ToList();

                        foreach (var item in updates)
                        {
                            if (!dbDataExhibImg.Any(x => x.id == item.id))
                            {
                                App.Database.SaveItem(item);
                            }
                            else
                            {
                                // Changed rows that are already stored lose their cached bytes. A
                                // failed download afterwards then leaves the image null rather
                                // than old.
                                item.imagen = null;
                                App.Database.UpdateItem(item);
                            }
                        }

                        // Fourth, only the changed rows are downloaded, and GetImages filters them
                        // again to record_status 'A'.
                        if (updates.Count > 0)
                            await GetImages(updates);
                    }
                    else
                    {
                        // With no local rows, the whole server list is saved and every image
                        // downloaded, as happens after a version reset.
                        App.Database.SaveAllItems(images);
                        await GetImages(images);
                    }

                    // The pack list is fetched with App.UserId appended as a userid query
                    // parameter and replaces the promocion_pack table through GetData.
                    await GetData<promocion_pack>(RestURL.packs_cl_URI + "?userid=" + App.UserId.ToString(), "promocion-pack");
                }

                // The products endpoint is requested again so the clusters nested in each product
                // can be flattened into the cluster table. As with cluster_new, the table is
                // replaced only when the flattened list is not empty.
                var json2 = await RestService.CallRest_((App.Pais == "cl" || App.Pais == "ar") ? RestURL.productos_cl_URI : RestURL.catalogoURI_, App.Token, string.Empty, "products");
                var dataList = JsonConvert.DeserializeObject<List<productos>>(json2);
                var clusters2 = new List<cluster>();

                foreach (var p in dataList)
                {
                    clusters2.AddRange(p.clusters);
                }

                if (clusters2.Count > 0)
                {
                    App.Database.CleanTable<cluster>();
                    App.Database.SaveAllItems<cluster>(clusters2);
                }

                // Home banners use the same four reconcile steps as the exhibition images, with
                // imagen as the cached field. GetImages does not filter home rows by
                // record_status.
                var dbDataHome = App.Database.GetHomeList(true);
                var json3 = await RestService.CallRest_(RestURL.homeURI_, App.Token, string.Empty, "home");
                var homes = JsonConvert.DeserializeObject<List<home>>(json3);

                if (dbDataHome.Count > 0)
                {
                    foreach (var item in dbDataHome)
                    {
                        var waste = homes.FirstOrDefault(f => f.id.Equals(item.id));
                        if (waste == null)
                            App.Database.DeleteItem(item);
                    }

                    foreach (var item in homes)
                    {
                        var delta = dbDataHome.FirstOrDefault(f => f.id.Equals(item.id));
                        if (delta != null)
                        {
                            item.imagen = delta.imagen;
                            App.Database.UpdateItem(item);
                        }
                    }

                    var updates = homes.Where(x => x.record_update > lastSync.ToUniversalTime()).ToList();

                    foreach (var item in updates)
                    {
                        if (!dbDataHome.Any(x => x.id == item.id))
                        {
                            App.Database.SaveItem(item);
                        }
                        else
                        {
                            item.imagen = null;
                            App.Database.UpdateItem(item);
                        }
                    }

                    if (updates.Count > 0)
                        await GetImages(updates);
                }
                else
                {
                    App.Database.SaveAllItems(homes);
                    await GetImages(homes);
                }

                // Brands follow the same reconcile steps, with imagen holding the cached logo
                // bytes that GetImages builds from the brand name for "cl" and "ar".
                var dbData = App.Database.GetMarcas(true);
                var json4 = await RestService.CallRest_(RestURL.marcasURI_, App.Token, string.Empty, "marcas");
                var marcas = JsonConvert.DeserializeObject<List<marca>>(json4);

                if (dbData.Count > 0)
                {
                    foreach (var item in dbData)
                    {
                        var waste = marcas.FirstOrDefault(f => f.id.Equals(item.id));
                        if (waste == null)
                            App.Database.DeleteItem(item);
                    }

                    foreach(var item in marcas)
                    {
                        var delta = dbData.FirstOrDefault(f => f.id.Equals(item.id));
                        if (delta != null)
                        {
                            item.imagen = delta.imagen;
                            App.Database.UpdateItem(item);
                        }
                    }

                    var updates = marcas.Where(x => x.record_update > lastSync.ToUniversalTime()).ToList();

                    foreach (var item in updates)
                    {
                        if (!dbData.Any(x => x.id == item.id))
                        {
                            App.Database.SaveItem(item);
                        }
                        else
                        {
                            item.imagen = null;
                            App.Database.UpdateItem(item);
                        }
                    }

                    if (updates.Count > 0)
                        await GetImages(updates);
                }
                else
                {
                    App.Database.SaveAllItems(marcas);
                    await GetImages(marcas);
                }

                // Categories carry three cached images: imagen, lanzamiento and infaltable. All
                // three are copied from the local row when the row is unchanged and all three are
                // cleared when it changed, matching the three downloads GetImages makes for each
                // category.
                var dbDataCat = App.Database.GetCategorias(true);
                var json5 = await RestService.CallRest_(RestURL.categoriasURI_, App.Token, string.Empty, "categorias");
                var cats = JsonConvert.DeserializeObject<List<categoria>>(json5);

                if (dbDataCat.Count > 0)
                {
                    foreach (var item in dbDataCat)
                    {
                        var waste = cats.FirstOrDefault(f => f.id.Equals(item.id));
                        if (waste == null)
                            App.Database.DeleteItem(item);
                    }

                    foreach (var item in cats)
                    {
                        var delta = dbDataCat.FirstOrDefault(f => f.id.Equals(item.id));
                        if (delta != null)
                        {
                            item.imagen = delta.imagen;
                            item.lanzamiento = delta.lanzamiento;
                            item.infaltable = delta.infaltable;
                            App.Database.UpdateItem(item);
                        }
                    }

                    var updates = cats.Where(x => x.record_update > lastSync.ToUniversalTime()).ToList();

                    foreach (var item in updates)
                    {
                        if (!dbDataCat.Any(x => x.id == item.id))
                        {
                            App.Database.SaveItem(item);
                        }
                        else
                        {
                            item.imagen = null;
                            item.lanzamiento = null;
                            item.infaltable = null;
                            App.Database.UpdateItem(item);
                        }
                    }

                    if (updates.Count > 0)
                        await GetImages(updates);
                }
                else
                {
                    App.Database.SaveAllItems(cats);
                    await GetImages(cats);
                }

                // Product images use the same steps. These rows carry the 'A' status default added
                // to producto_imagen above.
                var dbDataProdImg = App.Database.GetImagenes(string.Empty, true);
                var json6 = await RestService.CallRest_(RestURL.imagenesURI_, App.Token, string.Empty, "producto_images");
                var prodImg = JsonConvert.DeserializeObject<List<producto_imagen>>(json6);

                if (dbDataProdImg.Count > 0)
                {
                    foreach (var item in dbDataProdImg)
                    {
                        var waste = prodImg.FirstOrDefault(f => f.id.Equals(item.id));
                        if (waste == null)
                            App.Database.DeleteItem(item);
                    }

                    foreach (var item in prodImg)
                    {
                        var delta = dbDataProdImg.FirstOrDefault(f => f.id.Equals(item.id));
                        if (delta != null)
                        {
                            item.imagen = delta.imagen;
                            App.Database.UpdateItem(item);
                        }
                    }

                    var updates = prodImg.Where(x => x.record_update > lastSync.ToUniversalTime()).ToList();

                    foreach (var item in updates)
                    {
                        if (!dbDataProdImg.Any(x => x.id == item.id))
                        {
                            App.Database.SaveItem(item);
                        }
                        else
                        {
                            item.imagen = null;
                            App.Database.UpdateItem(item);
                        }
                    }

                    if (updates.Count > 0)
                        await GetImages(updates);
                }
                else
                {
                    App.Database.SaveAllItems(prodImg);
                    await GetImages(prodImg);
                }

                //Manuales
                if (App.Pais != "cl")
                {
                    // Manual levels are synced for every country except "cl", one level at a time.
                    // The first level caches logo_b, and the second and third levels cache url_b.
                    var dbDataManCat = App.Database.GetManualesCat(true);
                    var json7 = await RestService.CallRest_(RestURL.manualescatURI_, App.Token, string.Empty, "manual_nivel1");
                    var manCat = JsonConvert.DeserializeObject<List<manuales_cat>>(json7);

                    if (dbDataManCat.Count > 0)
                    {
                        foreach (var item in dbDataManCat)
                        {
                            var waste = manCat.FirstOrDefault(f => f.id.Equals(item.id));
                            if (waste == null)
                                App.Database.DeleteItem(item);
                        }

                        foreach (var item in manCat)
                        {
                            var delta = dbDataManCat.FirstOrDefault(f => f.id.Equals(item.id));
                            if (delta != null)
                            {
                                item.logo_b = delta.logo_b;
                                App.Database.UpdateItem(item);
                            }
                        }

                        var updates = manCat.Where(x => x.record_update > lastSync.ToUniversalTime()).ToList();

                        foreach (var item in updates)
                        {
                            if (!dbDataManCat.Any(x => x.id == item.id))
                            {
                                App.Database.SaveItem(item);
                            }
                            else
                            {
                                item.logo_b = null;
                                App.Database.UpdateItem(item);
                            }
                        }

                        if (updates.Count > 0)
                            await GetImages(updates);
                    }
                    else
                    {
                        App.Database.SaveAllItems(manCat);
                        await GetImages(manCat);
                    }

                    // Subcategory rows cache url_b. Their page images go to manuales_imagen
                    // through GetImages, and the reconcile steps here do not touch those rows.
                    var dbDataManSCat = App.Database.GetManualesSubcat(true);
                    var json8 = await RestService.CallRest_(RestURL.manualesubcatURI_, App.Token, string.Empty, "manual_nivel2");
                    var manSCat = JsonConvert.DeserializeObject<List<manuales_subcat>>(json8);

                    if (dbDataManSCat.Count > 0)
                    {
                        foreach (var item in dbDataManSCat)
                        {
                            var waste = manSCat.FirstOrDefault(f => f.id.Equals(item.id));
                            if (waste == null)
                                App.Database.DeleteItem(item);
                        }

                        foreach (var item in manSCat)
                        {
                            var delta = dbDataManSCat.FirstOrDefault(f => f.id.Equals(item.id));
                            if (delta != null)
                            {
                                item.url_b = delta.url_b;
                                App.Database.UpdateItem(item);
                            }
                        }

                        var updates = manSCat.Where(x => x.record_update > lastSync.ToUniversalTime()).ToList();

                        foreach (var item in updates)
                        {
                            if (!dbDataManSCat.Any(x => x.id == item.id))
                            {
                                App.Database.SaveItem(item);
                            }
                            else
                            {
                                item.url_b = null;
                                App.Database.UpdateItem(item);
                            }
                        }

                        if (updates.Count > 0)
                            await GetImages(updates);
                    }
                    else
                    {
                        App.Database.SaveAllItems(manSCat);
                        await GetImages(manSCat);
                    }

                    // Detail rows follow the same steps. GetImages also writes their page images
                    // to manuales_imagen, keyed by id_detalle.
                    var dbDataManDet = App.Database.GetManualesDetalle(true);
                    var json9 = await RestService.CallRest_(RestURL.manualesdetalleURI_, App.Token, string.Empty, "manual_nivel3");
                    var manDet = JsonConvert.DeserializeObject<List<manuales_detalle>>(json9);

                    if (dbDataManDet.Count > 0)
                    {
                        foreach (var item in dbDataManDet)
                        {
                            var waste = manDet.FirstOrDefault(f => f.id.Equals(item.id));
                            if (waste == null)
                                App.Database.DeleteItem(item);
                        }

                        foreach (var item in manDet)
                        {
                            var delta = dbDataManDet.FirstOrDefault(f => f.id.Equals(item.id));
                            if (delta != null)
                            {
                                item.url_b = delta.url_b;
                                App.Database.UpdateItem(item);
                            }
                        }

                        var updates = manDet.Where(x => x.record_update > lastSync.ToUniversalTime()).ToList();

                        foreach (var item in updates)
                        {
                            if (!dbDataManDet.Any(x => x.id == item.id))
                            {
                                App.Database.SaveItem(item);
                            }
                            else
                            {
                                item.url_b = null;
                                App.Database.UpdateItem(item);
                            }
                        }

                        if (updates.Count > 0)
                            await GetImages(updates);
                    }
                    else
                    {
                        App.Database.SaveAllItems(manDet);
                        await GetImages(manDet);
                    }
                }

                // This is reached only when nothing above threw. After a failure, the next run
                // keeps comparing against the older time and sees the same rows as changed again.
                // The row with id 0 holds a local time from DateTime.Now.
                App.Database.UpdateItem(new catalogo_sync() { id = 0, fecha = DateTime.Now });

                // Stores the running app version in the row that GetVersion returns.
                var ver = App.Database.GetVersion();
                ver.version = CrossVersionTracking.Current.CurrentVersion;
                App.Database.UpdateItem(ver);

                return true;
            }
            catch(Exception ex)
            {
                // Any exception, whether from a network call, a JSON parse or a database write,
                // ends the whole sync here. Tables processed before it keep their changes.
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Downloads one icon and upserts it by id. It inserts a new iconos row when GetIconoById
        /// finds none; otherwise it replaces that row's bytes. A null download changes nothing.
        /// </summary>
        private static void GetAndSaveIcono(int id, string url)
        {
            var image = DownloadImage(url);
            if (image != null)
            {
                var ic = App.Database.GetIconoById(id);
                if (ic == null)
                {
                    var icono = new iconos() { id = id, imagen = image };
                    App.Database.SaveItem(icono);
                }
                else
                {
                    ic.imagen = image;
                    App.Database.UpdateItem(ic);
                }
            }
        }

        /// <summary>
        /// Downloads the pictures for the rows in lista and writes each row back as soon as its
        /// bytes arrive. The branch is chosen by casting lista to each known list type; a list of
        /// any other type matches no branch, and the call returns true without doing work. Each
        /// branch runs a Parallel.ForEach with up to 10 workers inside a task, so the await does
        /// not block the caller. total sums the downloaded bytes with Interlocked.Add for the
        /// closing log line. An exception from any item ends the call with false.
        /// </summary>
        static async Task<bool> GetImages<T>(List<T> lista) where T : class
        {
            try
            {
                int total = 0;
                if (lista as List<marca> != null)
                {
                    Console.WriteLine("Inicio descarga " + typeof(T).FullName + ": " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                    // Only rows with status 'A' are downloaded. For "cl" and "ar" the logo address
                    // is built from the brand name: "Café Ñandú" becomes "cafe_nandu" through
                    // SanitizeFilename and is appended to logosURI with ".jpg". Other countries
                    // download rootURI plus the trimmed img1 and skip rows that have no img1.
                    await Task.Factory.StartNew(() => Parallel.ForEach((lista as List<marca>).Where(i => i.record_status.Equals("A")), new ParallelOptions { MaxDegreeOfParallelism = 10 }, item =>
                    {
                        if (App.Pais == "cl" || App.Pais == "ar")
                        {
                            var image = DownloadImage(RestURL.logosURI + SanitizeFilename(item.nombre.ToLower()) + ".jpg");
                            if (image != null)
                            {
                                // A failed download leaves the row as it is, which after the
                                // reconcile step in DataSync means a null image.
                                item.imagen = image;
                                System.Threading.Interlocked.Add(ref total, image.Length);
                                App.Database.UpdateItem(item);
                                Console.WriteLine(RestURL.rootURI + SanitizeFilename(item.nombre.ToLower()) + ".jpg - bytes: " + image.Length.ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                            }
                            else
                                Console.WriteLine("bytes=null " + RestURL.logosURI + SanitizeFilename(item.nombre.ToLower()) + ".jpg");
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(item.img1))
                            {
                                var image = DownloadImage(RestURL.rootURI + item.img1.Trim());
                                if (image != null)
                                {
                                    item.imagen = image;
                                    System.Threading.Interlocked.Add(ref total, image.Length);
                                    App.Database.UpdateItem(item);
                                    Console.WriteLine(RestURL.rootURI + item.img1.Trim() + " - bytes: " + image.Length.ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                                }
                            }
                        }
                    }));

                    Console.WriteLine("Fin guardado " + typeof(T).FullName + " (" + total.ToString() + "): " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());

                }
                else if (lista as List<categoria> != null)
                {
                    Console.WriteLine("Inicio descarga " + typeof(T).FullName + ": " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                    // An active category can trigger up to three downloads, each saved with its
                    // own UpdateItem call, so one category may be written three times. Rows with
                    // an empty nombre are skipped entirely, because the app and infaltable
                    // addresses are built from it.
                    await Task.Factory.StartNew(() => Parallel.ForEach((lista as List<categoria>).Where(i => i.record_status.Equals("A")), new ParallelOptions { MaxDegreeOfParallelism = 10 }, item =>
                    {
                        if (!string.IsNullOrEmpty(item.nombre))
                        {
                            // For a category named "Cuidado Personal", the address is
                            // categorias2ImgURI followed by "cuidado_personal_app.png".
                            var img = RestURL.categorias2ImgURI + SanitizeFilename(item.nombre.ToLower()) + "_app.png";
                            var image = DownloadImage(img);
                            if (image != null)
                            {
                                item.imagen = image;
                                System.Threading.Interlocked.Add(ref total, image.Length);
                                App.Database.UpdateItem(item);
                                Console.WriteLine(img + " - bytes: " + image.Length.ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                            }

                            if (App.Pais == "ar" || App.Pais == "cl")
                            {
                                if (!string.IsNullOrEmpty(item.img1))
                                {
                                    // The launch image reuses img1 with "jerarquia" replaced by
                                    // "lanzamientos" and no root prefix, so img1 itself forms the
                                    // full address here.
                                    var imgLanzamiento = item.img1.Replace("jerarquia", "lanzamientos");
                                    image = DownloadImage(imgLanzamiento);
                                    if (image != null)
                                    {
                                        item.lanzamiento = image;
                                        System.Threading.Interlocked.Add(ref total, image.Length);
                                        App.Database.UpdateItem(item);
                                        Console.WriteLine(imgLanzamiento + " - bytes: " + image.Length.ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                                    }
                                }
                            }
                            // The infaltable image is requested for every country, using the
                            // sanitized name plus "_infaltable.png" under infaltablesURI.
                            image = DownloadImage(RestURL.infaltablesURI + SanitizeFilename(item.nombre.ToLower()) + "_infaltable.png");
                            if (image != null)
                            {
                                item.infaltable = image;
                                System.Threading.Interlocked.Add(ref total, image.Length);
                                App.Database.UpdateItem(item);
                                Console.WriteLine(RestURL.infaltablesURI + SanitizeFilename(item.nombre.ToLower()) + "_infaltable.png - bytes: " + image.Length.ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                            }
                        }
                    }));
                    Console.WriteLine("Fin guardado " + typeof(T).FullName + " (" + total.ToString() + "): " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                }
                else if (lista as List<producto_imagen> != null)
                {
                    Console.WriteLine("Inicio descarga " + typeof(T).FullName + ": " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                    // Product images and exhibition images share one rule: active rows with an
                    // img_baja get rootURI plus the trimmed path, stored in imagen.
                    await Task.Factory.StartNew(() => Parallel.ForEach((lista as List<producto_imagen>).Where(i => i.record_status.Equals("A")), new ParallelOptions { MaxDegreeOfParallelism = 10 }, item =>
                    {
                        if (!string.IsNullOrEmpty(item.img_baja))
                        {
                            var image = DownloadImage(RestURL.rootURI + item.img_baja.Trim());
                            if (image != null)
                            {
                                item.imagen = image;
                                System.Threading.Interlocked.Add(ref total, image.Length);
                                App.Database.UpdateItem(item);
                                Console.WriteLine(RestURL.rootURI + item.img_baja.Trim() + " - bytes: " + image.Length.ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                            }
                        }
                    }));
                    Console.WriteLine("Fin guardado " + typeof(T).FullName + " (" + total.ToString() + "): " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                }
                else if (lista as List<producto_imagen_exhib> != null)
                {
                    Console.WriteLine("Inicio descarga " + typeof(T).FullName + ": " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                    await Task.Factory.StartNew(() => Parallel.ForEach((lista as List<producto_imagen_exhib>).Where(i => i.record_status.Equals("A")), new ParallelOptions { MaxDegreeOfParallelism = 10 }, item =>
                    {
                        if (!string.IsNullOrEmpty(item.img_baja))
                        {
                            var image = DownloadImage(RestURL.rootURI + item.img_baja.Trim());
                            if (image != null)
                            {
                                item.imagen = image;
                                System.Threading.Interlocked.Add(ref total, image.Length);
                                App.Database.UpdateItem(item);
                                Console.WriteLine(RestURL.rootURI + item.img_baja.Trim() + " - bytes: " + image.Length.ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                            }
                        }
                    }));
                    Console.WriteLine("Fin guardado " + typeof(T).FullName + " (" + total.ToString() + "): " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                }
                else if (lista as List<home> != null)
                {
                    Console.WriteLine("Inicio descarga " + typeof(T).FullName + ": " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                    // Home rows are not filtered by record_status; every row with an img_app is
                    // downloaded.
                    await Task.Factory.StartNew(() => Parallel.ForEach((lista as List<home>), new ParallelOptions { MaxDegreeOfParallelism = 10 }, item =>
                    {
                        if (!string.IsNullOrEmpty(item.img_app))
                        {
                            var image = DownloadImage(RestURL.rootURI + item.img_app.Trim());
                            if (image != null)
                            {
                                item.imagen = image;
                                System.Threading.Interlocked.Add(ref total, image.Length);
                                App.Database.UpdateItem(item);
                                Console.WriteLine(RestURL.rootURI + item.img_app.Trim() + " - bytes: " + image.Length.ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                            }
                        }
                    }));

                    Console.WriteLine("Fin guardado " + typeof(T).FullName + " (" + total.ToString() + "): " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                }
                else if (lista as List<manuales_cat> != null)
                {
                    Console.WriteLine("Inicio descarga " + typeof(T).FullName + ": " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                    // The first manual level stores its picture in logo_b, taken from rootURI plus
                    // the trimmed img1.
                    await Task.Factory.StartNew(() => Parallel.ForEach((lista as List<manuales_cat>).Where(i => i.record_status.Equals("A")), new ParallelOptions { MaxDegreeOfParallelism = 10 }, item =>
                    {
                        if (!string.IsNullOrEmpty(item.img1))
                        {
                            var image = DownloadImage(RestURL.rootURI + item.img1.Trim());
                            if (image != null)
                            {
                                item.logo_b = image;
                                System.Threading.Interlocked.Add(ref total, image.Length);
                                App.Database.UpdateItem(item);
                                Console.WriteLine(RestURL.rootURI + item.img1.Trim() + " - bytes: " + image.Length.ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                            }
                        }
                    }));
                    Console.WriteLine("Fin guardado " + typeof(T).FullName + " (" + total.ToString() + "): " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                }
                else if (lista as List<manuales_subcat> != null)
                {
                    Console.WriteLine("Inicio descarga " + typeof(T).FullName + ": " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                    await Task.Factory.StartNew(() => Parallel.ForEach((lista as List<manuales_subcat>).Where(i => i.record_status.Equals("A")), new ParallelOptions { MaxDegreeOfParallelism = 10 }, item =>
                    {
                        if (!string.IsNullOrEmpty(item.img1))
                        {
                            // The second-level picture drops "-gris" from img1 before downloading.
                            // Unlike the other branches, the row is updated even when the download
                            // fails, with url_b set to null.
                            var image = DownloadImage(RestURL.rootURI + item.img1.Replace("-gris", ""));
                            if (image != null)
                            {
                                item.url_b = image;
                                System.Threading.Interlocked.Add(ref total, image.Length);
                            }
                            else
                                item.url_b = null;

                            App.Database.UpdateItem(item);
                            Console.WriteLine(RestURL.rootURI + item.img1.Replace("-gris", "") + " - bytes: " + (image?.Length ?? 0).ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                        }

                        // img3 points at the manual pages, which are stored as separate
                        // manuales_imagen rows rather than on the subcategory row. new Uri needs
                        // rootURI plus img3 to form an absolute address; otherwise it throws and
                        // ends the whole call with false.
                        if (!string.IsNullOrEmpty(item.img3))
                        {
                            byte[] image = null;
                            var fileName = "";
                            var uri = new Uri(RestURL.rootURI + item.img3);
                            fileName = Path.GetFileName(uri.AbsolutePath);

                            // For multi-page manuals, the last character of the file name is
                            // replaced by each page number. With img3 "m/guia_1.jpg" and paginas
                            // 3, the pages "guia_1.jpg", "guia_2.jpg" and "guia_3.jpg" are
                            // fetched. Replace acts on every occurrence of the file name in the
                            // path.
                            if (item.paginas > 1)
                            {
                                var ext = Path.GetExtension(fileName);
                                var name = Path.GetFileNameWithoutExtension(fileName);
                                name = name.Substring(0, name.Length - 1);
                                for (int i = 1; i <= item.paginas; i++)
                                {
                                    var newName = name + i.ToString() + ext;
                                    var url = item.img3.Replace(fileName, newName);

                                    image = DownloadImage(RestURL.rootURI + url);
                                    var img = new manuales_imagen();
                                    // Each page row is found by the subcategory id and an
                                    // id_detalle made by joining the digits of the row id and the
                                    // page: id 15 with page 2 gives 152. Convert.ToInt32 throws
                                    // OverflowException when the joined digits exceed
                                    // int.MaxValue, as with id 300000000 and page 1, which ends
                                    // the call with false.
                                    var existeImg = App.Database.GetImagenesManual().Any(x => x.id_subcategoria == item.id && x.id_detalle == Convert.ToInt32(item.id.ToString() + i.ToString()));

                                    // A new row gets id 0 and is inserted. An existing row is
                                    // reloaded and its bytes reset, so a failed page download
                                    // stores null instead of the old page.
                                    if (!existeImg)
                                    {
                                        img.id = 0;
                                        img.id_subcategoria = item.id;
                                        img.id_detalle = Convert.ToInt32(item.id.ToString() + i.ToString());
                                    }
                                    else
                                    {
                                        img = App.Database.GetImagenesManual().FirstOrDefault(x => x.id_subcategoria == item.id && x.id_detalle == Convert.ToInt32(item.id.ToString() + i.ToString()));
                                        img.imagen = null;
                                    }

                                    if (image != null)
                                    {
                                        img.imagen = image;
                                        System.Threading.Interlocked.Add(ref total, image.Length);
                                    }
                                    else
                                        img.imagen = null;

                                    if (existeImg)
                                        App.Database.UpdateItem(img);
                                    else
                                        App.Database.SaveItem(img);
                                }

                                // This return leaves only the lambda for the current item. The
                                // single-page code below is skipped, and the other items continue.
                                return;
                            }

                            image = DownloadImage(RestURL.rootURI + item.img3);

                            var img1 = new manuales_imagen();
                            // A single-page manual is matched by id_subcategoria alone, and the
                            // first matching row is reused.
                            var existeImg1 = App.Database.GetImagenesManual().Any(i => i.id_subcategoria == item.id);

                            if (!existeImg1)
                            {
                                img1.id = 0;
                                img1.id_subcategoria = item.id;
                            }
                            else
                            {
                                img1 = App.Database.GetImagenesManual().FirstOrDefault(i => i.id_subcategoria == item.id);
                                img1.imagen = null;
                            }

                            if (image != null)
                            {
                                img1.imagen = image;
                                System.Threading.Interlocked.Add(ref total, image.Length);
                            }
                            else
                                img1.imagen = null;

                            if (existeImg1)
                                App.Database.UpdateItem(img1);
                            else
                                App.Database.SaveItem(img1);

                            Console.WriteLine(RestURL.rootURI + item.img3 + " - bytes: " + (image?.Length ?? 0).ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                        }
                    }));
                    Console.WriteLine("Fin guardado " + typeof(T).FullName + " (" + total.ToString() + "): " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                }
                else if (lista as List<manuales_detalle> != null)
                {
                    Console.WriteLine("Inicio descarga " + typeof(T).FullName + ": " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                    // The third level repeats the page handling of the second, using img2. Its
                    // page rows are keyed by id_detalle only, with no id_subcategoria set.
                    await Task.Factory.StartNew(() => Parallel.ForEach((lista as List<manuales_detalle>).Where(i => i.record_status.Equals("A")), new ParallelOptions { MaxDegreeOfParallelism = 10 }, item =>
                    {
                        if (!string.IsNullOrEmpty(item.img2))
                        {
                            byte[] image = null;
                            var fileName = "";
                            var uri = new Uri(RestURL.rootURI + item.img2.Trim());
                            fileName = Path.GetFileName(uri.AbsolutePath);

                            // With paginas 4 and img2 ending in "hoja1.png", the pages hoja1.png
                            // through hoja4.png are downloaded.
                            if (item.paginas > 1)
                            {
                                var ext = Path.GetExtension(fileName);
                                var name = Path.GetFileNameWithoutExtension(fileName);
                                name = name.Substring(0, name.Length - 1);
                                for (int i = 1; i <= item.paginas; i++)
                                {
                                    var newName = name + i.ToString() + ext;
                                    var url = item.img2.Replace(fileName, newName);

                                    image = DownloadImage(RestURL.rootURI + url);
                                    var img = new manuales_imagen();
                                    // The page row key is the detail id's digits followed by the
                                    // page digits, so detail 7 with page 2 gives 72.
                                    var existeImg = App.Database.GetImagenesManual().Any(x => x.id_detalle == Convert.ToInt32(item.id.ToString() + i.ToString()));

                                    if (!existeImg)
                                    {
                                        img.id = 0;
                                        img.id_detalle = Convert.ToInt32(item.id.ToString() + i.ToString());
                                    }
                                    else
                                    {
                                        img = App.Database.GetImagenesManual().FirstOrDefault(x => x.id_detalle == Convert.ToInt32(item.id.ToString() + i.ToString()));
                                        img.imagen = null;
                                    }

                                    if (image != null)
                                    {
                                        img.imagen = image;
                                        System.Threading.Interlocked.Add(ref total, image.Length);
                                    }
                                    else
                                        img.imagen = null;

                                    if (existeImg)
                                        App.Database.UpdateItem(img);
                                    else
                                        App.Database.SaveItem(img);
                                }

                                // Leaves only this item's lambda and skips the single-page path.
                                return;
                            }

                            image = DownloadImage(RestURL.rootURI + item.img2);

                            var img1 = new manuales_imagen();
                            // A single-page detail uses its own id as id_detalle, without a page
                            // digit appended.
                            var existeImg1 = App.Database.GetImagenesManual().Any(i => i.id_detalle == item.id);

                            if (!existeImg1)
                            {
                                img1.id = 0;
                                img1.id_detalle = item.id;
                            }
                            else
                            {
                                img1 = App.Database.GetImagenesManual().FirstOrDefault(i => i.id_detalle == item.id);
                                img1.imagen = null;
                            }

                            if (image != null)
                            {
                                img1.imagen = image;
                                System.Threading.Interlocked.Add(ref total, image.Length);
                            }
                            else
                                img1.imagen = null;

                            if (existeImg1)
                                App.Database.UpdateItem(img1);
                            else
                                App.Database.SaveItem(img1);

                            Console.WriteLine(RestURL.rootURI + item.img2 + " - bytes: " + (image?.Length ?? 0).ToString() + " -> " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                        }
                    }));
                    Console.WriteLine("Fin guardado " + typeof(T).FullName + " (" + total.ToString() + "): " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
                }

                // Reached only after every item of the chosen branch has finished, because each
                // branch awaits its whole parallel loop.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes every page from index nivel up to the top of the stack. The stack is copied
        /// first so removals do not shift the indices being walked: with [A, B, C, D] and nivel 1,
        /// it removes B, C and D and leaves A. A nivel at or beyond the stack size removes nothing.
        /// </summary>
        public static void ClearStackAndNavigateFirst(INavigation navigation, int nivel)
        {
            var stack = navigation.NavigationStack.ToList();

            for (int i = (nivel); i < stack.Count; i++)
            {
                navigation.RemovePage(stack[i]);
            }
        }
        
        public static bool ValidateEmail(string email)
        {
            string expression = "^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\\.[a-zA-Z]{2,4}$";
            return Regex.Match(email, expression).Success;
        }

        public static async Task<bool> PostLog(string msg, string severidad = "", string usuario = "")
        {
            // Completes with true and does nothing with its arguments, so callers always see
            // success.
            return true;
        }

        /// <summary>
        /// Searches products with the lowercased text and opens the results in the catalogue. The
        /// entry is cleared in every case, including when the text is empty.
        /// </summary>
        public static void Buscar(CustomEntry entry, Page page)
        {
            // Null or empty text skips the search and only clears the entry. The search term is
            // lowercased before the database query.
            if (entry.Text != null && entry.Text.Length > 0)
            {
                UserDialogs.Instance.ShowLoading("Cargando...");
                var rta = App.Database.SearchProductos(entry.Text.ToLower());

                if (rta.Count == 0)
                {
                    UserDialogs.Instance.HideLoading();
                    // DisplayAlert is not awaited, so the entry is cleared while the alert is
                    // still open.
                    page.DisplayAlert("Telnevex", "La búsqueda no arrojó ningún resultado.", "Cerrar");
                }
                else
                {
                    UserDialogs.Instance.HideLoading();
                    // Results are delivered by sending a new MainPageCatalogo built from them, as
                    // a CustomPage, with the "refresh" message. Whichever subscriber handles that
                    // message shows them.
                    MessagingCenter.Send<CustomPage>(new MainPageCatalogo(rta), "refresh");
                }
            }

            entry.Text = string.Empty;
        }

        /// <summary>
        /// Sends a HEAD request with a 2 second timeout and returns true only when a response
        /// arrives without a WebException. HttpWebRequest raises error statuses such as 404 or 500
        /// as WebException, so they return false, as do timeouts. Other exceptions, such as a
        /// malformed url passed to WebRequest.Create, are not caught here.
        /// </summary>
        public static bool URLExists(string url)
        {
            bool result = false;

            WebRequest webRequest = WebRequest.Create(url);
            webRequest.Timeout = 2000; // miliseconds
            webRequest.Method = "HEAD";

            HttpWebResponse response = null;

            try
            {
                response = (HttpWebResponse)webRequest.GetResponse();
                result = true;
            }
            catch (WebException)
            {
            }
            finally
            {
                // The response is closed in finally so its connection is released whether or not
                // the call succeeded.
                if (response != null)
                {
                    response.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Turns a display name into part of a file name. Lowercasing comes first so that accented
        /// capitals become the lowercase letters RemoveSpecialChars handles. Accents are then
        /// stripped, apostrophes dropped, and slashes and spaces turned into underscores: "Don't
        /// Stop/Go" becomes "dont_stop_go". A null text makes ToLower throw, and the catch returns
        /// null.
        /// </summary>
        public static string SanitizeFilename(string text)
        {
            try
            {
                text = text.ToLower();
                text = RemoveSpecialChars(text);
                text = text.Replace("'", "");
                text = text.Replace("/", "_");
                text = text.Replace(" ", "_");
                return text;
            }
            catch (Exception)
            {
                return text;
            }
        }

        /// <summary>
        /// Replaces only the lowercase accented vowels and ñ and drops the acute accent sign, so
        /// capitals such as "Á" pass through unchanged. A null text returns null through the catch.
        /// </summary>
        public static string RemoveSpecialChars(string text)
        {
            try
            {
                text = text.Replace("á", "a");
                text = text.Replace("é", "e");
                text = text.Replace("í", "i");
                text = text.Replace("ó", "o");
                text = text.Replace("ú", "u");
                text = text.Replace("ñ", "n");
                text = text.Replace("´", "");
                return text;
            }
            catch (Exception)
            {
                return text;
            }
        }

        /// <summary>
        /// Calls DownloadData again while it returns null, up to four calls on the same client. Any
        /// exception returns null at once, without another attempt.
        /// </summary>
        public static byte[] DownloadImageNew2(string url)
        {
            using (WebClient client = new WebClient())
            {
                try
                {
                    byte[] rta = client.DownloadData(url);
                    if (rta == null) {
                        Console.WriteLine("################################# INTENTO1 #####################");
                        rta = client.DownloadData(url);
                        if (rta == null) {
                            Console.WriteLine("################################# INTENTO2 #####################");
                            rta = client.DownloadData(url);
                            if (rta == null) {
                                Console.WriteLine("################################# INTENTO3 #####################");
                                rta = client.DownloadData(url);
                            }
                        }
                    }
                    return rta;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Retries any failure whose message does not mention 404, and an answer without a
        /// Content-Type. With the default of 5 it makes at most 5 attempts in total. A 404 returns
        /// null at once.
        /// </summary>
        public static async Task<byte[]> DownloadImageAsync(string url, int retry = 5)
        {
            // This overload runs only when retry is passed explicitly. A call with the url alone
            // binds to the one-parameter DownloadImageAsync below, because C# prefers the
            // candidate that needs no default argument. Each retry is a nested call whose result
            // is returned unchanged.
            try
            {
                using (var client = new WebDownload(10000))
                {
                    var dataBuffer = await client.DownloadDataTaskAsync(new Uri(url)); 
                    if (client.ResponseHeaders["Content-Type"] != null)
                    {
                        Console.WriteLine("***************OK1: " + retry.ToString() + " - " + url + " - " + dataBuffer.Length.ToString())  ;
                        return dataBuffer;
                    }
                    else
                    {
                        Console.WriteLine("***************RETRY1: " + retry.ToString() + " - " + url);
                        var reintento = retry > 1 ? await DownloadImageAsync(url, retry - 1) : null;
                        Console.WriteLine("***************OK2: " + retry.ToString() + " - " + url + " - " + (reintento?.Length ?? 0).ToString())  ;
                        return reintento;
                    }
                }
            }
            catch (Exception e)
            {
                // The 404 test reads the exception message, not a status code, so any message
                // containing "404" stops the retries.
                if (!e.Message.Contains("404"))
                {
                    retry--;
                    if (retry > 0)
                    {
                        Console.WriteLine("***************RETRY2: " + retry.ToString() + " - " + url);
                        var reintento = await DownloadImageAsync(url, retry);
                        Console.WriteLine("***************OK3: " + retry.ToString() + " - " + url + " - " + (reintento?.Length ?? 0).ToString())  ;
                        return reintento;
                    }
                    else
                    {
                        Console.WriteLine("***************RETRY ABORTED!! - " + url);
                        return null;
                    }
                }
                else
                {
                    Console.WriteLine("***************404 NOT FOUND: - " + url);
                    return null;
                }
            }
        }

        /// <summary>
        /// The retry count goes down when an exception is thrown or the answer has no
        /// Content-Type. With retry 5 that gives at most 5 attempts before null is returned. A
        /// message containing "404" stops at once with null.
        /// </summary>
        public static byte[] DownloadImage(string url, int retry = 5)
        {
            // This synchronous counterpart of the retrying DownloadImageAsync is what GetImages
            // and GetAndSaveIcono call, so each retry blocks the worker thread that made it.
            try
            {
                using (var client = new WebDownload(10000))
                {
                    var dataBuffer = client.DownloadData(url);
                    if (client.ResponseHeaders["Content-Type"] != null)
                    {
                        Console.WriteLine("***************OK1: " + retry.ToString() + " - " + url + " - " + dataBuffer.Length.ToString())  ;
                        return dataBuffer;
                    }
                    else
                    {
                        Console.WriteLine("***************RETRY1: " + retry.ToString() + " - " + url);
                        // With the default of 5, a run of answers without a Content-Type makes
                        // nested calls with 4, 3, 2 and 1, and the call with 1 returns null
                        // without another request.
                        var reintento = retry > 1 ? DownloadImage(url, retry - 1) : null;
                        Console.WriteLine("***************OK2: " + retry.ToString() + " - " + url + " - " + (reintento?.Length ?? 0).ToString())  ;
                        return reintento;
                    }
                }
            }
            catch (Exception e)
            {
                if (!e.Message.Contains("404"))
                {
                    // The count drops before the check. A failure at retry 1 gives 0 and stops, so
                    // the first call plus four retries make five requests.
                    retry--;
                    if (retry > 0)
                    {
                        Console.WriteLine("***************RETRY2: " + retry.ToString() + " - " + url);
                        var reintento = DownloadImage(url, retry);
                        Console.WriteLine("***************OK3: " + retry.ToString() + " - " + url + " - " + (reintento?.Length ?? 0).ToString())  ;
                        return reintento;
                    }
                    else
                    {
                        Console.WriteLine("***************RETRY ABORTED!! - " + url);
                        return null;
                    }
                }
                else
                {
                    Console.WriteLine("***************404 NOT FOUND: - " + url);
                    return null;
                }
            }
        }

        /// <summary>
        /// Creates a new HttpClient per call. GetByteArrayAsync throws for non-success statuses,
        /// which lands in the catch and returns null, so a 404 gives null after a single attempt.
        /// </summary>
        public static async Task<byte[]> DownloadImageNew(string url)
        {
            try
            {
                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    byte[] rta = await client.GetByteArrayAsync(url);
                    if (rta == null)
                        Console.WriteLine("DownloadImageNew Error bytes=null: " + url);

                    return rta;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DownloadImageNew Error: " + ex.Message + " - " + url);
                return null;
            }
        }

        /// <summary>
        /// Makes one attempt with WebClient. The bytes are returned only when the response carries
        /// a Content-Type header, and any exception gives null.
        /// </summary>
        public static byte[] DownloadPdf(string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    byte[] myDataBuffer = client.DownloadData(url);
                    if (client.ResponseHeaders["Content-Type"] != null)
                    {
                        return myDataBuffer;
                    }
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the bytes only when Content-Type contains "octet-stream" in any letter case, so
        /// an "image/png" answer gives null. There is no try here, so network errors and error
        /// statuses reach the caller.
        /// </summary>
        public static async Task<byte[]> DownloadImageAsync(string url)
        {
            using (WebClient client = new WebClient())
            {
                var dataBuffer = await client.DownloadDataTaskAsync(url);
                if (client.ResponseHeaders["Content-Type"] != null)
                {
                    if (client.ResponseHeaders["Content-Type"].ToLower().Contains("octet-stream"))
                    {
                        return dataBuffer;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Works like DownloadPdf but asynchronously and without a catch. The bytes are returned
        /// for any response with a Content-Type, and exceptions reach the caller.
        /// </summary>
        public static async Task<byte[]> DownloadPdfAsync(string url)
        {
            using (WebClient client = new WebClient())
            {
                var dataBuffer = await client.DownloadDataTaskAsync(url);
                if (client.ResponseHeaders["Content-Type"] != null)
                {
                    return dataBuffer;
                }
                return null;
            }
        }

        /// <summary>
        /// Escapes only ampersands and spaces: "a b&amp;c" becomes "a%20b%26c". Percent signs
        /// already present are left alone, so an already escaped url is not escaped a second time.
        /// </summary>
        public static string EscapeUri(string url)
        {

            var from = new[] { "&", " " };
            var to = new[] { "%26", "%20" };

            for (var i = 0; i < from.Length; i++)
            {
                url = url.Replace(from[i], to[i]);
            }

            return url;
        }

        public static Color GetColor(string grupo)
        {
            // Every case, including default, returns the same hex value, so the group name never
            // changes the colour. A null grupo makes ToLower throw.
            switch (grupo.ToLower())
            {
                case "foods":
                    return Color.FromHex("#313132");
                case "alberto culver":
                    return Color.FromHex("#313132");
                case "home care":
                    return Color.FromHex("#313132");
                case "personal care":
                    return Color.FromHex("#313132");
                default:
                    return Color.FromHex("#313132");
            }
        }

        public static string GetMimeType(string filename)
        {
            // The extension is lowercased, so "Photo.JPG" gives "image/jpeg". Unknown or missing
            // extensions fall through to an empty string.
            switch (Path.GetExtension(filename).ToLower())
            {
                case ".jpg": return "image/jpeg";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".jpeg": return "image/jpeg";
                case ".pdf": return "application/pdf";
                case ".doc": return "application/msword";
                case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".xls": return "application/vnd.ms-excel";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".ppt": return "application/vnd.ms-powerpoint";
                case ".pptx": return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
            }

            return string.Empty;
        }

        /// <summary>
        /// Classifies a url with a HEAD request and a 5 second timeout. It returns 1 for statuses
        /// 100 to 399 and 2 for 404 or 500 to 510. It returns 0 for everything else, including
        /// timeouts, other error statuses such as 403, and urls that are not http, where the failed
        /// cast leads to the general catch. HttpWebRequest raises error statuses as WebException,
        /// so the 404 and 5xx cases are decided in the first catch.
        /// </summary>
        public static int UrlIsValid(string url)
        {
            Console.WriteLine("UrlIsValid: " + url);

            try
            {
                var request = WebRequest.Create(url) as HttpWebRequest;
                request.Timeout = 5000;
                request.Method = "HEAD";

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    int statusCode = (int)response.StatusCode;
                    if (statusCode >= 100 && statusCode < 400)
                    {
                        return 1;
                    }
                    else if (statusCode >= 500 && statusCode <= 510)
                    {
                        Console.WriteLine("UrlIsValid error: " + statusCode.ToString());
                        return 2;
                    }
                }
            }
            catch (WebException ex)
            {
                Console.WriteLine("UrlIsValid error: " + ex.Message);
                // 404 is found in the message text, while 500 to 510 are read from the attached
                // response. A 503 gives 2 and a 401 gives 0.
                if (ex.Message.ToLower().Contains("404") || ex.Response is HttpWebResponse error && (int)error.StatusCode >= 500 && (int)error.StatusCode <= 510)
                {
                    return 2;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("UrlIsValid error: " + ex.Message);
                return 0;
            }

            // Reached only when a response arrives without an exception and its status lies
            // outside both ranges.
            Console.WriteLine("UrlIsValid error: return false");
            return 0;
        }

        public static bool IsUnauthorized(string response)
        {
            // Case-insensitive exact match: "Unauthorized" gives true, but quotes or surrounding
            // whitespace give false. A null response makes ToLower throw.
            return response.ToLower() == "unauthorized";
        }

        public static ImageSource GetIcono(int id)
        {
            // Reads an icon stored by GetAndSaveIcono, which DataSync calls with ids 1 to 3. The
            // stream factory opens a new MemoryStream over the same bytes each time the image
            // loads. A missing row or null bytes fall back to the "faltante.jpg" file name, which
            // is converted implicitly to an ImageSource.
            var icono = App.Database.GetIconoById(id);
            if (icono != null && icono.imagen != null)
                return ImageSource.FromStream(() => new MemoryStream(icono.imagen));
            else
                return "faltante.jpg";
        }
    }
}
