/*
 * Tests the settings endpoints against a running PacsHost. One test reads the default preferences,
 * changes them through both setters and checks the event that each change publishes. The other
 * test turns on read-only mode and expects the setter to be refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Melteria.Pacs.Tests;

public class SettingsTests
{
    [Fact]
    public async Task Preferences_are_read_from_the_settings_and_changes_are_published()
    {
        await using var host = new PacsHost();
        // The queue is bound before any setter is called, so the events the setters publish are
        // already being captured; NextAsync then returns them in the order they arrived.
        await using var events = await EventQueue.BindAsync("Melteria.Pacs.EventArgs.UserPreferencesUpdatedEto", "Melteria.Pacs.EventArgs.StudiesGridStateUpdatedEto");
        var client = host.Client();

        var preferences = await client.GetFromJsonAsync<JsonElement>("api/app/settings/get-user-preferences");
        Assert.True(preferences.GetProperty("allowStudyColoredMode").GetBoolean());
        Assert.False(preferences.GetProperty("useLocalPacs").GetBoolean());
        Assert.True(preferences.GetProperty("replaceTemplate").GetBoolean());
        Assert.Equal("{\"columns\":[]}", preferences.GetProperty("studiesGridState").GetString());

        (await client.PostAsJsonAsync("api/app/settings/set-user-preferences", new { useLocalPacs = true, studiesGridState = "a" })).EnsureSuccessStatusCode();
        // The first event must be the preferences update, carrying the caller's id and the new
        // useLocalPacs; the studiesGridState sent along with it is not asserted here.
        var (name, body) = await events.NextAsync();
        Assert.Equal("Melteria.Pacs.EventArgs.UserPreferencesUpdatedEto", name);
        Assert.Equal(PacsHost.AdminId, body.GetProperty("userId").GetGuid());
        Assert.True(body.GetProperty("preferences").GetProperty("useLocalPacs").GetBoolean());

        (await client.PostAsJsonAsync("api/app/settings/set-studies-grid-state", new { studiesGridState = "b" })).EnsureSuccessStatusCode();
        (name, body) = await events.NextAsync();
        Assert.Equal("Melteria.Pacs.EventArgs.StudiesGridStateUpdatedEto", name);
        Assert.Equal("b", body.GetProperty("studiesGridState").GetString());

        // CreateClient gives a client without the identity that Client() carries, so the same read
        // that succeeded above must now be refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.CreateClient().GetAsync("api/app/settings/get-user-preferences")).StatusCode);
    }

    [Fact]
    public async Task In_read_only_mode_the_setters_refuse()
    {
        // The host is started with read-only mode switched on through configuration, and no other
        // setting is changed.
        await using var host = new PacsHost(new() { ["Settings:Pacs.ReadOnlyMode"] = "true" });
        var response = await host.Client().PostAsJsonAsync("api/app/settings/set-user-preferences", new { useLocalPacs = true });

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        var error = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error");
        Assert.Equal("Pacs:ReadOnlyModeActive", error.GetProperty("code").GetString());
    }
}
