// Stands in for the platform's web API, which can't be had here: a plain sign-in stand-in over
// the users of the seed file. It issues random tokens, and its /api/ endpoints accept only
// tokens it issued.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static PlatformApi.PlatformData;

namespace PlatformApi;

sealed class Auth
{
    readonly PlatformData _data;
    readonly Dictionary<string, int> _accessTokens = new();
    readonly Dictionary<string, int> _refreshTokens = new();

    Auth(PlatformData data) => _data = data;

    public static void Map(WebApplication app, PlatformData data)
    {
        var auth = new Auth(data);

        app.Use(async (context, next) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (context.Request.Path.StartsWithSegments("/api")
                && !(header.StartsWith("Bearer ") && auth._accessTokens.ContainsKey(header["Bearer ".Length..])))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { error = "Sesiunea a expirat." });
                return;
            }
            await next();
        });

        app.MapGet("/config", () => new { name = "platform stand-in" });

        // An owner marked for two-factor sign-in must send the seed's code to /auth/login/2fa.
        app.MapPost("/auth/login", (JsonObject body) =>
        {
            var owner = auth.Owner(Str(body["email"]));
            if (owner == null || Str(owner["password"]) != Str(body["password"]))
                return Results.Json(new { error = "Email sau parola incorecta." }, statusCode: 401);
            if (Str(owner["two_factor_code"]) != null)
                return Results.Json(new { requires_2fa = true, temp_email = Str(owner["email"]) });
            return auth.SignIn(owner, withRefresh: true);
        });

        app.MapPost("/auth/login/2fa", (JsonObject body) =>
        {
            var owner = auth.Owner(Str(body["email"]));
            if (owner == null || Str(owner["two_factor_code"]) is not { } code || code != Str(body["totp_code"]))
                return Results.Json(new { error = "Cod invalid." }, statusCode: 401);
            return auth.SignIn(owner, withRefresh: true);
        });

        app.MapPost("/auth/employee/login", (JsonObject body) =>
        {
            var employee = auth.ActiveEmployees().FirstOrDefault(u => Str(u["username"]) == Str(body["username"]));
            return employee == null
                ? Results.Json(new { error = "Utilizator inexistent sau dezactivat." }, statusCode: 401)
                : auth.SignIn(employee, withRefresh: false);
        });

        app.MapPost("/auth/refresh", (JsonObject body) =>
        {
            if (Str(body["refresh_token"]) is not { } refresh || !auth._refreshTokens.TryGetValue(refresh, out var userId))
                return Results.Json(new { error = "Sesiunea a expirat." }, statusCode: 401);
            return Results.Json(new { access_token = auth.Issue(auth._accessTokens, userId) });
        });

        app.MapPost("/auth/logout", (JsonObject body) =>
        {
            if (Str(body["refresh_token"]) is { } refresh && auth._refreshTokens.Remove(refresh, out var userId))
                foreach (var token in auth._accessTokens.Where(t => t.Value == userId).Select(t => t.Key).ToList())
                    auth._accessTokens.Remove(token);
            return Results.NoContent();
        });

        // camelCase, as the program reads this list ignoring case.
        app.MapGet("/api/company-users/active", () => new
        {
            users = auth.ActiveEmployees().Select(u => new
            {
                id = Int(u["id"]), username = Str(u["username"]), fullName = Str(u["full_name"]), role = Str(u["role"])
            })
        });
    }

    JsonObject? Owner(string? email) => _data.Table("users").FirstOrDefault(u =>
        Str(u["role"]) == "owner" && string.Equals(Str(u["email"]), email, StringComparison.OrdinalIgnoreCase));

    IEnumerable<JsonObject> ActiveEmployees() => _data.Table("users").Where(u =>
        Str(u["role"]) != "owner" && u["is_active"]?.GetValue<bool>() != false);

    string Issue(Dictionary<string, int> tokens, int userId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        tokens[token] = userId;
        return token;
    }

    IResult SignIn(JsonObject user, bool withRefresh)
    {
        var id = Int(user["id"]);
        var reply = new JsonObject
        {
            ["access_token"] = Issue(_accessTokens, id),
            ["user"] = new JsonObject
            {
                ["id"] = id, ["email"] = Str(user["email"]), ["username"] = Str(user["username"]),
                ["full_name"] = Str(user["full_name"]), ["role"] = Str(user["role"]), ["company_id"] = Int(user["company_id"])
            }
        };
        if (withRefresh) reply["refresh_token"] = Issue(_refreshTokens, id);
        return Results.Json(reply);
    }
}
