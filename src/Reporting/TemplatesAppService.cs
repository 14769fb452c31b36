/*
 * Serves report templates kept on the server's file system in two trees under the configured
 * Reporting:TemplateDirectory: a per-user tree at User/{tenant id or host}/{user id}/ and a
 * per-tenant tree at Instituation/{tenant id or host}/. Callers pass full paths taken from earlier
 * listings, and each method checks them with the IsSubPathOf extension against one of the two
 * roots computed for the current tenant and user. Listing and upload methods fall back to the root
 * when given a path outside it, while read, delete and rename throw BusinessException instead.
 * Methods that change files first await CheckReadOnlyModeAsync, so nothing is written or removed
 * before that check passes.
 */
using Melteria.Pacs.Permissions;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Content;
using Volo.Abp.Security.Encryption;

namespace Melteria.Pacs.Reporting
{
    public class TemplatesAppService : PacsAppService, ITemplatesAppService
    {
        /// <summary>
        /// Both roots are fixed at construction from configuration. The tenant and user parts are
        /// appended on each call by the two private path helpers.
        /// </summary>
        private readonly string UserTemplatesBasePath;
        private readonly string InstitutionTemplatesBasePath;
        public TemplatesAppService(IConfiguration configuration)
        {
            var templateBasePath = configuration.GetSection("Reporting").GetValue<string>("TemplateDirectory");
            // Example: with TemplateDirectory "/data/templates" the two roots are
            // "/data/templates/User" and "/data/templates/Instituation", always joined with '/'.
            UserTemplatesBasePath = $"{templateBasePath}{Path.AltDirectorySeparatorChar}User";
            InstitutionTemplatesBasePath = $"{templateBasePath}{Path.AltDirectorySeparatorChar}Instituation";
        }

