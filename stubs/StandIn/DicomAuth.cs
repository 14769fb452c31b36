// Stand-in for the DicomAuth token service (not had here): issues download, view and upload tokens for what was asked,
// to callers that present the configured basic credentials and the user's authorization; GET /tokens/{token} tells
// what a token was issued for.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

public static class DicomAuth
{
    private static readonly ConcurrentDictionary<string, JsonObject> Tokens = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/tokens/download", (HttpRequest request, JsonObject body) =>
            Issue(app, request, "download", body, token => new JsonObject { ["download-url"] = $"{BaseUrl(request)}/download/{token}" }));
        app.MapPost("/tokens/view", (HttpRequest request, JsonObject body) => Issue(app, request, "view", body, _ => new JsonObject()));
        app.MapPost("/tokens/upload", (HttpRequest request, JsonObject body) =>
            !request.Headers["X-User-Permissions"].ToString().Split(',').Contains("upload")
                ? Results.StatusCode(StatusCodes.Status403Forbidden)
                : Issue(app, request, "upload", body, token => new JsonObject { ["upload-url"] = $"{BaseUrl(request)}/upload/{token}" }));
        app.MapGet("/tokens/{token}", (string token) => Tokens.TryGetValue(token, out var issued) ? Results.Json(issued) : Results.NotFound());
    }

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static IResult Issue(WebApplication app, HttpRequest request, string kind, JsonObject body, Func<string, JsonObject> answer)
    {
        var configuration = app.Configuration.GetSection("DicomAuth");
        var expected = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{configuration["Username"]}:{configuration["Password"]}"));
        if (request.Headers.Authorization.ToString() != $"Basic {expected}")
        {
            return Results.Unauthorized();
        }

        if (string.IsNullOrWhiteSpace(request.Headers["X-User-Authorization"]))
        {
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
        var expiresAt = DateTime.UtcNow.AddHours(1);
        Tokens[token] = new JsonObject
        {
            ["kind"] = kind,
            ["request"] = body.DeepClone(),
            ["user-id"] = request.Headers["X-User-Id"].ToString(),
            ["tenant-id"] = request.Headers["X-Tenant-Id"].ToString(),
            ["expires-at"] = expiresAt
        };
        var response = answer(token);
        response["token"] = token;
        response["expires-at"] = expiresAt;
        return Results.Json(response);
    }
}
