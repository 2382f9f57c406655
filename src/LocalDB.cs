/*
 * Wraps one sqlite-net connection to telnevex.db and provides the app's schema checks, table
 * cleanup, reads and generic writes. sqlite_master is a minimal mapping used to ask SQLite's
 * schema table whether a table exists. Most reads and all the Save, Update and Delete item methods
 * take the static locker, so those calls are serialized across every LocalDB instance. The table
 * creation, cleanup and schema-check helpers run without it. Many reads keep only rows whose
 * record_status is "A", and several take an all flag that returns the whole table instead.
 */
using SQLite;
using Plugin.VersionTracking;
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telnevex
{
    /// <summary>
    /// Maps only the name column of SQLite's built-in schema table, so existence queries can be
    /// read back as rows.
    /// </summary>
    public class sqlite_master
    {
        public string name { get; set; }
    }

    public class LocalDB
    {
        /// <summary>
        /// Single connection opened in the constructor; every query in this class goes through it.
        /// </summary>
        readonly SQLiteConnection database;

        /// <summary>
        /// Because it is static, it serializes the locked calls across all LocalDB instances, not
        /// only within one.
        /// </summary>
        static readonly object locker = new object();

        /// <summary>
        /// Recomputed on each read as telnevex.db inside the platform's MyDocuments folder.
        /// </summary>
        public static string DatabasePath
        {
            get
            {
                var folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                return System.IO.Path.Combine(folder, "telnevex.db");
            }
        }

        /// <summary>
        /// Opens the database file at DatabasePath, creating it if it is absent; no tables are
        /// created here.
        /// </summary>
        public LocalDB()
        {
            database = new SQLiteConnection(DatabasePath);
        }

        /// <summary>
        /// Only the stored name is lowercased in the query, so tabla must be passed in lower case:
        /// "Cluster" never matches.
        /// </summary>
        public bool ExistsTable(string tabla)
        {
            var result = database.Query<sqlite_master>("SELECT name FROM sqlite_master WHERE lower(name)=?;", tabla);
            if (result.Count == 0)
                return false;

            return true;
        }

        public void CreateTable<T>() where T : class
        {
            database.CreateTable<T>();
        }
        public void DeleteTable<T>() where T : class
        {
            database.DropTable<T>();
        }
        /// <summary>
        /// Compares each column's string form with colname using case-sensitive equality. A table
        /// that does not exist has no columns, so the result is false.
        /// </summary>
        public bool ExistsFieldOnTable(string table, string colname)
        {
            var columns = database.GetTableInfo(table);

            foreach (var col in columns)
            {
                if (col.ToString() == colname)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The arguments are joined as raw SQL text. For example, ("orden2", "INTEGER", "DEFAULT
        /// 0") runs "ALTER TABLE productos ADD COLUMN orden2 INTEGER NULL DEFAULT 0". The three
        /// methods below follow the same pattern for their own tables.
        /// </summary>
        public void CreateProductColumns(string colname, string type, string def)
        {
            database.Query<productos>("ALTER TABLE productos ADD COLUMN " + colname + " " + type + " NULL " + def);
        }
        public void CreateMarcaColumns(string colname, string type, string def)
        {
            database.Query<marca>("ALTER TABLE marca ADD COLUMN " + colname + " " + type + " NULL " + def);
        }
        public void CreateCategoriaColumns(string colname, string type, string def)
        {
            database.Query<marca>("ALTER TABLE categoria ADD COLUMN " + colname + " " + type + " NULL " + def);
        }
        public void CreateProductoImagenColumns(string colname, string type, string def)
        {
            database.Query<producto_imagen>("ALTER TABLE producto_imagen ADD COLUMN "+ colname + " " + type + " NULL " + def);
        }
        public void CleanLoginTable()
        {
            database.DeleteAll<login>();
        }

        /// <summary>
        /// Empties the catalog and manual tables. It leaves login, db, catalogo_sync, home and
        /// producto_imagen_exhib untouched.
        /// </summary>
        public void CleanTables()
        {
            database.DeleteAll<productos>();
            database.DeleteAll<subcategoria>();
            database.DeleteAll<categoria>();
            database.DeleteAll<marca>();
            database.DeleteAll<manuales_cat>();
            database.DeleteAll<manuales_imagen>();
            database.DeleteAll<manuales_subcat>();
            database.DeleteAll<manuales_detalle>();
            
            // The remaining tables are emptied only when ExistsTable finds them, so a missing
            // table is skipped instead of making DeleteAll fail.
            if (App.Database.ExistsTable("producto_imagen"))
            {
                database.DeleteAll<producto_imagen>();
            }

            if(App.Database.ExistsTable("producto_competencia"))
            {
                database.DeleteAll<producto_competencia>();
            }

            if(App.Database.ExistsTable("cluster"))
            {
                database.DeleteAll<cluster>();
            }

            if(App.Database.ExistsTable("cluster_new"))
            {
                database.DeleteAll<cluster_new>();
            }

            if (App.Database.ExistsTable("promocion_pack"))
            {
                database.DeleteAll<promocion_pack>();
            }

            if (App.Database.ExistsTable("exhibidor"))
            {
                database.DeleteAll<exhibidor>();
            }
            
            if (App.Database.ExistsTable("productos_new"))
            {
                database.DeleteAll<productos_new>();
            }

            if (App.Database.ExistsTable("iconos"))
            {
                database.DeleteAll<iconos>();
            }
        }

        /// <summary>
        /// Returns products with record_status "A" or "P", sorted by orden. GetCatalogoAll drops
        /// the status filter, and GetCatalogoNew applies the same filter to productos_new.
        /// </summary>
        public List<productos> GetCatalogo()
        {
            lock(locker)
            {
                return database.Table<productos>().Where(x => x.record_status == "A" || x.record_status == "P").OrderBy(x => x.orden).ToList();
            }
        }

        public List<productos_new> GetCatalogoNew()
        {
            lock (locker)
            {
                return database.Table<productos_new>().Where(x => x.record_status == "A" || x.record_status == "P").OrderBy(x => x.orden).ToList();
            }
        }

        public List<productos> GetCatalogoAll()
        {
            lock (locker)
            {
                return database.Table<productos>().OrderBy(x => x.orden).ToList();
            }
        }

        public List<subcategoria> GetSubcategorias()
        {
            lock(locker)
            {
                return database.Table<subcategoria>().ToList();
            }
        }

        /// <summary>
        /// When all is true, every row is returned; otherwise only rows with record_status "A".
        /// GetManualesSubcat and GetManualesDetalle follow the same rule.
        /// </summary>
        public List<manuales_cat> GetManualesCat(bool all = false)
        {
            lock (locker)
            {
                if (all)
                {
                    return database.Table<manuales_cat>().ToList();
                }
                else
                {
                    return database.Table<manuales_cat>().Where(x => x.record_status == "A").ToList();
                }
            }
        }

        public List<manuales_subcat> GetManualesSubcat(bool all = false)
        {
            lock (locker)
            {
                if (all)
                {
                    return database.Table<manuales_subcat>().ToList();
                }
                else
                {
                    return database.Table<manuales_subcat>().Where(x => x.record_status == "A").ToList();
                }
            }
        }

        public List<manuales_detalle> GetManualesDetalle(bool all = false)
        {
            lock (locker)
            {
                if (all)
                {
                    return database.Table<manuales_detalle>().ToList();
                }
                else
                {
                    return database.Table<manuales_detalle>().Where(x => x.record_status == "A").ToList();
                }
            }
        }

        public List<promocion_pack> GetPromocionesPack()
        {
            lock (locker)
            {
                return database.Table<promocion_pack>().ToList();
            }
        }

        /// <summary>
        /// Returns 1 January 1900 as a floor date when catalogo_sync has no rows; otherwise returns
        /// fecha from the row whose id is 0.
        /// </summary>
        public DateTime GetUltimaSync()
        {
            lock(locker)
            {
                // Any() runs on a fully loaded list, so the whole table is read just to test
                // whether it is empty.
                if (!database.Table<catalogo_sync>().ToList().Any())
                {
                    return (Convert.ToDateTime("01/01/1900"));
                }
                return database.Table<catalogo_sync>().Where(x => x.id == 0).FirstOrDefault().fecha;
            }
        }

        public void CleanImagenes()
        {
            database.DeleteAll<producto_imagen>();
        }
        public void CleanCatalogo()
        {
            database.DeleteAll<productos>();
        }
        public void CleanMarcas()
        {
            database.DeleteAll<marca>();
        }
        public void CleanSubcategorias()
        {
            database.DeleteAll<subcategoria>();
        }
        public void CleanCategorias()
        {
            database.DeleteAll<categoria>();
        }
        public void CleanCompetencia()
        {
            database.DeleteAll<producto_competencia>();
        }
        public void CleanManuales()
        {
            database.DeleteAll<manuales_cat>();
            database.DeleteAll<manuales_subcat>();
            database.DeleteAll<manuales_detalle>();
            database.DeleteAll<manuales_imagen>();
        }

        /// <summary>
        /// Returns true when the catalog should be treated as changed. A missing db table is
        /// created and seeded with version "1.0.0", an empty one is seeded the same way, and both
        /// cases return true. This method never overwrites an existing row.
        /// </summary>
        public bool CheckVersionChanged()
        {
            // Same fixed-name lookup as ExistsTable("db").
            var result = database.Query<sqlite_master>("SELECT name FROM sqlite_master WHERE lower(name)='db';");
            if (result.Count == 0)
            {
                CreateTable<db>();
                var x = new db();
                x.version = "1.0.0";
                SaveItem(x);

                return true;
            }
            else
            {
                // GetVersion is safe to call here because the db table is known to exist.
                var dbVersion = GetVersion();

                if (dbVersion == null)
                {
                    var x = new db();
                    x.version = "1.0.0";
                    SaveItem(x);
                    return true;
                }
                else
                {
                    // Only the third dot-separated part is compared. Both version strings need at
                    // least three parts, or indexing [2] throws IndexOutOfRangeException.
                    var verCatalogo = CrossVersionTracking.Current.CurrentVersion.Split('.');
                    var verDB = dbVersion.version.Split('.');

                    // The result is false only when a non-seed version is stored and the third
                    // parts match. With app version 2.4.7, a stored 2.1.7 gives false, a stored
                    // 2.4.6 gives true, and a stored 1.0.0 always gives true.
                    if (dbVersion.version != "1.0.0" && verCatalogo[2] == verDB[2])
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first row of db, or null when the table is empty.
        /// </summary>
        public db GetVersion()
        {
            lock (locker)
            {
                return database.Table<db>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the highest product id, or 0 for an empty table; the emptiness check loads every
        /// row first.
        /// </summary>
        public int GetCatalogoMaxId()
        {
            lock (locker)
            {
                if(!database.Table<productos>().ToList().Any())
                {
                    return 0;
                }
                return database.Table<productos>().Max(x => x.id);
            }
        }

        
        /// <summary>
        /// There are three cases. all=true returns every row regardless of ean, an empty ean
        /// returns all active rows, and any other ean returns that product's active rows.
        /// GetImagenesExhibicion applies the same cases to producto_imagen_exhib.
        /// </summary>
        public List<producto_imagen> GetImagenes(string ean = "", bool all = false)
        {
            lock (locker)
            {
                if (all)
                {
                    return database.Table<producto_imagen>().ToList();
                }
                else if (ean == "")
                {
                    return database.Table<producto_imagen>().Where(x => x.record_status == "A").ToList();
                }

                return database.Table<producto_imagen>().Where(x => x.ean == ean && x.record_status == "A").ToList();
            }
        }

        public List<producto_imagen_exhib> GetImagenesExhibicion(string ean = "", bool all = false)
        {
            lock (locker)
            {
                if (all)
                {
                    return database.Table<producto_imagen_exhib>().ToList();
                }
                else if (ean == "")
                {
                    return database.Table<producto_imagen_exhib>().Where(x => x.record_status == "A").ToList();
                }

                return database.Table<producto_imagen_exhib>().Where(x => x.ean == ean && x.record_status == "A").ToList();
            }
        }

        /// <summary>
        /// Each by-id lookup returns the first match, or null when none exists.
        /// </summary>
        public iconos GetIconoById(int id)
        {
            lock(locker)
            {
                return database.Table<iconos>().Where(x => x.id == id).FirstOrDefault();
            }
        }
        public producto_imagen GetImageById(int id)
        {
            lock (locker)
            {
                return database.Table<producto_imagen>().Where(x => x.id == id).FirstOrDefault();
            }
        }
        /// <summary>
        /// Unlike GetImagenes, there is no record_status filter, so inactive images for the ean are
        /// included.
        /// </summary>
        public List<producto_imagen> GetImagesByEan(string ean)
        {
            lock (locker)
            {
                return database.Table<producto_imagen>().Where(x => x.ean == ean).ToList();
            }
        }
        public productos GetProducto(int id)
        {
            lock(locker)
            {
                return database.Table<productos>().Where(x => x.id == id).FirstOrDefault();
            }
        }

        /// <summary>
        /// Matches on the competitor row's ean13 column, not ean.
        /// </summary>
        public List<producto_competencia> GetCompetencia(string ean)
        {
            lock(locker)
            {
                return database.Table<producto_competencia>().Where(x => x.ean13 == ean).ToList();
            }
        }

        public home GetHome(int id)
        {
            lock(locker)
            {
                return database.Table<home>().Where(x => x.id == id).FirstOrDefault();
            }
        }

        /// <summary>
        /// Without all, only rows with record_status "A" are returned.
        /// </summary>
        public List<home> GetHomeList(bool all = false)
        {
            lock(locker)
            {
                if (all)
                {
                    return database.Table<home>().ToList();
                }

                return database.Table<home>().Where(x => x.record_status == "A").ToList();
            }
        }
        public List<productos> SearchProductos(string texto)
        {
            lock (locker)
            {
                return null;
            }
        }

        /// <summary>
        /// Each Check...Exists method runs the ExistsTable query with a fixed lowercase table name.
        /// </summary>
        public bool CheckMenuExists()
        {
            var result = database.Query<sqlite_master>("SELECT name FROM sqlite_master WHERE lower(name)='menu';");
            if (result.Count == 0)
                return false;

            return true;
        }
        public bool CheckCategoriesExists()
        {
            var result = database.Query<sqlite_master>("SELECT name FROM sqlite_master WHERE lower(name)='categories';");
            if (result.Count == 0)
                return false;

            return true;
        }
        public bool CheckExhibitionExists()
        {
            var result = database.Query<sqlite_master>("SELECT name FROM sqlite_master WHERE lower(name)='exhibition';");
            if (result.Count == 0)
                return false;

            return true;
        }
        public bool CheckCompetitorsExists()
        {
            var result = database.Query<sqlite_master>("SELECT name FROM sqlite_master WHERE lower(name)='competitors_assortment';");
            if (result.Count == 0)
                return false;

            return true;
        }

        public bool CheckExhibitionZoomExists()
        {
            var result = database.Query<sqlite_master>("SELECT name FROM sqlite_master WHERE lower(name)='exhibition_zoom';");
            if (result.Count == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Overload that looks up by ean string. ean is the primary key of productos, so at most
        /// one row matches.
        /// </summary>
        public productos GetProducto(string ean13)
        {
            lock (locker)
            {
                return database.Table<productos>().Where(x => x.ean == ean13).FirstOrDefault();
            }
        }
        
        /// <summary>
        /// Writes image into the imagen column of the catalogo row with this id; the ExecuteScalar
        /// result is discarded.
        /// </summary>
        public void SaveImage(byte[] image, int id)
        {
            lock (locker)
            {
                database.ExecuteScalar<productos>("UPDATE catalogo SET imagen = ? WHERE id = ?", image, id);
            }
        }

        /// <summary>
        /// The username is compared case-insensitively and the password exactly; returns null when
        /// no row matches.
        /// </summary>
        public login GetUsuario(string user, string pass)
        {
            lock (locker)
            {
                return database.Table<login>().Where(x => x.usuario.ToLower() == user.ToLower() && x.clave == pass).FirstOrDefault();
            }
        }
        
        /// <summary>
        /// Finds a subcategoria by name, ignoring case, and returns the first match or null.
        /// </summary>
        public subcategoria GetLinea(string nombre)
        {
            lock(locker)
            {
                return database.Table<subcategoria>().Where(x => x.nombre.ToLower() == nombre.ToLower()).FirstOrDefault();
            }
        }
        /// <summary>
        /// Returns null both for a missing id and for a row whose record_status is not "A".
        /// GetMarca behaves the same way.
        /// </summary>
        public categoria GetCategoria(long id_categoria)
        {
            lock(locker)
            {
                return database.Table<categoria>().Where(x => x.id == id_categoria && x.record_status == "A").FirstOrDefault();
            }
        }

        /// <summary>
        /// Same all-flag rule as GetManualesCat; GetMarcas follows it too.
        /// </summary>
        public List<categoria> GetCategorias(bool all = false)
        {
            lock(locker)
            {
                if(all)
                {
                    return database.Table<categoria>().ToList();
                }

                return database.Table<categoria>().Where(x => x.record_status == "A").ToList();
            }
        }


        public List<exhibidor> GetExhibidores ()
        {
            lock (locker)
            {
                return database.Table<exhibidor>().Where(x => x.record_status == "A").ToList();
            }
        }


        public marca GetMarca(long id_marca)
        {
            lock(locker)
            {
                return database.Table<marca>().Where(x => x.id == id_marca && x.record_status == "A").FirstOrDefault();
            }
        }
        
        public List<marca> GetMarcas(bool all = false)
        {
            lock(locker)
            {
                if(all)
                {
                    return database.Table<marca>().ToList();
                }

                return database.Table<marca>().Where(x => x.record_status == "A").ToList();
            }
        }

        public List<manuales_imagen> GetImagenesManual()
        {
            lock (locker)
            {
                return database.Table<manuales_imagen>().ToList();
            }
        }
        /// <summary>
        /// When subcategoria is true, id is matched against id_subcategoria and paginas is ignored.
        /// </summary>
        public List<manuales_imagen> GetImagenManual(bool subcategoria, long id, int paginas = 0)
        {
            lock(locker)
            {
                if (subcategoria)
                {
                    return database.Table<manuales_imagen>().Where(x => x.id_subcategoria == id).ToList();
                }
                else
                {
                    // With a single page, the method matches id_detalle directly, which can return
                    // several rows.
                    if (paginas == 1)
                    {
                        return database.Table<manuales_imagen>().Where(x => x.id_detalle == id).ToList();
                    }
                    // For several pages, each page key is id followed by the page number as
                    // digits. For example, id 12 with paginas 3 looks up 121, 122 and 123, keeps
                    // the first image of each and skips missing ones. With paginas 0 or negative,
                    // the list stays empty.
                    var lista = new List<manuales_imagen>();
                    for (int i = 1; i <= paginas; i++)
                    {
                        // Convert.ToInt32 throws OverflowException once the joined digits exceed
                        // Int32.MaxValue.
                        var id_temp = Convert.ToInt32(id.ToString() + i.ToString());
                        var im = database.Table<manuales_imagen>().FirstOrDefault(x => x.id_detalle == id_temp);
                        if (im != null)
                        {
                            lista.Add(im);
                        }
                    }

                    return lista;
                }
            }
        }
        /// <summary>
        /// Without an id, returns every image with a nonzero id_subcategoria, or every image with a
        /// nonzero id_detalle.
        /// </summary>
        public List<manuales_imagen> GetImagenManual(bool subcategoria)
        {
            lock(locker)
            {
                if (subcategoria)
                {
                    return database.Table<manuales_imagen>().Where(x => x.id_subcategoria != 0).ToList();
                }
                else
                {
                    return database.Table<manuales_imagen>().Where(x => x.id_detalle != 0).ToList();
                }
            }
        }

        /// <summary>
        /// The default of -1 returns the first login row, or null for an empty table; any other id
        /// returns that user or null.
        /// </summary>
        public login GetUsuario(int id = -1)
        {
            lock(locker)
            {
                if (id == -1)
                {
                    return database.Table<login>().FirstOrDefault();
                }
                else
                {
                    return database.Table<login>().FirstOrDefault(x => x.id == id);
                }
            }
        }

        /// <summary>
        /// Returns true when the login table holds at least one row.
        /// </summary>
        public bool UsersExists()
        {
            lock(locker)
            {
                int cant = database.Table<login>().Count();
                if (cant > 0)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Returns active cluster rows for the ean in orden order; GetProdClusterNew does the same
        /// on cluster_new.
        /// </summary>
        public List<cluster> GetProdCluster(string ean)
        {
            lock(locker)
            {
                return database.Table<cluster>().Where(x => x.ean == ean && x.record_status == "A").OrderBy(x => x.orden).ToList();
            }
        }
        public List<cluster_new> GetProdClusterNew(string ean)
        {
            lock (locker)
            {
                return database.Table<cluster_new>().Where(x => x.ean == ean && x.record_status == "A").OrderBy(x => x.orden).ToList();
            }
        }
        /// <summary>
        /// An id of -1 yields an empty string, and so does an unknown id or a null rol. A failed
        /// CheckUser result therefore maps to "".
        /// </summary>
        public string GetPermisos(int id = -1)
        {
            lock (locker)
            {
                if (id == -1)
                {
                    return string.Empty;
                }
                else
                {
                    return database.Table<login>().FirstOrDefault(x => x.id == id)?.rol ?? string.Empty;
                }
            }
        }
        /// <summary>
        /// Uses the same match as GetUsuario(user, pass) but returns the user's id, or -1 when
        /// nothing matches. GetUsuario(int) and GetPermisos treat -1 as the same sentinel.
        /// </summary>
        public int CheckUser(string user, string pass)
        {
            lock (locker)
            {
                var found = database.Table<login>().FirstOrDefault(x => x.usuario.ToLower() == user.ToLower() && x.clave == pass);
                if (found != null)
                {
                    return found.id;
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Sets sync to 1 on the catalogo row with this id.
        /// </summary>
        public void UpdateCatalogo(int id)
        {
            lock(locker)
            {
                database.ExecuteScalar<productos>("UPDATE catalogo SET sync = 1 WHERE id = ?", id);
            }
        }
        /// <summary>
        /// Empties any mapped table without taking locker.
        /// </summary>
        public void CleanTable<T>() where T : class
        {
            database.DeleteAll<T>();
        }
        /// <summary>
        /// Plain insert that returns the row count sqlite-net reports. A duplicate primary key
        /// throws instead of replacing the row.
        /// </summary>
        public int SaveItem(object item)
        {
            lock (locker)
            {
                return database.Insert(item);
            }
        }

        /// <summary>
        /// Inserts the item, or replaces the existing row with the same primary key.
        /// </summary>
        public int SaveOrReplaceItem(object item)
        {
            lock (locker)
            {
                return database.InsertOrReplace(item);
            }
        }

        /// <summary>
        /// InsertAll runs in one transaction by default, so a failure rolls back the whole batch.
        /// </summary>
        public int SaveAllItems<T>(IEnumerable<T> list)
        {
            lock (locker)
            {
                return database.InsertAll(list);
            }
        }
        
        /// <summary>
        /// Finds the row by primary key and returns 0 when no row has that key.
        /// </summary>
        public int UpdateItem(object item)
        {
            lock (locker)
            {
                return database.Update(item);
            }
        }

        public int UpdateAllItems<T>(IEnumerable<T> list)
        {
            lock (locker)
            {
                return database.UpdateAll(list);
            }
        }

        /// <summary>
        /// Deletes by primary key, so the item's type needs one.
        /// </summary>
        public int DeleteItem(object item)
        {
            lock (locker)
            {
                return database.Delete(item);
            }
        }
    }
}
