// Stand-ins for the WOPI client (an online office editor, not had here) and for the peer site: the editor's discovery
// XML at /hosting/discovery, and the peer site's internal report-docx endpoint, which keeps the reports put to it.
using System.Collections.Concurrent;

namespace StandIn;

public static class Reporting
{
    private static readonly ConcurrentDictionary<string, byte[]> PeerReports = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/hosting/discovery", (HttpRequest request) =>
        {
            var editor = $"{request.Scheme}://{request.Host}/browser/editor.html?";
            var xml = $"""
                <?xml version="1.0" encoding="utf-8"?>
                <wopi-discovery>
                  <net-zone name="external-http">
                    <app name="writer" favIconUrl="{request.Scheme}://{request.Host}/browser/images/x-office-document.svg">
                      <action name="view" ext="docx" urlsrc="{editor}&lt;ui=UI_LLCC&amp;&gt;"/>
                      <action name="edit" ext="docx" urlsrc="{editor}&lt;ui=UI_LLCC&amp;&gt;&lt;rs=DC_LLCC&amp;&gt;"/>
                    </app>
                  </net-zone>
                </wopi-discovery>
                """;
            return Results.Content(xml, "text/xml");
        });

        var route = "/api/internal/pacs/report-docx/{studyIdentifier}/{patientIdentifier}";
        app.MapGet(route, (HttpRequest request, string studyIdentifier, string patientIdentifier) =>
            !Authorized(app, request) ? Results.Unauthorized()
            : PeerReports.TryGetValue(studyIdentifier + "/" + patientIdentifier, out var docx)
                ? Results.File(docx, "application/vnd.openxmlformats-officedocument.wordprocessingml.document")
                : Results.NotFound());
        app.MapPut(route, async (HttpRequest request, string studyIdentifier, string patientIdentifier) =>
        {
            if (!Authorized(app, request)) return Results.Unauthorized();
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            PeerReports[studyIdentifier + "/" + patientIdentifier] = buffer.ToArray();
            return Results.NoContent();
        });
    }

    private static bool Authorized(WebApplication app, HttpRequest request) =>
        request.Headers["X-Internal-Api-Key"] == app.Configuration["PeerSite:ApiKey"];
}
