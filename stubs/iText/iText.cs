// Stand-in for the iText packages (not served): the PDF members the report composer calls, handing on to PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;

namespace iText.IO.Image
{
    public class ImageData
    {
        internal ImageData(byte[] bytes)
        {
            Image = XImage.FromStream(new MemoryStream(bytes));
        }

        internal XImage Image { get; }

        public float GetWidth() => (float)Image.PointWidth;

        public float GetHeight() => (float)Image.PointHeight;
    }

    public static class ImageDataFactory
    {
        public static ImageData Create(byte[] bytes) => new(bytes);
    }
}

namespace iText.Kernel.Geom
{
    /// <summary>A rectangle in PDF points, from the bottom left corner.</summary>
    public class Rectangle(float x, float y, float width, float height)
    {
        public float GetX() => x;
        public float GetY() => y;
        public float GetWidth() => width;
        public float GetHeight() => height;
    }

    public class PageSize(float width, float height) : Rectangle(0, 0, width, height);
}

namespace iText.Kernel.Pdf
{
    public class PdfWriter(Stream stream) : IDisposable
    {
        private bool _closeStream = true;

        internal Stream Stream { get; } = stream;

        public void SetCloseStream(bool closeStream) => _closeStream = closeStream;

        public void Dispose()
        {
            if (_closeStream)
            {
                Stream.Dispose();
            }
        }
    }

    public class PdfReader(Stream stream) : IDisposable
    {
        internal Stream Stream { get; } = stream;

        public void Dispose() => Stream.Dispose();
    }

    public class PdfPage
    {
        internal PdfPage(PdfSharp.Pdf.PdfPage page) => Page = page;

        internal PdfSharp.Pdf.PdfPage Page { get; }
    }

    /// <summary>A document written to a <see cref="PdfWriter"/> when disposed, or read from a <see cref="PdfReader"/>.</summary>
    public class PdfDocument : IDisposable
    {
        private readonly PdfWriter? _writer;

        public PdfDocument(PdfWriter writer)
        {
            _writer = writer;
            Document = new PdfSharp.Pdf.PdfDocument();
        }

        public PdfDocument(PdfReader reader)
        {
            Document = PdfSharp.Pdf.IO.PdfReader.Open(reader.Stream, PdfDocumentOpenMode.Import);
        }

        internal PdfSharp.Pdf.PdfDocument Document { get; }

        public PdfPage AddNewPage(Geom.PageSize pageSize)
        {
            var page = Document.AddPage();
            page.Width = XUnit.FromPoint(pageSize.GetWidth());
            page.Height = XUnit.FromPoint(pageSize.GetHeight());
            return new PdfPage(page);
        }

        public int GetNumberOfPages() => Document.PageCount;

        public void Dispose()
        {
            if (_writer != null)
            {
                Document.Save(_writer.Stream, false);
                _writer.Dispose();
            }

            Document.Dispose();
        }
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    public class PdfCanvas(PdfPage page)
    {
        /// <summary>Draws the image scaled to fit the rectangle, keeping its proportions.</summary>
        public PdfCanvas AddImageFittedIntoRectangle(iText.IO.Image.ImageData image, iText.Kernel.Geom.Rectangle rect, bool asInline)
        {
            // asInline is ignored: PDFsharp always draws the image as an XObject, where iText
            // embeds it inline when asked.
            var scale = Math.Min(rect.GetWidth() / image.GetWidth(), rect.GetHeight() / image.GetHeight());
            var width = image.GetWidth() * scale;
            var height = image.GetHeight() * scale;
            using var graphics = XGraphics.FromPdfPage(page.Page);
            graphics.DrawImage(image.Image, rect.GetX(), page.Page.Height.Point - rect.GetY() - height, width, height);
            return this;
        }
    }
}

namespace iText.Kernel.Utils
{
    using iText.Kernel.Pdf;

    public class PdfMerger(PdfDocument destination)
    {
        /// <summary>Appends the pages fromPage to toPage (from 1) of the document.</summary>
        public PdfMerger Merge(PdfDocument from, int fromPage, int toPage)
        {
            for (var number = fromPage; number <= toPage; number++)
            {
                destination.Document.AddPage(from.Document.Pages[number - 1]);
            }

            return this;
        }
    }
}
