// Stand-in for Supabase and the site's own server, on one port: PostgREST, RPCs, auth, storage,
// realtime, the live server and the site's /api endpoints, all keeping their data in memory.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Backend
{
    /// <summary>
    /// The backend stand-in. Run it as a program (<c>dotnet run --project stubs/Backend -- --urls http://127.0.0.1:54321</c>)
    /// or in-process: <c>var server = await BackendServer.StartAsync("http://127.0.0.1:0"); ... await server.DisposeAsync();</c>
    /// </summary>
    public sealed class BackendServer : IAsyncDisposable
    {
        private readonly WebApplication app;

        /// <summary>The address it listens on, e.g. http://127.0.0.1:54321 (no trailing slash).</summary>
        public string Url { get; }

        private BackendServer(WebApplication app, string url)
        {
            this.app = app;
            Url = url;
        }

        /// <summary>Start on <paramref name="url"/> (port 0 picks a free port) and return once it listens.</summary>
        public static async Task<BackendServer> StartAsync(string url)
        {
            var app = Build(new[] { "--urls", url }, quiet: true);
            await app.StartAsync();
            string bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return new BackendServer(app, bound.TrimEnd('/'));
        }

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }

        /// <summary>The whole server: every endpoint over one shared in-memory state.</summary>
        public static WebApplication Build(string[] args, bool quiet)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            if (quiet) builder.Logging.ClearProviders();
            else builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
            var app = builder.Build();
            app.UseWebSockets();

            var db = new Db();
            // The official plaza every player lands in, there from the start as in the site's database.
            db.Insert("rooms", new JsonObject
            {
                ["slug"] = "plaza", ["name"] = "The Plaza", ["owner_id"] = "norsavia-official-plaza",
                ["layout_id"] = "plaza", ["is_public"] = true, ["max_players"] = 50,
            });
            // The shop's catalogue and the achievements; every new account gets the starter set to claim.
            Catalog.Fill(db);
            var auth = new Auth(uid => { lock (db.Gate) Catalog.GrantStarterSet(db, uid); });
            var storage = new Storage(auth);
            Catalog.FillTracks(storage);
            var realtime = new Realtime(auth);
            new Rest(db, new Rpc(db, auth, storage, realtime)).Map(app);
            auth.Map(app);
            storage.Map(app);
            realtime.Map(app);
            new Site(db, auth).Map(app);
            return app;
        }
    }

    public static class Program
    {
        public static void Main(string[] args) => BackendServer.Build(args, quiet: false).Run();
    }
}
