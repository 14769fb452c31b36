using Melteria.Pacs;
using Volo.Abp;

// Starts the ABP host: modules are added before Build, initialized on the built services and shut
// down on stopping, and authentication runs before authorization.
var builder = WebApplication.CreateBuilder(args);
var abpApplication = await builder.Services.AddApplicationAsync<PacsHttpApiHostModule>();

var app = builder.Build();
await abpApplication.InitializeAsync(app.Services);
app.Lifetime.ApplicationStopping.Register(() => abpApplication.ShutdownAsync().GetAwaiter().GetResult());
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
await app.RunAsync();

public partial class Program
{
}
