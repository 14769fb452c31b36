// Stand-in for the Gotenberg.Sharp.API.Client package (not served): its options, registration and Office to PDF conversion,
// done here by LibreOffice (soffice, headless) instead of a Gotenberg server.
using Gotenberg.Sharp.API.Client;

namespace Gotenberg.Sharp.API.Client.Domain.Settings
{
    public class GotenbergSharpClientOptions
    {
        public Uri? ServiceUrl { get; set; }
        public TimeSpan TimeOut { get; set; } = TimeSpan.FromMinutes(3);
    }
}

namespace Gotenberg.Sharp.API.Client
{
    using System.Diagnostics;

    public class GotenbergSharpClient
    {
        /// <summary>Converts an Office document (its extension tells the format) to PDF.</summary>
        public async Task<Stream> ConvertOfficeToPdfAsync(Stream document, string fileName, CancellationToken cancellationToken = default)
        {
            // Conversion runs LibreOffice on this machine, and ServiceUrl and TimeOut are never
            // read here, whereas the library sends the document over HTTP to the Gotenberg server
            // at ServiceUrl.
            var folder = Directory.CreateTempSubdirectory("melteria-office-");
            try
            {
                var input = Path.Combine(folder.FullName, "document" + Path.GetExtension(fileName));
                await using (var file = File.Create(input))
                {
                    await document.CopyToAsync(file, cancellationToken);
                }

                // A profile of its own lets conversions run side by side.
                var start = new ProcessStartInfo("soffice",
                    ["-env:UserInstallation=file://" + Path.Combine(folder.FullName, "profile"), "--headless", "--convert-to", "pdf", "--outdir", folder.FullName, input])
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using var process = Process.Start(start)!;
                var error = process.StandardError.ReadToEndAsync(cancellationToken);
                await process.StandardOutput.ReadToEndAsync(cancellationToken);
                await process.WaitForExitAsync(cancellationToken);
                var output = Path.ChangeExtension(input, ".pdf");
                if (process.ExitCode != 0 || !File.Exists(output))
                {
                    throw new InvalidOperationException($"The conversion of {fileName} to PDF failed: {await error}");
                }

                return new MemoryStream(await File.ReadAllBytesAsync(output, cancellationToken));
            }
            finally
            {
                folder.Delete(true);
            }
        }
    }
}

namespace Gotenberg.Sharp.API.Client.Extensions
{
    using Microsoft.Extensions.DependencyInjection;

    public static class GotenbergServiceCollectionExtensions
    {
        public static IServiceCollection AddGotenbergSharpClient(this IServiceCollection services) =>
            services.AddTransient<GotenbergSharpClient>();
    }
}
