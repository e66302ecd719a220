// Stand-in of the game's server, so that the client can run and be tested here: an ASP.NET Core
// minimal API that keeps everything in memory. It is not the game's server. Players start with
// 100 essence; POSTs that act for a player need X-Token; one game day passes every --day-seconds.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

public static class ServerApp
{
    public static void Main(string[] args) => Start(args).WaitForShutdown();

    /// Starts listening at --urls; a game day lasts --day-seconds (20 by default).
    public static WebApplication Start(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
        var app = builder.Build();
        var w = new World();
        var day = TimeSpan.FromSeconds(double.Parse(app.Configuration["day-seconds"] ?? "20", CultureInfo.InvariantCulture));
        var timer = new Timer(_ => w.Run(w.NextDay), null, day, day);
        app.Lifetime.ApplicationStopping.Register(() => timer.Dispose());

        app.MapGet("/health", () => w.Run(() => new { ok = true, day = w.Day }));
        app.MapPost("/session/login", (int player, string pin) => w.Run(() => w.Login(player, pin)));
        app.MapGet("/market/balance", (int player) => w.Run(() => new { balance = w.Free(w.P(player)) }));
        app.MapPost("/creature/create", async (int player, HttpRequest req) =>
        {
            JsonDocument genome;
            try { genome = await JsonDocument.ParseAsync(req.Body); }
            catch (JsonException) { return World.Refuse(400, "геном не читается"); }
            return w.Run(() => w.Signed(req, player) ?? w.Create(player, genome.RootElement));
        });
        app.MapPost("/creature/release", (int player, int id, int count, HttpRequest req) =>
            w.Run(() => w.Signed(req, player) ?? w.Release(player, id, count)));
        app.MapGet("/creature/list", (int player) => w.Run(() => w.Creatures.Values.Where(c => c.Owner == player)
            .Select(c => new { id = c.Id, name = c.Name, s = c.S, alive = w.Alive(c) }).ToList()));
        app.MapGet("/world/species", () => w.Run(() => new { species = w.Creatures.Values.Select(w.Species).ToList() }));
        app.MapGet("/creature/lineage", (int id) => w.Run(() => w.Lineage(id)));
        app.MapGet("/creature/tree", (int id, int? depth) => w.Run(() => w.Tree(id, depth ?? 3)));
        app.MapGet("/auction/list", (int? limit) => w.Run(() => w.Lots(limit ?? 10)));
        app.MapPost("/auction/lot", (int player, int creature, long price, int? days, long? buyout, HttpRequest req) =>
            w.Run(() => w.Signed(req, player) ?? w.List(player, creature, price, days ?? 5, buyout ?? 0)));
        app.MapPost("/auction/bid", (int player, int lot, long amount, HttpRequest req) =>
            w.Run(() => w.Signed(req, player) ?? w.Bid(player, lot, amount)));
        app.MapPost("/auction/buy", (int player, int lot, HttpRequest req) =>
            w.Run(() => w.Signed(req, player) ?? w.Buy(player, lot)));
        app.MapGet("/auction/history", (int? limit) => w.Run(() => new
        {
            deals = w.Deals.AsEnumerable().Reverse().Take(limit ?? 10)
                .Select(d => new { id = d.Id, status = d.Status, seller = d.Seller, buyer = d.Buyer, name = d.Name, price = d.Price }).ToList(),
        }));
        app.MapGet("/player/summary", (int player) => w.Run(() => w.Summary(player)));
        app.MapGet("/zone/summary", () => w.Run(w.ZoneSummary));
        app.MapGet("/digest", (int player, int? days) => w.Run(() => w.Digest(player, days ?? 7)));
        app.MapGet("/chronicle", (int player, int? limit) => w.Run(() => w.Events.AsEnumerable().Reverse()
            .Where(e => e.Player == player).Take(limit ?? 10).Select(e => new { day = e.Day, kind = e.Kind, text = e.Text }).ToList()));
        app.MapGet("/zone/agents", (int player) => w.Run(() => w.Zone(player)));
        app.Start();
        return app;
    }
}
