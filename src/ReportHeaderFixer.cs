using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace Melteria.Pacs
{
	/// <summary>
	/// Fills study placeholders in report headers, copies a header between documents, strips
	/// headers and footers, and supplies the per-tenant header template.
	/// </summary>
	public class ReportHeaderFixer : PacsAppService, IReportHeaderFixer
	{
		public async Task SearchAndReplaceAsync(Stream document, StudyDto studyDto)
		{
			document.Position = 0;
			using (var wordDoc = WordprocessingDocument.Open(document, true))
			{
				string headerText = null;
				foreach (var headerPart in wordDoc.MainDocumentPart.HeaderParts)
				{
					using (StreamReader sr = new StreamReader(headerPart.GetStream()))
					{
						// The header is handled as raw XML text, so a placeholder is only found
						// when Word stored it unbroken inside a single run.
						headerText = await sr.ReadToEndAsync().ConfigureAwait(false);
					}

					// Every public property of StudyDto is a possible placeholder, matched by name
					// without regard to case, such as {{PatientName}}.
					foreach (var property in typeof(StudyDto).GetProperties())
					{
						var value = property.GetValue(studyDto);
						if (value != null)
						{
							// Handle DateTime markers: {{StudyDateTime}}:yyyy-MM-dd|EST}}
							if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
							{
								// Look for format with timezone: {{StudyDateTime}}:yyyy-MM-dd|EST}}
								var patternWithTZ = @"{{" + property.Name + @"}}:([^|]*?)(?:\|([^}]+?))?}}";
								// The formatted forms are replaced before the plain form below,
								// because the plain pattern would otherwise consume the leading
								// {{Name}} of every formatted marker.
								var matchesWithTZ = Regex.Matches(headerText, patternWithTZ, RegexOptions.IgnoreCase);
								
								foreach (Match match in matchesWithTZ)
								{
									// An empty format gives DateTime's default string; a missing
									// zone leaves the time as stored.
									var format = match.Groups[1].Value; // e.g., "yyyy-MM-dd HH:mm"
									var tzOffset = match.Groups[2].Value; // e.g., "EST"
									
									DateTime dateTime = (DateTime)value;
									DateTime convertedDateTime = ConvertToTimezone(dateTime, tzOffset);
									// The format string is used as given; an invalid format throws
									// and stops the whole document.
									string formattedValue = convertedDateTime.ToString(format);
									
									headerText = headerText.Replace(match.Value, formattedValue);
								}
								
								// Also handle plain DateTime format without timezone (default to yyyy-MM-dd)
								var pattern = @"{{" + property.Name + @"}}";
								// Plain markers are replaced with the date only, so
								// {{StudyDateTime}} becomes for example 2024-03-05 without a time.
								headerText = Regex.Replace(headerText, pattern, ((DateTime)value).ToString("yyyy-MM-dd"), RegexOptions.IgnoreCase);
							}
							else
							{
								Regex regex = new Regex(@"{{" + property.Name + @"}}", RegexOptions.IgnoreCase);
								// Values are XML-escaped because they are written straight into
								// the header XML; date values are not escaped because their
								// formats are expected to produce safe characters.
								headerText = regex.Replace(headerText, m => SecurityElement.Escape(value.ToString()));
							}
						}
					}

					// FileMode.Create truncates the part so that shorter replacement text leaves
					// no old bytes at the end.
					using (StreamWriter sw = new StreamWriter(headerPart.GetStream(FileMode.Create)))
					{
						await sw.WriteAsync(headerText).ConfigureAwait(false);
					}
				}
			}

			document.Position = 0;
		}

		public Task AddHeaderFromToAsync(Stream srcStream, Stream dstStream)
		{
			srcStream.Position = 0;
			dstStream.Position = 0;
			// The destination is opened for writing and the source is opened read-only further on.
			using (WordprocessingDocument destinationWordDocument = WordprocessingDocument.Open(dstStream, true))
			{
				MainDocumentPart mainDocumentPart = destinationWordDocument.MainDocumentPart;

				// Remove pre existing header
				mainDocumentPart.DeleteParts(mainDocumentPart.HeaderParts);

				//Create new page header part
				HeaderPart headerPart = mainDocumentPart.AddNewPart<HeaderPart>();
				// The new part's relationship id is kept so every section can point to the one
				// copied header.
				string newHeaderPartId = mainDocumentPart.GetIdOfPart(headerPart);
				using (WordprocessingDocument headerSourceDocument = WordprocessingDocument.Open(srcStream, false))
				{
					// When the source has no header, the destination ends up with an empty header
					// part that every section still references.
					if (headerSourceDocument.MainDocumentPart.HeaderParts.Any())
					{
						// Only the first header of the source is copied, so first-page and
						// even-page variants are dropped.
						var header = headerSourceDocument.MainDocumentPart.HeaderParts.First();

						//Feed the sourceHeaderPart with source document header data
						headerPart.FeedData(header.GetStream());

						// Check each image part in the header part
						foreach (var imagePart in header.ImageParts)
						{
							// Add image part to new header part
							ImagePart newImagePart = headerPart.AddImagePart(imagePart.ContentType);

							//Feed image part stream to new image part
							using (Stream stream = imagePart.GetStream())
								newImagePart.FeedData(stream);

							// Get old/new Ids
							string oldId = header.GetIdOfPart(imagePart);
							// Image relationship ids differ between the two parts, so the copied
							// XML must be rewritten to the new ids or the images would break.
							string newId = headerPart.GetIdOfPart(newImagePart);

							// Update the relationship id for the copied header part
							UpdateHeaderPartRelationships(headerPart, oldId, newId);
						}
					}
				}
				
				//Iterate over section properties elements of document and remove any referenced header parts and add to new header part
				foreach (SectionProperties sectionProperties in mainDocumentPart.Document.Body.Descendants<SectionProperties>())
				{
					// First remove any preexisting 
					sectionProperties.RemoveAllChildren<HeaderReference>();

					// Create header reference
					HeaderReference headerReference = new HeaderReference();
					headerReference.Id = newHeaderPartId;
					// Any first-page or even-page header references are removed, leaving only the
					// default header.
					headerReference.Type = HeaderFooterValues.Default;

					// Add element to section properties
					sectionProperties.PrependChild(headerReference);
				}
				//save
				mainDocumentPart.Document.Save();
			}

			srcStream.Position = 0;
			dstStream.Position = 0;

			return Task.CompletedTask;
		}

		private void UpdateHeaderPartRelationships(HeaderPart headerPart, string oldId, string newId)
		{
			// The cast compares the embed attribute's text with the old relationship id.
			foreach (var blip in headerPart.Header.Descendants<Drawing.Blip>().Where(b => (string)b.Embed == oldId))
			{
				blip.Embed = newId;
			}
		}

		private DateTime ConvertToTimezone(DateTime dateTime, string timezone)
		{
			if (string.IsNullOrWhiteSpace(timezone))
			{
				return dateTime;
			}

			try
			{
				// Assume the stored dateTime is in UTC
				DateTime utcDateTime = dateTime.Kind == DateTimeKind.Utc ? dateTime : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);

				// Get timezone info from a timezone id or abbreviation
				var tzInfo = GetTimeZoneInfo(timezone);
				return TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, tzInfo);
			}
			catch
			{
				// If conversion fails, return original dateTime
				return dateTime;
			}
		}

		private TimeZoneInfo GetTimeZoneInfo(string timezone)
		{
			try
			{
				// Try to find timezone by ID
				return TimeZoneInfo.FindSystemTimeZoneById(timezone);
			}
			catch
			{
				// If not found, map common abbreviations to system timezone ids
				var knownTimezones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
				{
					{ "EST", "Eastern Standard Time" },
					{ "CST", "Central Standard Time" },
					{ "MST", "Mountain Standard Time" },
					{ "PST", "Pacific Standard Time" },
					{ "EDT", "Eastern Standard Time" },
					{ "CDT", "Central Standard Time" },
					{ "MDT", "Mountain Standard Time" },
					{ "PDT", "Pacific Standard Time" },
					{ "GMT", "GMT Standard Time" },
					{ "UTC", "UTC" }
				};

				if (knownTimezones.TryGetValue(timezone, out string systemTimezoneId))
				{
					return TimeZoneInfo.FindSystemTimeZoneById(systemTimezoneId);
				}

				// Default to UTC if no match found
				return TimeZoneInfo.Utc;
			}
		}

		public Task RemoveHeadersAsync(Stream stream)
		{
			stream.Position = 0;
			using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(stream, true))
			{
				// Remove all header parts from the document.
				wordDoc.MainDocumentPart.DeleteParts(wordDoc.MainDocumentPart.HeaderParts);

				// Remove all footer parts from the document.
				wordDoc.MainDocumentPart.DeleteParts(wordDoc.MainDocumentPart.FooterParts);

				// Remove section header/footer references in the main document part.
				foreach (var sectionProps in wordDoc.MainDocumentPart.Document.Descendants<SectionProperties>())
				{
					sectionProps.RemoveAllChildren<HeaderReference>();
					sectionProps.RemoveAllChildren<FooterReference>();
				}

				// Save changes to the main document part.
				wordDoc.MainDocumentPart.Document.Save();

				// Remove all section header references in footer parts.
				foreach (var footerPart in wordDoc.MainDocumentPart.FooterParts)
				{
					foreach (var sectionProps in footerPart.Footer.Descendants<SectionProperties>())
					{
						sectionProps.RemoveAllChildren<HeaderReference>();
					}
					footerPart.Footer.Save();
				}

				// Remove all header references in paragraph-level section properties.
				foreach (var paragraph in wordDoc.MainDocumentPart.Document.Descendants<Paragraph>())
				{
					var paragraphProps = paragraph.Elements<ParagraphProperties>().FirstOrDefault();
					var sectionProps = paragraphProps?.Elements<SectionProperties>().FirstOrDefault();
					sectionProps?.RemoveAllChildren<HeaderReference>();
				}
			}

			stream.Position = 0;
			return Task.CompletedTask;
		}

		public Task<NonTimeoutMemoryStream> GetHeaderTemaplateStreamAsync()
		{
			var configuration = LazyServiceProvider.GetRequiredService<IConfiguration>();
			var reportTemplatePath = configuration.GetSection("Reporting").GetValue<string>("TemplateDirectory");
			var masterHeaderTemplatePath = configuration.GetSection("Reporting").GetValue<string>("MasterHeaderTemplate");
			// Each tenant gets its own template folder; requests without a tenant share the "host"
			// folder.
			string tenant = CurrentTenant.IsAvailable ? CurrentTenant.Id.ToString() : "host";
			var fileStorage = $"{reportTemplatePath}{Path.DirectorySeparatorChar}Header{Path.DirectorySeparatorChar}{tenant}";

			fileStorage = $"{fileStorage}{Path.DirectorySeparatorChar}HeaderTemplate";
			if (!Directory.Exists(fileStorage))
			{
				Directory.CreateDirectory(fileStorage);
			}

			fileStorage = $"{fileStorage}{Path.DirectorySeparatorChar}headertemplate.docx";
			if (!File.Exists(fileStorage))
			{
				// The first request for a tenant seeds its template from the master copy; after
				// that the tenant's own file is used and never overwritten here.
				File.Copy(masterHeaderTemplatePath, fileStorage, true);
			}

			var headerTemplateStream = new NonTimeoutMemoryStream();
			using (var fileStream = File.OpenRead(fileStorage))
			{
				// The file is copied into memory so the caller can edit the stream without holding
				// the file open.
				fileStream.CopyTo(headerTemplateStream);
			}

			return Task.FromResult(headerTemplateStream);
		}
	}
}
