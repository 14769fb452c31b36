// Stand-in server for outside services that cannot be had here, on loopback: the DicomAuth token service, the WOPI
// client's discovery, the peer site's report endpoint and the AI report validator.
using StandIn;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.MapGet("/health", () => "ok");
DicomAuth.Map(app);
Reporting.Map(app);
AiValidator.Map(app);
app.Run();
