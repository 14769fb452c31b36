/*
 * Test infrastructure. PacsHost runs the program in process through WebApplicationFactory and
 * hands out HttpClients that carry a signed JWT for a chosen user, role and tenant. Each host gets
 * its own event-bus client name, and its background job manager is wrapped so tests can see what
 * was queued. EventQueue talks to RabbitMQ directly, both to publish events the way other services
 * would and to collect events the program publishes on the shared direct exchange. Http adds JSON
 * helpers that assert a success status, plus a polling helper for results that arrive through
 * events.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Xunit;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundJobs;
using Microsoft.IdentityModel.Tokens;
using RabbitMQ.Client;

namespace Melteria.Pacs.Tests;

/// <summary>The program in-process, on its own RabbitMQ queue, called over HTTP as the front end calls it.</summary>
public class PacsHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// Token signs with the UTF-8 bytes of this string using HMAC-SHA256.
    /// </summary>
    public const string Key = "melteria-pacs-local-signing-key-change-me-0123456789";
    /// <summary>
    /// The user id put in tokens when Client is called without one.
    /// </summary>
    public static readonly Guid AdminId = Guid.Parse("3fa85f64-5717-4562-b3fc-2c963f66afa6");
    private readonly Dictionary<string, string?> _settings;

    public PacsHost(Dictionary<string, string?>? settings = null)
    {
        // Set before the host is built, since environment variables are read as configuration at
        // startup, with the double underscore standing for a section separator.
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        // A fresh RabbitMQ client name for each host, so hosts running side by side do not share
        // one event queue; caller settings applied next can still override it.
        _settings = new Dictionary<string, string?> { ["RabbitMQ:EventBus:ClientName"] = "Pacs-tests-" + Guid.NewGuid().ToString("N") };
        foreach (var setting in settings ?? new()) _settings[setting.Key] = setting.Value;
    }

    /// <summary>The background jobs queued (they still run), with their delays.</summary>
    public System.Collections.Concurrent.ConcurrentQueue<(object Args, TimeSpan? Delay)> Jobs { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var setting in _settings) builder.UseSetting(setting.Key, setting.Value);
        // Replaces the job manager with a recorder around InProcessBackgroundJobManager; the
        // registration is a singleton, so every job in this host lands in the same Jobs queue.
        builder.ConfigureTestServices(services => services.AddSingleton<IBackgroundJobManager>(provider =>
            new RecordingJobManager(provider.GetRequiredService<InProcessBackgroundJobManager>(), Jobs)));
    }

    private class RecordingJobManager(IBackgroundJobManager inner, System.Collections.Concurrent.ConcurrentQueue<(object, TimeSpan?)> jobs) : IBackgroundJobManager
    {
        public Task<string> EnqueueAsync<TArgs>(TArgs args, BackgroundJobPriority priority = BackgroundJobPriority.Normal, TimeSpan? delay = null)
        {
            // Recorded before forwarding, so the job shows up in Jobs even if queuing it fails.
            jobs.Enqueue((args!, delay));
            return inner.EnqueueAsync(args, priority, delay);
        }
    }

    /// <summary>
    /// Builds an HS256 JWT with sub, name and role claims, valid for an hour; the tenantid claim is
    /// added only when a tenant is given, so a token without it calls without a tenant.
    /// </summary>
    public static string Token(Guid userId, string role = "admin", Guid? tenantId = null, string name = "admin")
    {
        var claims = new List<Claim> { new("sub", userId.ToString()), new("name", name), new("role", role) };
        if (tenantId.HasValue) claims.Add(new Claim("tenantid", tenantId.ToString()!));
        var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Key)), SecurityAlgorithms.HmacSha256);
        return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: claims, expires: DateTime.UtcNow.AddHours(1), signingCredentials: credentials));
    }

    public HttpClient Client(Guid? userId = null, string role = "admin", Guid? tenantId = null)
    {
        // Each call gives a new client on the same in-process server.
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(userId ?? AdminId, role, tenantId));
        return client;
    }
}

/// <summary>A queue of the test's own, bound to the event bus exchange for the given event names.</summary>
public sealed class EventQueue : IAsyncDisposable
{
    /// <summary>
    /// Assigned only in BindAsync, so a usable instance must come from there.
    /// </summary>
    private IConnection _connection = null!;
    private IChannel _channel = null!;
    private readonly string _queue = "test-" + Guid.NewGuid().ToString("N");

    public static async Task<EventQueue> BindAsync(params string[] eventNames)
    {
        var queue = new EventQueue();
        queue._connection = await new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnectionAsync();
        queue._channel = await queue._connection.CreateChannelAsync();
        // Declared with the same type and durability as in PublishAsync, because RabbitMQ refuses
        // to redeclare an exchange with different settings.
        await queue._channel.ExchangeDeclareAsync("Melteria", ExchangeType.Direct, durable: true);
        // Exclusive and auto-deleted, so the queue disappears with this connection.
        await queue._channel.QueueDeclareAsync(queue._queue, durable: false, exclusive: true, autoDelete: true);
        foreach (var name in eventNames) await queue._channel.QueueBindAsync(queue._queue, "Melteria", name);
        return queue;
    }

    /// <summary>The next message's routing key and body, waiting up to ten seconds; with a match, the next one whose body
    /// matches (the tests run side by side, and publish the same events for their own studies).</summary>
    public async Task<(string Name, JsonElement Body)> NextAsync(Func<JsonElement, bool>? match = null)
    {
        // Polls every 100 ms for ten seconds; messages are acknowledged on receipt, so any the
        // match rejects are dropped for good.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline;)
        {
            var message = await _channel.BasicGetAsync(_queue, autoAck: true);
            if (message == null)
            {
                await Task.Delay(100);
                continue;
            }
            var body = JsonDocument.Parse(message.Body).RootElement;
            if (match == null || match(body)) return (message.RoutingKey, body);
        }
        throw new TimeoutException("No event arrived.");
    }

    public static async Task PublishAsync(string eventName, object body)
    {
        // Opens a connection of its own for each publish and closes it when the method returns, so
        // nothing is kept between calls.
        await using var connection = await new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        await channel.ExchangeDeclareAsync("Melteria", ExchangeType.Direct, durable: true);
        // The event name is the routing key, and the body is serialized with default options,
        // which keeps property names as written, PascalCase in these tests.
        await channel.BasicPublishAsync("Melteria", eventName, JsonSerializer.SerializeToUtf8Bytes(body));
    }

    public async ValueTask DisposeAsync()
    {
        // The channel is closed before its connection.
        await _channel.CloseAsync();
        await _connection.CloseAsync();
    }
}

public static class Http
{
    public static async Task<JsonElement> GetJsonAsync(this HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        var body = await response.Content.ReadAsStringAsync();
        // Only the status is checked, so failures the API reports inside its envelope still pass
        // and are left to the caller; the assertion message includes the body for diagnosis.
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    public static async Task<JsonElement> SendJsonAsync(this HttpClient client, HttpMethod method, string url, object? body = null)
    {
        var response = await client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {text}");
        // An empty body gives a default JsonElement, whose kind is Undefined.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    public static Task<JsonElement> PostJsonAsync(this HttpClient client, string url, object? body = null) => client.SendJsonAsync(HttpMethod.Post, url, body);

    /// <summary>Asks again until the answer satisfies the condition (events arrive through RabbitMQ), for up to ten seconds.</summary>
    public static async Task<JsonElement> EventuallyAsync(this HttpClient client, string url, Func<JsonElement, bool> condition, int seconds = 10)
    {
        JsonElement last = default;
        for (var i = 0; i < seconds * 10; i++)
        {
            last = await client.GetJsonAsync(url);
            if (condition(last)) return last;
            await Task.Delay(100);
        }
        throw new TimeoutException($"{url} kept answering {last}");
    }

    /// <summary>
    /// For paged answers, whose rows are under items.
    /// </summary>
    public static IEnumerable<JsonElement> Items(this JsonElement page) => page.GetProperty("items").EnumerateArray();
}
