// STAND-IN: not the real back office. A small server on 127.0.0.1 that answers the calls the POS
// agent makes to its servers (auth server, sales-catalog API, management API), only the endpoints
// and fields the agent's clients use, with data from seed.json and state kept in memory.
using System.Text.Json;

namespace Valvatra.Stubs.BackOffice;

public static class BackOfficeProgram
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Settings: --urls (default http://127.0.0.1:5080), --seed (default seed.json beside the program).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
        var seedPath = Path.GetFullPath(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        using var seed = JsonDocument.Parse(File.ReadAllText(seedPath));
        var state = new BackOfficeState(seed.RootElement.Clone());
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        app.MapAuth(state);
        app.MapCatalog(state);
        app.MapCustomers(state);
        app.MapSale(state);
        app.MapUpdate(state);
        app.MapPaymentTerminal(state);
        return app;
    }
}