        /// <summary>
        /// Retrieves the user signature file and returns it as a base64-encoded string.
        /// </summary>
        /// <remarks>This method looks for the signature file in the user's template directory under the
        /// "Signature" subfolder. If the file does not exist, the method returns <c>null</c>. The returned string can
        /// be used for embedding the file in environments that require base64 encoding.</remarks>
        /// <returns>A base64-encoded string representing the user's signature file, or <c>null</c> if the file does not exist.</returns>
        public async Task<string?> GetUserSignatureAsync()
        {
            // The signature location is fixed: a file named sig.docx in the Signature folder of
            // the current user's tree.
            var fileName = "sig.docx";
            // Combine the base path and the subpath to get the full directory path
            string fullPath = Path.Combine(GetUserTemplateBasePath(), "Signature", fileName);

            // A missing signature is a normal outcome here and yields null, whereas
            // GetUserSignatureStreamAsync throws for the same case.
            if (!File.Exists(fullPath))
                return null;

            byte[] fileBytes = await File.ReadAllBytesAsync(fullPath).ConfigureAwait(false);
            return Convert.ToBase64String(fileBytes);
        }
        public async Task<Stream> GetUserSignatureStreamAsync()
        {
            var fileName = "sig.docx";
            // Combine the base path and the subpath to get the full directory path
            string fullPath = Path.Combine(GetUserTemplateBasePath(), "Signature", fileName);

            if (!File.Exists(fullPath))
                throw new FileNotFoundException("User Signature not found");

            // The file is copied into memory so its handle is released before returning; the
            // caller owns the returned stream and must dispose it.
            MemoryStream stream = new MemoryStream();
            using (FileStream filestream = File.OpenRead(fullPath))
            {
                await filestream.CopyToAsync(stream).ConfigureAwait(false);
            }
            // Reset the position so the stream is read from the start
            stream.Position = 0;

            return await Task.FromResult(stream).ConfigureAwait(false);
        }
        /// <summary>
        /// Asynchronously retrieves the content of a template file and returns it as a base64-encoded string.
        /// </summary>
        /// <remarks>This method validates that the specified template file resides within the user's
        /// template directory. If the file is located outside of this directory, the method throws an exception to
        /// prevent unauthorized access.</remarks>
        /// <param name="templateName">The full path to the template file, including its name and extension.</param>
        /// <returns>A base64-encoded string representing the contents of the specified template file.</returns>
        /// <exception cref="BusinessException">Thrown when the specified template path is outside the user's template directory, indicating that access to the
        /// requested directory is not allowed.</exception>
        public async Task<string> GetTemplateContentAsync(string templateName)
        {
            // Returning the content of the template file as a byte array of a subpath
            if (!templateName.IsSubPathOf(GetUserTemplateBasePath()))
            {
                // Reached when templateName, which is a full path and not a bare name, resolves
                // outside the current user's tree once ../ segments are resolved; nothing is read.
                throw new BusinessException("Access to the requested directory is not allowed.");
            }

            // A path that passes the check but names a missing file or a folder makes
            // ReadAllBytesAsync throw.
            byte[] fileBytes = await File.ReadAllBytesAsync(templateName).ConfigureAwait(false);
            return Convert.ToBase64String(fileBytes);
        }
        /// <summary>
        /// Asynchronously retrieves a list of templates, including folders and files, from the specified directory.
        /// </summary>
        /// <remarks>If the specified path does not exist, the method will create the directory before
        /// retrieving the template list. The returned list contains both files and folders sorted by their names, with
        /// folders appearing first.</remarks>
        /// <param name="path">The full path to the directory from which to retrieve the templates. If the path is null or empty, the
        /// default template directory will be used.</param>
        /// <returns>A list of <see cref="TemplateResult"/> objects representing the templates found in the specified directory.
        /// Each object contains information about the type, name, path, and optional content associated with the
        /// template.</returns>
        public async Task<List<TemplateResult>> GetListAsync(string path)
        {
            // If the path is null or empty, return the list of templates from the default directory else check if the path is a subpath of the user template directory
            path = (string.IsNullOrEmpty(path) || path == "./" || !path.IsSubPathOf(GetUserTemplateBasePath())) ? GetUserTemplateBasePath() : path;

            // An out-of-range path was replaced by the user root above rather than refused. The
            // directory is created on first use, so a new user gets an empty list instead of an
            // error.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The Signature folder holding sig.docx is hidden from this listing only; the tenant
            // listing has no such filter. Folders and files are sorted separately, and folders
            // come first.
            var folders = Directory.GetDirectories(path).Select(d => new TemplateResult("folder", Path.GetFileName(d), d)).Where(x => x.Name != "Signature").OrderBy(x => x.Name);
            var files = Directory.GetFiles(path).Select(f => new TemplateResult("file", Path.GetFileName(f), f)).OrderBy(x => x.Name);
            return await Task.FromResult(folders.Concat(files).ToList()).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously replaces the contents of the user's template directory with the institution's predefined
        /// templates.
        /// </summary>
        /// <remarks>This method first checks if the application is in read-only mode using
        /// CheckReadOnlyModeAsync. If the target directory already exists and so does the current tenant's template
        /// path, the target directory is deleted before the contents of the
        /// current tenant's template path are copied recursively to the target directory. After the operation
        /// completes, the method returns a task that can be awaited to ensure the operation has finished.</remarks>
        /// <exception cref="UserFriendlyException">Thrown when the application is in read-only mode.</exception>
        public async Task UseInstituationTemplatesAsync()
        {
            await CheckReadOnlyModeAsync().ConfigureAwait(false);
            // The copy lands in a fixed folder named "Instituation Templates" inside the user's
            // root, so it shows up in GetListAsync.
            var path = Path.Combine(GetUserTemplateBasePath(), $"Instituation Templates");
            // An earlier copy is removed only when the tenant tree exists. If the tenant tree is
            // absent, the old copy stays and CopyDirectory then throws DirectoryNotFoundException.
            // Deleting first also keeps CopyTo, which does not overwrite, from failing on files
            // that are already there.
            if (Directory.Exists(path) && Directory.Exists(GetCurrentTenantTemplatePath()))
            {
                Directory.Delete(path, true);
            }
            CopyDirectory(GetCurrentTenantTemplatePath(), path, true);
        }
        /// <summary>
        /// Asynchronously deletes a file or directory at the specified path, ensuring that the path is valid and
        /// accessible.
        /// </summary>
        /// <remarks>This method validates that the specified path is either a subpath of the user's
        /// template directory or the current tenant's template path. If the path is invalid or access is not allowed,
        /// an exception is thrown. Additionally, if the application is in read-only mode, the method will not proceed
        /// with deletion.</remarks>
        /// <param name="itemPath">The full path to the file or directory to be deleted.  Must not be null or empty.</param>
        /// <exception cref="BusinessException">Thrown when <paramref name="itemPath"/> is invalid or when access to the specified directory is not
        /// allowed.</exception>
        public async Task DeleteTemplateFileOrDirAsync(string itemPath)
        {
            await CheckReadOnlyModeAsync().ConfigureAwait(false);
            // Both roots are accepted, so this one method deletes user and tenant templates alike.
            // A path naming nothing on disk skips both branches below and returns without error.
            if (string.IsNullOrEmpty(itemPath) || (!itemPath.IsSubPathOf(Path.GetFullPath(GetUserTemplateBasePath())) && !itemPath.IsSubPathOf(Path.GetFullPath(GetCurrentTenantTemplatePath()))))
            {
                throw new BusinessException("Access to the requested directory is not allowed.");
            }
            if (File.Exists(itemPath))
            {
                try
                {
                    File.Delete(itemPath);
                }
                catch (Exception ex)
                {
                    // The underlying error text is passed on as the exception message, for example
                    // when the file is in use.
                    throw new BusinessException("An error occurred while deleting the file", message: ex.Message);
                }

            }
            else if (Directory.Exists(itemPath))
            {
                try
                {
                    // Deletion is recursive, so a folder is removed together with all its
                    // contents.
                    Directory.Delete(itemPath, recursive: true);
                }
                catch (Exception ex)
                {
                    throw new BusinessException("An error occurred while deleting the directory", message: ex.Message);
                }
            }
        }

        public async Task DeleteTemplateFileOrDirManyAsync(List<string> itemPaths)
        {
            // Paths are deleted one at a time in list order. The first failure stops the loop, and
            // deletions already done are kept.
            foreach (var item in itemPaths)
            {
                await DeleteTemplateFileOrDirAsync(item).ConfigureAwait(false);
            }

        }
        public Task<string> GetUserTemplatesBasePathAsync()
        {
            // Exposes the computed root so clients can build the full paths the other methods
            // expect.
            return Task.FromResult(GetUserTemplateBasePath());
        }
        public Task<string> GetTenantTemplatesBasePathAsync()
        {
            return Task.FromResult(GetCurrentTenantTemplatePath());
        }

        /// <summary>
        /// Asynchronously renames a template file or directory to a new name, ensuring the operation is performed within
        /// the allowed directories.
        /// </summary>
        /// <remarks>This method checks if both the old and new paths are subpaths of the user's template
        /// directory or the current tenant's template directory. If either path is outside the allowed directories, a
        /// BusinessException is thrown. The method also checks if the application is in read-only mode before
        /// proceeding with the rename operation, which will throw an exception if it is.</remarks>
        /// <exception cref="BusinessException">Thrown when the old or new path is outside the allowed directories, indicating that access to the requested
        /// directory is not permitted.</exception>
        public async Task RenameTemplateFileOrDirAsync(string oldNamePath, string newNamePath)
        {
            await CheckReadOnlyModeAsync().ConfigureAwait(false);
            // Both paths must lie in the same tree. A move from the user tree into the tenant
            // tree, or back, is refused even though each path alone would be allowed.
            if ((oldNamePath.IsSubPathOf(GetUserTemplateBasePath()) && newNamePath.IsSubPathOf(GetUserTemplateBasePath())) ||
                (oldNamePath.IsSubPathOf(GetCurrentTenantTemplatePath()) && newNamePath.IsSubPathOf(GetCurrentTenantTemplatePath())))
            {
                // Directory.Move handles both files and folders. Its exceptions, for an existing
                // target or a missing source, are not wrapped.
                Directory.Move(oldNamePath, newNamePath);
            }
            else
            {
                throw new BusinessException("Access to the requested directory is not allowed.");
            }

        }

        /// <summary>
        /// Asynchronously uploads multiple template files to the specified folder, ensuring that access to the folder is
        /// permitted.
        /// </summary>
        /// <remarks>The method performs several key actions: it checks if the application is in read-only mode, 
        /// verifies that the requested folder path is a subpath of the user's template base path, creates the 
        /// directory if it does not exist, and writes each file to the specified location. If the provided folder
        /// path is not permitted, the user's template base path is used instead.</remarks>
        /// <param name="folderPath">The target folder path where the files will be uploaded. If null or empty, a default folder path is used.</param>
        /// <param name="files">A list of file streams to be uploaded. Each stream must contain valid content.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task UploadUserTemplateAsync(string folderPath, List<RemoteStreamContent> files)
        {
            await CheckReadOnlyModeAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(folderPath) || (folderPath == "./" || !folderPath.IsSubPathOf(GetUserTemplateBasePath())))
            {
                folderPath = GetUserTemplateBasePath();
            }
            // Separators are unified to '/' and a trailing '/' is added, so the file name can be
            // appended by plain concatenation below.
            folderPath = folderPath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).EnsureEndsWith(Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            foreach (var file in files)
            {
                // Path.GetFileName drops any folder part of the client-supplied name, so a name
                // like "../x.docx" is written as x.docx inside folderPath. FileMode.Create
                // replaces an existing file of the same name.
                using (FileStream fs = new FileStream(Path.GetFullPath(folderPath) + Path.GetFileName(file.FileName), FileMode.Create))
                using (file)
                {
                    // The upload content is disposed together with the file stream at the end of
                    // each iteration, whether the copy succeeds or throws.
                    await file.GetStream().CopyToAsync(fs).ConfigureAwait(false);
                    await fs.FlushAsync().ConfigureAwait(false);
                }
            }
        }
        /// <summary>
        /// Checks asynchronously whether a specified signature file exists within the configured template directory.
        /// </summary>
        /// <remarks>This method constructs the file path using the user's template directory and the
        /// 'Signature' subfolder. Ensure that the file name includes the correct extension as specified in the signature
        /// file name settings.</remarks>
        /// <param name="fileName">The name of the signature file to check. This should include the file extension as specified by the
        /// application's signature file naming convention.</param>
        /// <returns>true if the specified signature file exists; otherwise, false.</returns>
        public async Task<bool> IsSignatureFileExistsAsync(string fileName)
        {
            var userBasePath = await GetUserTemplatesBasePathAsync().ConfigureAwait(false);
            var signatureDir = Path.Combine(userBasePath, "Signature");
            var filePath = Path.Combine(signatureDir, fileName);
            // Path.GetFullPath resolves ../ segments, and Path.Combine returns a rooted fileName
            // unchanged, so both kinds of name end up outside Signature and yield false. Example:
            // "../x.docx" resolves into the user root itself.
            if (!Path.GetFullPath(filePath).IsSubPathOf(Path.GetFullPath(signatureDir)))
            {
                return false;
            }
            return File.Exists(filePath);
        }
        /// <summary>
        /// Asynchronously retrieves a list of templates, including folders and files, from the specified directory.
        /// </summary>
        /// <remarks>If the specified directory does not exist, the method will create it before
        /// retrieving the templates. The returned list is sorted by name, with files appearing after
        /// folders.</remarks>
        /// <param name="path">The full path of the directory from which to retrieve the templates. If the path is null or empty, the
        /// method defaults to the tenant's template directory.</param>
        /// <returns>A list of <see cref="TemplateResult"/> objects representing the templates found in the specified directory.
        /// Each result contains information about whether it is a folder or a file, along with its name and path.</returns>
        public async Task<List<TemplateResult>> GetTenantTemplatesListAsync(string path)
        {
            // If the path is null or empty, return the list of templates from the default directory else check if the path is a subpath of the tenant template directory
            path = (string.IsNullOrEmpty(path) || path == "./" || !path.IsSubPathOf(GetCurrentTenantTemplatePath())) ? GetCurrentTenantTemplatePath() : path;

            // As in GetListAsync, a path outside the tenant tree falls back to its root and a
            // missing directory is created. Unlike GetListAsync, no folder is hidden.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            var folders = Directory.GetDirectories(path).Select(d => new TemplateResult("folder", Path.GetFileName(d), d)).OrderBy(x => x.Name);
            var files = Directory.GetFiles(path).Select(f => new TemplateResult("file", Path.GetFileName(f), f)).OrderBy(x => x.Name);

            return await Task.FromResult(folders.Concat(files).ToList()).ConfigureAwait(false);
        }
        /// <summary>
        /// Asynchronously uploads multiple template files to the specified tenant folder.
        /// </summary>
        /// <remarks>The method checks if the folder path is valid and creates the directory if it does
        /// not exist. If the folder path is invalid, it defaults to the current tenant's template path. The method also verifies the read-only mode status
        /// before proceeding with the upload.</remarks>
        /// <param name="folderPath">The target folder path where the files will be uploaded. Must be a valid subpath of the current tenant's template
        /// path. If null or empty, a default path will be used.</param>
        /// <param name="files">A list of <see cref="RemoteStreamContent"/> representing the files to be uploaded. Each file must contain a valid
        /// stream and filename.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task UploadTenantTemplatesAsync(string folderPath, List<RemoteStreamContent> files)
        {
            await CheckReadOnlyModeAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(folderPath) || (folderPath == "./" || !folderPath.IsSubPathOf(GetCurrentTenantTemplatePath())))
            {
                // The tenant root already ends with '/'; only a caller-supplied folder needs one
                // added in the else branch.
                folderPath = GetCurrentTenantTemplatePath();
            }
            else
            {
                folderPath = folderPath.EnsureEndsWith(Path.AltDirectorySeparatorChar);
            }
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            foreach (var file in files)
            {
                // Here folderPath is concatenated as given, without Path.GetFullPath. The name is
                // still reduced with Path.GetFileName, and existing files are overwritten.
                using (FileStream fs = new FileStream(folderPath + Path.GetFileName(file.FileName), FileMode.Create))
                using (file)
                {
                    await file.GetStream().CopyToAsync(fs).ConfigureAwait(false);
                    await fs.FlushAsync().ConfigureAwait(false);
                }
            }
        }
        /// <summary>
        /// Retrieves the file system path to the currently selected tenant's template directory.
        /// </summary>
        /// <remarks>The returned path ends with a directory separator. If no current
        /// tenant is selected, the path will include a 'host' subdirectory.</remarks>
        /// <returns>A string containing the path to the template directory for the current tenant. If the current
        /// tenant is not identified, the path will correspond to the 'host' tenant.</returns>
        private string GetCurrentTenantTemplatePath()
        {
            // The tenant part is the tenant id, or "host" when there is no current tenant.
            // Example: TemplateDirectory "/data/templates" and no tenant give
            // "/data/templates/Instituation/host/".
            var tenantId = this.CurrentTenant.Id.HasValue ? this.CurrentTenant.Id.ToString() : "host";
            return InstitutionTemplatesBasePath.EnsureEndsWith(Path.AltDirectorySeparatorChar) + tenantId.EnsureEndsWith(Path.AltDirectorySeparatorChar);
        }
        /// <summary>
        /// Retrieves the file system path to the user's template directory
        /// </summary>
        /// <remarks>If no tenant is currently selected, the method uses a default path for the 'host'
        /// tenant. The returned path does not guarantee the existence of the directory on the file system.</remarks>
        /// <returns>A string containing the path to the template directory for the current user and tenant.</returns>
        private string GetUserTemplateBasePath()
        {
            var tenantId = this.CurrentTenant.Id.HasValue ? this.CurrentTenant.Id.ToString() : "host";

            // Adds the current user's id below the tenant folder and ends the result with '/'.
            // Example: tenant T and user U give "{TemplateDirectory}/User/T/U/".
            return (UserTemplatesBasePath.EnsureEndsWith(Path.AltDirectorySeparatorChar) + tenantId.EnsureEndsWith(Path.AltDirectorySeparatorChar) + this.CurrentUser.Id.ToString()).EnsureEndsWith(Path.AltDirectorySeparatorChar);
        }
        /// <summary>
        /// Copies the files of a directory to a destination directory, optionally including all subdirectories.
        /// </summary>
        /// <exception cref="DirectoryNotFoundException">Thrown when the source directory does not exist.</exception>
        private static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            var sourceInfo = new DirectoryInfo(sourceDir);
            if (!sourceInfo.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + sourceInfo.FullName);
            }

            // Subdirectories are listed before the destination is created, so a destination placed
            // inside the source is not copied into itself.
            var subDirectories = sourceInfo.GetDirectories();
            Directory.CreateDirectory(destinationDir);

            foreach (var fileInfo in sourceInfo.GetFiles())
            {
                var targetFilePath = Path.Combine(destinationDir, fileInfo.Name);
                // CopyTo does not overwrite, so an existing file of the same name in the
                // destination makes it throw.
                fileInfo.CopyTo(targetFilePath);
            }

            if (recursive)
            {
                foreach (var subDirectory in subDirectories)
                {
                    var targetDirPath = Path.Combine(destinationDir, subDirectory.Name);
                    // Each subfolder is copied under the same name with the same rules.
                    CopyDirectory(subDirectory.FullName, targetDirPath, true);
                }
            }
        }
    }
    /// <summary>
    /// Extension used by the service to test client-supplied paths against its template roots.
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// Determines whether the specified path is located within the specified base directory or any of its
        /// subdirectories.
        /// </summary>
        /// <remarks>This method normalizes both paths before comparison,  ensuring consistent directory
        /// separators. It handles both relative and absolute paths.</remarks>
        /// <param name="path">The file or directory path to evaluate. This can be an absolute or relative path.</param>
        /// <param name="baseDir">The base directory against which to compare the path.  The baseDir must be an absolute directory path.</param>
        /// <returns><see langword="true"/> if the specified path is a subpath of the  <paramref name="baseDir"/>; otherwise, 
        /// <see langword="false"/>.</returns>
        public static bool IsSubPathOf(this string path, string baseDir)
        {
            // Convert both paths to full absolute paths to eliminate any relative 
            // path inconsistencies (e.g., "dir/../subdir").
            var fullPath = Path.GetFullPath(path);
            // GetFullPath resolves relative paths against the process's current directory and
            // collapses ../ segments.
            var fullBaseDir = Path.GetFullPath(baseDir);

            // Normalization: Ensure both paths end with a directory separator
            // This prevents cases where "C:\dir" is incorrectly considered 
            // a subpath of "C:\dir123".
            fullPath = fullPath.EnsureEndsWith(Path.DirectorySeparatorChar);
            fullBaseDir = fullBaseDir.EnsureEndsWith(Path.DirectorySeparatorChar);

            // Use the .NET native 'Uri' object to perform a comparison.
            Uri childUri = new Uri(fullPath, UriKind.Absolute);
            // Example: base "/data/t/User/host/U/" and path "/data/t/User/host/U/../V/a.docx"
            // become "/data/t/User/host/U/" and "/data/t/User/host/V/a.docx/", so the result is
            // false.
            Uri parentUri = new Uri(fullBaseDir, UriKind.Absolute);

            // The IsBaseOf method returns true if the parentUri is a base 
            // of the childUri. This accounts for nested folders.
            return parentUri.IsBaseOf(childUri);
        }
    }
}
