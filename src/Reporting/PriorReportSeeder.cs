using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Localization;
using Melteria.Pacs.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Melteria.Pacs.Reporting.WopiAbstractions;

namespace Melteria.Pacs.Reporting
{
	/// <summary>
	/// Seeds a new report with the previous study's verified
	/// report as a starting point.
	///
	/// The previous study is located with <see cref="PriorStudyLocator" />,
	/// its latest verified report file is located with
	/// <see cref="VerifiedReportFileLocator" /> and read from storage,
	/// and the copy is stamped with a banner in red.
	/// </summary>
	public class PriorReportSeeder : ITransientDependency
	{
		private const string BannerColor = "C00000";

		private readonly IRepository<Study, Guid> _studyRepository;
		private readonly PriorStudyLocator _priorStudyLocator;
		private readonly VerifiedReportFileLocator _fileLocator;
		private readonly IWopiStorageProvider _storageProvider;
		private readonly IStringLocalizer<PacsResource> _localizer;
		private readonly ILogger<PriorReportSeeder> _logger;

		public PriorReportSeeder(
			IRepository<Study, Guid> studyRepository,
			PriorStudyLocator priorStudyLocator,
			VerifiedReportFileLocator fileLocator,
			IWopiStorageProvider storageProvider,
			IStringLocalizer<PacsResource> localizer,
			ILogger<PriorReportSeeder> logger)
		{
			_studyRepository = studyRepository;
			_priorStudyLocator = priorStudyLocator;
			_fileLocator = fileLocator;
			_storageProvider = storageProvider;
			_localizer = localizer;
			_logger = logger;
		}

		/// <summary>
		/// Writes the seeded report (the prior report plus a red
		/// banner) to <paramref name="destination" />.
		/// Returns false when the study has no prior study with a
		/// verified report, or when seeding fails.
		/// </summary>
		public async Task<bool> TrySeedAsync(string dicomStudyId, string dicomPatientId, Stream destination)
		{
			try
			{
				var current = await _studyRepository.FirstOrDefaultAsync(
					x => x.DicomStudyId == dicomStudyId && x.DicomPatientId == dicomPatientId).ConfigureAwait(false);
				if (current == null)
				{
					return false;
				}

				var prior = await _priorStudyLocator.FindPreviousAsync(current).ConfigureAwait(false);
				if (prior == null)
				{
					return false;
				}

				var blobName = await _fileLocator.FindLatestAsync(prior.DicomStudyId, prior.DicomPatientId).ConfigureAwait(false);
				if (string.IsNullOrWhiteSpace(blobName))
				{
					return false;
				}

				// The prior report is copied into a buffer first because the Open XML SDK needs a
				// seekable, writable stream to add the banner, and the destination receives only
				// the finished copy.
				using var buffer = new MemoryStream();
				using (var source = _storageProvider.GetWopiFile(IdentifierHelper.EncodeIdentifier(blobName)).GetReadStream())
				{
					// A missing or empty stored file means there is nothing to seed from, so the
					// caller falls back to a blank report.
					if (source == null || source.Length == 0)
					{
						return false;
					}

					await source.CopyToAsync(buffer).ConfigureAwait(false);
				}

				AddBanner(buffer);
				buffer.Position = 0;
				await buffer.CopyToAsync(destination).ConfigureAwait(false);

				_logger.LogInformation(
					"Seeded report for study {StudyId} from the verified report of prior study {PriorStudyId}",
					current.Id,
					prior.Id);

				return true;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Failed to seed report for study {DicomStudyId} from a prior report", dicomStudyId);
				return false;
			}
		}

		private void AddBanner(Stream document)
		{
			document.Position = 0;
			// Without a body the document is left unchanged but still counts as seeded.
			using (var wordDoc = WordprocessingDocument.Open(document, true))
			{
				var body = wordDoc.MainDocumentPart?.Document?.Body;
				if (body == null)
				{
					return;
				}

				// Space is preserved so that leading or trailing spaces in the localized banner
				// text are kept.
				var text = new Text(_localizer["Reporting:PriorReportCopyBanner"].Value) { Space = SpaceProcessingModeValues.Preserve };
				var run = new Run(text)
				{
					RunProperties = new RunProperties(
						new Bold(),
						new Color { Val = BannerColor })
				};

				// Inserting at index 0 puts the banner above the prior report's first paragraph.
				body.InsertAt(new Paragraph(run), 0);
				wordDoc.MainDocumentPart.Document.Save();
			}

			// The position is rewound so the caller can copy the buffer from the start.
			document.Position = 0;
		}
	}
}
