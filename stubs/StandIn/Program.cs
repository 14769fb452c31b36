// Stand-in server for outside services that cannot be had here, on loopback: the DicomAuth token service.
using StandIn;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.MapGet("/health", () => "ok");
DicomAuth.Map(app);
app.Run();
