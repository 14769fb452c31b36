// Stand-in server for outside services that cannot be had here, on loopback: the DicomAuth token service, the WOPI
// client's discovery and the peer site's report endpoint.
using StandIn;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.MapGet("/health", () => "ok");
DicomAuth.Map(app);
Reporting.Map(app);
app.Run();
