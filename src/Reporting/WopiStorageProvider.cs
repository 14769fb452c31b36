/*
 * Serves WOPI documents as plain files under one root folder, resolved once at start-up. Ids are
 * decoded into relative paths, while names are used as given. Each WopiFile holds only a full path
 * and opens a new stream on every request, which the caller must dispose.
 */
using Melteria.Pacs.Reporting.WopiAbstractions;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Melteria.Pacs.Reporting;

/// <summary>The WOPI documents, as files under <see cref="WopiStorageProviderOptions.RootPath"/> (made when missing).</summary>
public class WopiStorageProvider : IWopiStorageProvider, ISingletonDependency
{
    /// <summary>
    /// The absolute path of the root, fixed for the singleton's lifetime.
    /// </summary>
    private readonly string Root;

    public WopiStorageProvider(IOptions<WopiStorageProviderOptions> options)
    {
        // CreateDirectory does nothing when the folder already exists and returns its info either
        // way.
        Root = Directory.CreateDirectory(options.Value.RootPath).FullName;
    }

    public IWopiFile GetWopiFile(string id) => new WopiFile(Path.Combine(Root, id.DecodeIdentifier()));

    public Task<IWopiFile> GetWopiFileAsync(string name) => Task.FromResult<IWopiFile>(new WopiFile(Path.Combine(Root, name)));

    public async Task<IWopiFile> CreateNewAsync(string name, Stream stream)
    {
        var file = new WopiFile(Path.Combine(Root, name));
        // Creates any subfolders named in name, so a name such as "a/b.docx" works on the first
        // save.
        Directory.CreateDirectory(Path.GetDirectoryName(file.Path)!);
        // File.Create overwrites an existing file of the same name.
        await using (var target = File.Create(file.Path))
        {
            await stream.CopyToAsync(target).ConfigureAwait(false);
        }

        return file;
    }

    private class WopiFile(string path) : IWopiFile
    {
        public string Path { get; } = path;
        public string Extension => System.IO.Path.GetExtension(Path);
        public Task<bool> ExistsAsync() => Task.FromResult(File.Exists(Path));
        /// <summary>
        /// Throws FileNotFoundException when the file is missing; FileShare.ReadWrite lets other
        /// readers and writers open the file at the same time.
        /// </summary>
        public Task<Stream> GetFileStreamAsync() => Task.FromResult<Stream>(File.Open(Path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
        public Stream GetReadStream() => File.Open(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }
}
