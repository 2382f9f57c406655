/*
 * Wraps HTTP calls to the catalog web service and holds its endpoint paths and image URLs. Each
 * CallRest variant creates its own HttpClient against RestURL.baseAddress_ and adds App.Pais to
 * the request, either as a db query parameter or as a path prefix. Each then reduces the outcome
 * to a string: the response body on status 200, or a marker such as "error" otherwise. CallRest_
 * also sends Basic credentials and strips the JSON wrapper through ParseJson. RestURL's static
 * URLs are built from App.UrlRoot and App.Pais when the type first initializes, so UpdateRoot must
 * run after either changes for them to follow.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Telnevex
{
    /// <summary>
    /// Stateless holder of static request helpers; nothing is shared between calls except RestURL
    /// and App values read at call time.
    /// </summary>
    public class RestService
    {

        /// <summary>
        /// With exactly two arguments, C# picks the two-parameter overload below, because it needs
        /// no default values filled in; this one is chosen only when called with one argument or
        /// when isGet is passed.
        /// </summary>
        public static async Task<string> CallRest(string methodUri, string param = "", bool isGet = false)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    HttpResponseMessage response = null;

                    // baseAddress_ ends with a slash and the URIs have none, so relative
                    // resolution appends methodUri to the base path instead of replacing its last
                    // segment.
                    httpClient.BaseAddress = new Uri(RestURL.baseAddress_);
                    // Thirty seconds; a timed-out request ends in an exception that reaches the
                    // caller through the rethrow below.
                    httpClient.Timeout = new TimeSpan(0, 0, 30);

                    // The POST body is a form with one empty key and value; every real parameter
                    // travels in the query string.
                    var content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("", ""),
                    });

                    // db is always appended, so "id=5" becomes "id=5&db=" plus App.Pais, and an
                    // empty param becomes just "db=" plus App.Pais.
                    if (param.Length == 0)
                    {
                        param += "db=" + App.Pais;
                    }
                    else
                    {
                        param += "&db=" + App.Pais;
                    }

                    // The form content built above is only sent on the POST branch.
                    if (isGet)
                    {
                        response = await httpClient.GetAsync(string.Format("{0}?{1}", methodUri, param)).ConfigureAwait(true);    
                    }
                    else
                    {
                        response = await httpClient.PostAsync(string.Format("{0}?{1}", methodUri, param), content).ConfigureAwait(true);
                    }

                    // Only 200 counts as success; any other status, including other 2xx codes,
                    // yields the literal "error" for callers to compare against.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        return "error";
                    }

                    return response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception ex)
            {
                // Network and timeout failures are not turned into marker strings; they propagate
                // to the caller.
                throw ex;
            }
        }

        /// <summary>
        /// Has no explicit timeout, so HttpClient's default applies instead of the 30 seconds used
        /// by the other two methods.
        /// </summary>
        public static async Task<string> CallRest(string methodUri, string param)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.BaseAddress = new Uri(RestURL.baseAddress_);

                    // The parameter is the JSON body; only the country goes in the query string.
                    var content = new StringContent(param, Encoding.UTF8, "application/json");

                    // db is the only query parameter here, so methodUri must not already contain a
                    // query string.
                    var response = await httpClient.PostAsync(string.Format("{0}?db={1}", methodUri, App.Pais), content).ConfigureAwait(true);  

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        return "error";
                    }

                    return response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Unlike CallRest, App.Pais becomes a path prefix, credentials go in a Basic Authorization
        /// header, and the body is unwrapped by ParseJson before being returned.
        /// </summary>
        public static async Task<string> CallRest_(string methodUri, string user, string password, string table, string method = "GET", Dictionary<string, string> param = null)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    HttpResponseMessage response = null;

                    httpClient.BaseAddress = new Uri(RestURL.baseAddress_);
                    httpClient.Timeout = new TimeSpan(0, 0, 30);

                    var authHeader = user + ":" + password;
                    // Encoding.ASCII turns characters outside ASCII into '?', so such user names
                    // or passwords are sent altered.
                    var credentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(authHeader));

                    // Any method value other than exactly "GET" sends a POST, including "get" or
                    // "PUT".
                    var request = new HttpRequestMessage(method == "GET" ? HttpMethod.Get : HttpMethod.Post, App.Pais + "/" + methodUri);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                    if (method != "GET")
                    {
                        // A null param dictionary serializes to the JSON text null rather than an
                        // empty object.
                        var post_content = JsonConvert.SerializeObject(param);
                        request.Content = new StringContent(post_content, Encoding.UTF8, "application/json");
                    }

                    response = await httpClient.SendAsync(request).ConfigureAwait(true);        

                    // A 401 with an empty password yields "unauthorized", and one with a password
                    // yields "login error", so callers can tell a missing login from rejected
                    // credentials.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        if (password.Length == 0)
                        {
                            return "unauthorized";
                        }
                        else
                        {
                            return "login error";
                        }
                    }

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        return "error";
                    }

                    // table names the inner JSON property to strip; pass an empty string for a
                    // plain data object.
                    return ParseJson(response.Content.ReadAsStringAsync().Result, table);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Unwraps by text replacement, not by parsing, and removes every occurrence of each
        /// pattern. With table "marcas", {"data":[{"marcas":[1,2]}]} plus a newline loses
        /// {"data":[, then {"marcas":, then }]} plus newline, leaving [1,2].
        /// </summary>
        private static string ParseJson(string input, string table)
        {
            if (!string.IsNullOrEmpty(table))
            {
                return input.Replace("{\"data\":[", string.Empty).Replace("{\"" + table + "\":", string.Empty).Replace("}]}\n", string.Empty);
            }
            else
            {
                // With no table, {"data":{"a":1}} plus a newline loses {"data": and then the final
                // } plus newline, leaving {"a":1}; a body without the trailing newline keeps its
                // closing brace.
                return input.Replace("{\"data\":", string.Empty).Replace("}\n", string.Empty);
            }
        }
    }

    /// <summary>
    /// Holds endpoint paths and asset URLs. The base address and all URL fields are mutable
    /// statics, while the endpoint paths are constants.
    /// </summary>
    public static class RestURL
    {
        /// <summary>
        /// Read at the start of each call, so reassigning it affects only later requests.
        /// </summary>
        public static string baseAddress_ = "https://api.catalog.example/";

        /// <summary>
        /// Paths come in pairs: "login/..." forms and underscore-suffixed forms, several of which
        /// are listed just below the "login/..." entry of the same name.
        /// </summary>
        public const string catalogoURI = "login/productos";
        public const string catalogoURI_ = "products";
        public const string loginURI = "login/user";
        public const string loginURI_ = "user/login";
        public const string lineasURI = "login/lineas2";
        public const string lineasURI_ = "subcategorias";
        public const string categoriasURI = "login/categorias2";
        public const string categoriasURI_ = "categorias";
        public const string marcasURI = "login/marcas2";
        public const string marcasURI_ = "marcas";
        public const string manualescatURI = "login/manuales_nivel1";
        public const string manualescatURI_ = "manual-nivel1";
        public const string manualesubcatURI = "login/manuales_nivel2";
        public const string manualesubcatURI_ = "manual-nivel2";
        public const string manualesdetalleURI = "login/manuales_nivel3";
        public const string manualesdetalleURI_ = "manual-nivel3";
        public const string homeURI = "login/home2";
        public const string homeURI_ = "home";
        public const string registroURI = "login/registro";
        public const string logURI = "login/log";
        public const string usuariosURI = "login/usuarios";
        public const string configURI = "login/config";
        public const string configURI_ = "config";
        public const string paisURI_ = "pais";
        public const string competenciaURI = "login/competencia";
        public const string competenciaURI_ = "producto-competencia";
        public const string imagenesURI = "login/producto_imagen";
        public const string imagenesURI_ = "producto-images";
        public const string exhibidoresURI = "exhibidores_y_muebles_all_new";
        public const string lanzamientosURI = "products_new_ft";
        public const string passwordURI = "user/password";
        public const string registerURI = "user/signup-request-app";
        public const string passresetURI = "user/password-reset-request";
        public const string pingURI = "ping";
        public const string productos_cl_URI = "products_new";
        public const string subcategorias_cl_URI = "subcategorias_new";
        public const string packs_cl_URI = "promociones_y_packs_new";

        /// <summary>
        /// Static initializers run in textual order, so baseURL must stay above the fields that use
        /// it; otherwise they would concatenate a null and lose the base.
        /// </summary>
        public static string baseURL = "https://storage.googleapis.com/catalog-bucket/pim";
        /// <summary>
        /// A null App.UrlRoot concatenates as empty, giving just "service.php".
        /// </summary>
        public static string phpURI = App.UrlRoot + "service.php";
        public static string rootURI = App.UrlRoot ?? "";
        public static string emailURI = baseURL + "/" + App.Pais + "/product-img-shot-alta/";
        public static string emailURI_cl = baseURL + "/" + App.Pais + "/producto-img-alta/";
        /// <summary>
        /// Built from App.UrlRoot rather than baseURL, unlike its neighbours.
        /// </summary>
        public static string productosURI = App.UrlRoot + "/" + App.Pais + "/producto-150/";
        public static string productosZoomURI = baseURL + "/" + App.Pais + "/producto-400/";
        public static string manualesURI = baseURL + "/" + App.Pais + "/manuales/app/";
        public static string marcasImgURI = baseURL + "/" + App.Pais + "/logos-baja/";
        public static string categoriasImgURI = baseURL + "/" + App.Pais + "/iconos/";
        public static string l3fURI = baseURL + "/" + App.Pais + "/iconos/";
        public static string argumentosURI = baseURL + "/" + App.Pais + "/producto-argumentos/";
        public static string categorias2ImgURI = baseURL + "/" + App.Pais + "/jerarquia/nivel1/";
        public static string lanzamientosImgURI = baseURL + "/" + App.Pais + "/lanzamientos/nivel1/";
        public static string infaltablesURI = baseURL + "/" + App.Pais + "/jerarquia/";
        public static string logosURI = baseURL + "/" + App.Pais + "/logos-media/";
        public static string packsURI = baseURL + "/" + App.Pais + "/";
        public static string novedadIcono = baseURL + "/" + App.Pais + "/producto-img-baja/product_inf.png";
        public static string discontinuoIcono = baseURL + "/" + App.Pais + "/producto-img-baja/product_inf_des.png";
        public static string faltanteIcono = baseURL + "/" + App.Pais + "/producto-img-baja/faltante.jpg";

        /// <summary>
        /// Update the root URI used in web-services.
        /// </summary>
        public static void UpdateRoot()
        {
            // Repeats the field initializers exactly, so a new URL field must be added both there
            // and here; baseURL and baseAddress_ are not recomputed.
            phpURI = App.UrlRoot + "service.php";
            rootURI = App.UrlRoot ?? "";
            emailURI = baseURL + "/" + App.Pais + "/product-img-shot-alta/";
            emailURI_cl = baseURL + "/" + App.Pais + "/producto-img-alta/";
            productosURI = App.UrlRoot + "/" + App.Pais + "/producto-150/";
            productosZoomURI = baseURL + "/" + App.Pais + "/producto-400/";
            manualesURI = baseURL + "/" + App.Pais + "/manuales/app/";
            marcasImgURI = baseURL + "/" + App.Pais + "/logos-baja/";
            categoriasImgURI = baseURL + "/" + App.Pais + "/iconos/";
            l3fURI = baseURL + "/" + App.Pais + "/iconos/";
            argumentosURI = baseURL + "/" + App.Pais + "/producto-argumentos/";
            categorias2ImgURI = baseURL + "/" + App.Pais + "/jerarquia/nivel1/";
            lanzamientosImgURI = baseURL + "/" + App.Pais + "/lanzamientos/nivel1/";
            infaltablesURI = baseURL + "/" + App.Pais + "/jerarquia/";
            logosURI = baseURL + "/" + App.Pais + "/logos-media/";
            packsURI = baseURL + "/" + App.Pais + "/";
            novedadIcono = baseURL + "/" + App.Pais + "/producto-img-baja/product_inf.png";
            discontinuoIcono = baseURL + "/" + App.Pais + "/producto-img-baja/product_inf_des.png";
            faltanteIcono = baseURL + "/" + App.Pais + "/producto-img-baja/faltante.jpg";
        }
    }
}
