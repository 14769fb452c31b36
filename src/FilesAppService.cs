/*
 * Stores uploaded attachments in a blob container and keeps a Files record holding each blob's
 * path, original name and content type, on top of ABP's CrudAppService for list, get, create and
 * update. Upload and download both pick the container from the "Pacs.StorageProvider" setting at
 * call time, so they must agree on it to reach the same blob. Upload refuses to run in read-only
 * mode, writes the blob, then creates the record through the inherited CreateAsync; DownloadFile
 * loads the record and reads its blob fully into memory. Entity and DTO mapping is written by
 * hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.BlobStoring;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Settings;

namespace Melteria.Pacs
{
    public class FilesAppService : CrudAppService<Files, FilesDto,Guid, GetFilesListDto, CreateUpdateFilesDto>, IFilesAppService
    {
        /// <summary>
        /// Held for the service's lifetime; a container is created per call from the current
        /// storage provider setting.
        /// </summary>
        private readonly IBlobContainerFactory BlobContainerFactory;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="blobContainerFactory"></param>
        public FilesAppService(IRepository<Files,Guid> repository, IBlobContainerFactory blobContainerFactory) : base(repository)
        {
            BlobContainerFactory = blobContainerFactory;
        }

        /// <summary>
        /// check readonly mode
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private async Task CheckReadOnlyModeAsync()
        {
            // The setting defaults to false, so read-only mode is off unless enabled; only Upload
            // calls this check.
            if (await SettingProvider.GetAsync<bool>("Pacs.ReadOnlyMode", false).ConfigureAwait(false))
            {
                throw new BusinessException(code: "Pacs:ReadOnlyModeActive");
            }
        }

        /// <summary>
        /// CreateFilteredQueryAsync
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        protected async override Task<IQueryable<Files>> CreateFilteredQueryAsync(GetFilesListDto input)
        {
            
            // Each filter applies only when its input is set; both date bounds are inclusive, and
            // text filters are case-insensitive substring matches after trimming, so a Code of "
            // AB " matches a stored "xab1".
            return (await base.CreateFilteredQueryAsync(input).ConfigureAwait(false))
                .WhereIf(input.DatetimeFrom.HasValue, x => x.CreationTime >= input.DatetimeFrom)
                .WhereIf(input.DatetimeTo.HasValue, x => x.CreationTime <= input.DatetimeTo)
                .WhereIf(!string.IsNullOrWhiteSpace(input.Description), x => x.Description.ToLower().Trim().Contains(input.Description.ToLower().Trim()))
                .WhereIf(!string.IsNullOrWhiteSpace(input.Code), x => x.Code.ToLower().Trim().Contains(input.Code.ToLower().Trim()))
                .WhereIf(!string.IsNullOrWhiteSpace(input.OriginalName), x => x.OriginalName.ToLower().Trim().Contains(input.OriginalName.ToLower().Trim()))
                .WhereIf(!string.IsNullOrWhiteSpace(input.FilePath), x => x.FilePath.ToLower().Trim().Contains(input.FilePath.ToLower().Trim()));
        }

        /// <summary>
        /// map to entity from create dto.
        /// </summary>
        /// <param name="createInput"></param>
        /// <returns></returns>
        protected override Files MapToEntity(CreateUpdateFilesDto createInput)
        {
            // The id comes from Guid.NewGuid, while Upload names its blob with GuidGenerator, so a
            // record's id and its blob name are different values.
            return new Files(Guid.NewGuid())
            {
                Code = createInput.Code,
                Description = createInput.Description,
                ContentType = createInput.ContentType,
                FilePath = createInput.FilePath,
                OriginalName = createInput.OriginalName
            };
        }

        /// <summary>
        /// map to entity from update dto.
        /// </summary>
        /// <param name="updateInput"></param>
        /// <param name="entity"></param>
        protected override void MapToEntity(CreateUpdateFilesDto updateInput, Files entity)
        {
            // All five fields are overwritten, so a null in the DTO clears the stored value.
            entity.Code = updateInput.Code;
            entity.Description = updateInput.Description;
            entity.OriginalName = updateInput.OriginalName;
            entity.FilePath = updateInput.FilePath;
            entity.ContentType = updateInput.ContentType;
        }

        /// <summary>
        /// mapping to get output dto.
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        protected override FilesDto MapToGetOutputDto(Files entity)
        {
            // Only these fields are copied; any other FilesDto properties keep their defaults.
            return new FilesDto
            {
                Id = entity.Id,
                Code = entity.Code,
                Description = entity.Description,
                ContentType = entity.ContentType,
                FilePath = entity.FilePath,
                OriginalName = entity.OriginalName
            };
        }

        /// <summary>
        /// upload file
        /// </summary>
        /// <param name="streamContent"></param>
        /// <returns></returns>
        public async Task<FileUploadDto> Upload(Volo.Abp.Content.IRemoteStreamContent streamContent)
        {
            await CheckReadOnlyModeAsync().ConfigureAwait(false);
            // The setting value, null included, is passed unchanged to
            // BlobContainerFactory.Create.
            var storageProvider = await SettingProvider.GetOrNullAsync("Pacs.StorageProvider").ConfigureAwait(false);
            var blobContainer = BlobContainerFactory.Create(storageProvider);
            // Each upload gets a fresh Guid name under "Attachements/", so uploads never overwrite
            // each other and the client's file name never enters the path.
            var filename = $"Attachements/{GuidGenerator.Create()}.blob";
			// The blob is saved before the record exists; the record's FilePath then stores this
			// same name, which is how DownloadFile finds the blob.
			await blobContainer.SaveAsync(filename, streamContent.GetStream()).ConfigureAwait(false);

            // After storage saving, we are going to save in the database.
            await CreateAsync(new CreateUpdateFilesDto
            {
                ContentType = streamContent.ContentType,
                FilePath = filename,
                OriginalName = streamContent.FileName
            }).ConfigureAwait(false);

            // Result is always true here, since every failure above surfaces as an exception
            // instead.
            return new FileUploadDto()
            {
                Result = true,
                FileName = filename,
                OriginalName = streamContent.FileName,
                ContentType = streamContent.ContentType
            };
        }

        /// <summary>
        /// download file
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<Tuple<FilesDto, byte[]>> DownloadFile(Guid id)
        {
            // The container follows the current setting, not anything stored on the record.
            var storageProvider = await SettingProvider.GetOrNullAsync("Pacs.StorageProvider").ConfigureAwait(false);
            var blobContainer = BlobContainerFactory.Create(storageProvider);

            // The inherited GetAsync throws for an unknown id before any blob is read.
            var file = await GetAsync(id).ConfigureAwait(false);
            // A null FilePath is passed as an empty name; the using disposes the stream once its
            // bytes are read.
            using var stream = await blobContainer.GetAsync(file.FilePath ?? "").ConfigureAwait(false);
            // The whole blob is buffered in memory and returned alongside the DTO as a tuple.
            var bytes = await stream.GetAllBytesAsync().ConfigureAwait(false);
            return new Tuple<FilesDto, byte[]>(file, bytes);
        }

	}
}
