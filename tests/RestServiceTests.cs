/*
 * Calls RestService.CallRest_ directly against a started test backend, with no page involved, and
 * checks the strings it returns: an error text for bad credentials or an unknown token, and JSON
 * otherwise.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace Telnevex.Tests
{
    public class RestServiceTests
    {
        [Fact]
        public async Task LoginAndATableThroughTheServer()
        {
            await using var backend = await Backend.Start();
            // The base address is a static, so it is set before the first request, and it points
            // the calls at this backend's URL.
            RestURL.baseAddress_ = backend.Url;
            App.Pais = "ar";

            Assert.Equal("login error", await RestService.CallRest_(RestURL.loginURI_, "vendedor", "mala", string.Empty));

            var login = JsonConvert.DeserializeObject<List<root_login>>(await RestService.CallRest_(RestURL.loginURI_, "vendedor", "Ventas.2026!", string.Empty))[0];
            Assert.Equal("vendedor", login.user.usuario);
            Assert.False(string.IsNullOrEmpty(login.token));

            // The token from the successful login goes in the second argument, and the two
            // categories come back in this order.
            var categorias = JsonConvert.DeserializeObject<List<categoria>>(await RestService.CallRest_(RestURL.categoriasURI_, login.token, string.Empty, "categorias"));
            Assert.Equal(new[] { "Bebidas", "Limpieza" }, categorias.ConvertAll(c => c.nombre));

            Assert.Equal("unauthorized", await RestService.CallRest_(RestURL.categoriasURI_, "otro", string.Empty, "categorias"));
        }
    }
}
