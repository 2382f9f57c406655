// Stand-in for the app's REST backend, its file root (config id 4) and its storage root, which
// cannot be reached here. It answers every call the app makes from one data file (data.json),
// computing each answer from the stored rows and the request, and serves the files under files/.
// What the app stores (users, passwords, account requests) is kept in memory while it runs.
//   dotnet run --project stubs/server -- --urls http://127.0.0.1:5080 [--data path/to/data.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Telnevex.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var store = new Store(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            var files = Path.Combine(AppContext.BaseDirectory, "files");

            app.MapMethods("/files/{**path}", new[] { "GET", "HEAD" }, (string path) =>
            {
                var full = Path.GetFullPath(Path.Combine(files, path ?? ""));
                if (!full.StartsWith(files + Path.DirectorySeparatorChar) || !File.Exists(full))
                    return Results.NotFound();
                return Results.File(full, ContentType(full));
            });
            app.MapMethods("/login/{name}", new[] { "GET", "POST" }, async (string name, HttpRequest request) => store.OldApi(name, request, await ReadBody(request)));
            app.MapMethods("/{pais}/{**uri}", new[] { "GET", "POST" }, async (string pais, string uri, HttpRequest request) => store.NewApi(pais, uri, request, await ReadBody(request)));
            return app;
        }

        static async Task<string> ReadBody(HttpRequest request)
        {
            using (var reader = new StreamReader(request.Body))
                return await reader.ReadToEndAsync();
        }

        static string ContentType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                case ".pdf": return "application/pdf";
                default: return "application/octet-stream";
            }
        }
    }

    /// <summary>
    /// The backend's data: the rows of data.json, the issued tokens and what the app stores.
    /// </summary>
    public class Store
    {
        readonly object locker = new object();
        readonly Dictionary<string, JsonObject> tokens = new Dictionary<string, JsonObject>();

        public JsonObject Data { get; }

        public Store(string path)
        {
            Data = JsonNode.Parse(File.ReadAllText(path)).AsObject();
        }

        // The new API: the table and the key of its answer for each call that reads a table.
        static readonly Dictionary<string, (string table, string key)> Tables = new Dictionary<string, (string, string)>
        {
            ["products"] = ("productos", "products"),
            ["products_new"] = ("productos", "products"),
            ["products_new_ft"] = ("lanzamientos", "products"),
            ["producto-competencia"] = ("producto_competencia", "producto_competencia"),
            ["subcategorias"] = ("subcategorias", "subcategorias"),
            ["subcategorias_new"] = ("subcategorias", "subcategorias"),
            ["categorias"] = ("categorias", "categorias"),
            ["marcas"] = ("marcas", "marcas"),
            ["home"] = ("home", "home"),
            ["producto-images"] = ("producto_images", "producto_images"),
            ["manual-nivel1"] = ("manual_nivel1", "manual_nivel1"),
            ["manual-nivel2"] = ("manual_nivel2", "manual_nivel2"),
            ["manual-nivel3"] = ("manual_nivel3", "manual_nivel3"),
            ["exhibidores_y_muebles_all_new"] = ("exhibidores", "exhibidores-muebles"),
            ["promociones_y_packs_new"] = ("packs", "promocion-pack"),
        };

        // The old API: the table each call reads.
        static readonly Dictionary<string, string> OldTables = new Dictionary<string, string>
        {
            ["marcas2"] = "marcas",
            ["lineas2"] = "subcategorias",
            ["categorias2"] = "categorias",
            ["manuales_nivel1"] = "manual_nivel1",
            ["manuales_nivel2"] = "manual_nivel2",
            ["manuales_nivel3"] = "manual_nivel3",
            ["home2"] = "home",
            ["productos"] = "productos",
        };

        public IResult NewApi(string pais, string uri, HttpRequest request, string body)
        {
            var root = $"{request.Scheme}://{request.Host}/";
            var (user, password) = BasicAuth(request);
            lock (locker)
            {
                switch (uri)
                {
                    case "config":
                        return Answer("config", Rows(Data["config"], root));
                    case "pais":
                        return Answer("paises", Rows(Data["paises"], root));
                    case "user/login":
                        var found = Users().FirstOrDefault(u => string.Equals((string)u["usuario"], user, StringComparison.OrdinalIgnoreCase) && (string)u["clave"] == password);
                        if (found == null)
                            return Results.Unauthorized();
                        var token = Guid.NewGuid().ToString("N");
                        tokens[token] = found;
                        return Answer("", new JsonArray(Login(token, found)));
                    case "user/signup-request-app":
                        return Answer("", new JsonArray(SignUp(request.Query)));
                }

                // Every other call needs a token that this server issued.
                if (!tokens.TryGetValue(user ?? "", out var current))
                    return Results.Unauthorized();
                if (uri == "ping")
                    return Answer("", new JsonArray(new JsonObject { ["echo"] = "pong", ["source"] = pais }));
                if (uri == "user/password")
                {
                    var clave = (string)JsonNode.Parse(body)?["new_password"];
                    if (string.IsNullOrEmpty(clave))
                        return Results.BadRequest();
                    current["clave"] = clave;
                    current["record_status"] = "a";
                    current["record_update"] = DateTime.UtcNow;
                    return Answer("", new JsonArray(Login(user, current)));
                }
                if (Tables.TryGetValue(uri, out var t) && Data["countries"][pais] is JsonObject country)
                    return Answer(t.key, Rows(country[t.table], root));
                return Results.NotFound();
            }
        }

        public IResult OldApi(string name, HttpRequest request, string body)
        {
            var root = $"{request.Scheme}://{request.Host}/";
            lock (locker)
            {
                if (name == "usuarios")
                    return Json(new JsonArray(Users().Select(UserRow).ToArray()));
                if (name == "registro")
                    return Register(body);
                if (OldTables.TryGetValue(name, out var table) && Data["countries"][(string)request.Query["db"] ?? ""] is JsonObject country)
                    return Json(Rows(country[table], root));
                return Results.NotFound();
            }
        }

        IEnumerable<JsonObject> Users() => Data["users"].AsArray().Select(u => u.AsObject());

        /// <summary>A user as the app sees it: without its password and e-mail.</summary>
        static JsonObject UserRow(JsonObject u)
        {
            var row = u.DeepClone().AsObject();
            row.Remove("clave");
            row.Remove("email");
            return row;
        }

        static JsonObject Login(string token, JsonObject user)
        {
            return new JsonObject { ["token"] = token, ["token_duration"] = "3600", ["user"] = UserRow(user), ["msg"] = "ok" };
        }

        JsonObject SignUp(IQueryCollection query)
        {
            var email = ((string)query["user_email"] ?? "").Trim();
            var name = ((string)query["user_name"] ?? "").Trim();
            if (name.Length == 0 || email.Length == 0)
                return new JsonObject { ["status"] = false, ["msg"] = "Faltan el nombre o el correo electrónico." };
            var requests = Data["signups"].AsArray();
            bool known(JsonNode n) => string.Equals((string)n["email"] ?? (string)n["user_email"], email, StringComparison.OrdinalIgnoreCase);
            if (Users().Any(known) || requests.Any(known))
                return new JsonObject { ["status"] = false, ["msg"] = "Ya existe una solicitud o un usuario con ese correo electrónico." };
            var stored = new JsonObject();
            foreach (var field in new[] { "user_name", "user_country", "user_country_origin", "user_country_origin_other", "user_email" })
                stored[field] = ((string)query[field] ?? "").Trim();
            requests.Add(stored);
            return new JsonObject { ["status"] = true, ["msg"] = "Solicitud registrada." };
        }

        IResult Register(string body)
        {
            var users = Data["users"].AsArray();
            var nuevos = JsonNode.Parse(body)?["registro"]?.AsArray();
            if (nuevos == null || nuevos.Count == 0)
                return Results.BadRequest();
            foreach (var n in nuevos)
            {
                var usuario = ((string)n["usuario"] ?? "").Trim();
                if (usuario.Length == 0 || Users().Any(u => string.Equals((string)u["usuario"], usuario, StringComparison.OrdinalIgnoreCase)))
                    return Results.Conflict();
                var user = n.DeepClone().AsObject();
                user["id"] = Users().Max(u => (int)u["id"]) + 1;
                users.Add(user);
            }
            return Json(new JsonArray(new JsonObject { ["status"] = true }));
        }

        /// <summary>The rows of a table, with {root} in a value replaced by this server's address.</summary>
        static JsonArray Rows(JsonNode table, string root)
        {
            return JsonNode.Parse((table ?? new JsonArray()).ToJsonString().Replace("{root}", root)).AsArray();
        }

        /// <summary>
        /// The new API's envelope: {"data":[{"key":[rows]}]}, or {"data":[rows]} without a key,
        /// and a final newline.
        /// </summary>
        static IResult Answer(string key, JsonArray rows)
        {
            JsonNode data = key.Length == 0 ? rows : new JsonArray(new JsonObject { [key] = rows });
            return Results.Text(new JsonObject { ["data"] = data }.ToJsonString() + "\n", "application/json", Encoding.UTF8);
        }

        static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8);

        static (string, string) BasicAuth(HttpRequest request)
        {
            var header = (string)request.Headers.Authorization ?? "";
            if (!header.StartsWith("Basic "))
                return (null, null);
            var pair = Encoding.ASCII.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
            return (pair[0], pair.Length > 1 ? pair[1] : "");
        }
    }
}
