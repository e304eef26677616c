// Stands in for the platform's web API, which can't be had here: the endpoints the program's
// repositories and services call, over data kept in memory and loaded from seed.json at start.
namespace PlatformApi;

public static class PlatformServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Names go out exactly as written here: snake_case where the platform uses it,
        // camelCase for the statistics.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();

        var data = PlatformData.Load(app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        // One request at a time, so the handlers work on the data without locks.
        var gate = new SemaphoreSlim(1);
        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try { await next(); }
            finally { gate.Release(); }
        });

        Auth.Map(app, data);
        Catalogue.Map(app, data);
        Nirs.Map(app, data);
        EFactura.Map(app, data);
        Statistics.Map(app, data);
        Ai.Map(app, data);
        app.MapGet("/api/invoices", () => data.Table("invoices"));
        return app;
    }

    internal static IResult Fail(string message) => Results.BadRequest(new { error = message });

    internal static IResult Missing(string what) => Results.NotFound(new { error = what + " nu exista." });
}
