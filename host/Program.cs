using Melteria.Pacs;
using Volo.Abp;

var builder = WebApplication.CreateBuilder(args);
await builder.Services.AddApplicationAsync<PacsHttpApiHostModule>();

var app = builder.Build();
await app.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>().InitializeAsync(app.Services);
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
await app.RunAsync();

public partial class Program
{
}
