/*
 * Hosts the server program's web application inside the test process. Start builds it, starts it,
 * then reads back the address it bound and its Store service. DisposeAsync stops the application
 * and then disposes it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Telnevex.Server;

namespace Telnevex.Tests
{
    /// <summary>
    /// The server stand-in, started in this process on a free port of this machine.
    /// </summary>
    public sealed class Backend : IAsyncDisposable
    {
        readonly WebApplication app;

        public string Url { get; }
        public Store Store { get; }

        Backend(WebApplication app, Store store)
        {
            this.app = app;
            Store = store;
            // TrimEnd removes every trailing slash and one is added back, so Url ends in exactly
            // one slash and tests can append paths such as files/ to it.
            Url = app.Urls.First().TrimEnd('/') + "/";
        }

        public static async Task<Backend> Start()
        {
            var app = Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            await app.StartAsync();
            return new Backend(app, (Store)app.Services.GetService(typeof(Store)));
        }

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }
}
