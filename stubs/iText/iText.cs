// Stand-in for iText 7 (not served here): only the calls Models/ImageConverter.cs ApplyOverlayToPdf makes.
// It hands the work on to PDFsharp 6: each AddImageFittedIntoRectangle draws the image on the page, and
// closing (disposing) the document writes the PDF to the writer's path.
using System;
using System.IO;
using PdfSharp.Drawing;

namespace iText.Kernel.Pdf
{
    public class PdfWriter : IDisposable
    {
        internal string Path { get; }

        public PdfWriter(string filename) => Path = filename;

        public void Dispose() { }
    }

    public class PdfDocument : IDisposable
    {
        private readonly PdfWriter _writer;
        private readonly PdfSharp.Pdf.PdfDocument _document = new();
        private bool _closed;

        public PdfDocument(PdfWriter writer) => _writer = writer;

        public PdfPage AddNewPage(iText.Kernel.Geom.PageSize pageSize)
        {
            var page = _document.AddPage();
            page.Width = XUnit.FromPoint(pageSize.GetWidth());
            page.Height = XUnit.FromPoint(pageSize.GetHeight());
            return new PdfPage(page);
        }

        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            _document.Save(_writer.Path);
            _document.Dispose();
        }
    }

    public class PdfPage
    {
        internal PdfSharp.Pdf.PdfPage Page { get; }

        internal PdfPage(PdfSharp.Pdf.PdfPage page) => Page = page;
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    public class PdfCanvas
    {
        private readonly iText.Kernel.Pdf.PdfPage _page;

        public PdfCanvas(iText.Kernel.Pdf.PdfPage page) => _page = page;

        // iText measures from the bottom-left corner of the page, PDFsharp from the top-left.
        public PdfCanvas AddImageFittedIntoRectangle(iText.IO.Image.ImageData image, iText.Kernel.Geom.Rectangle rect, bool asInline)
        {
            var pageHeight = _page.Page.Height.Point;
            using var gfx = XGraphics.FromPdfPage(_page.Page);
            using var xImage = XImage.FromStream(new MemoryStream(image.Bytes));
            gfx.DrawImage(xImage, rect.GetX(), pageHeight - rect.GetY() - rect.GetHeight(), rect.GetWidth(), rect.GetHeight());
            return this;
        }
    }
}

namespace iText.Kernel.Geom
{
    public class PageSize
    {
        private readonly float _width, _height;

        public PageSize(float width, float height) { _width = width; _height = height; }

        public float GetWidth() => _width;
        public float GetHeight() => _height;
    }

    public class Rectangle
    {
        private readonly float _x, _y, _width, _height;

        public Rectangle(float x, float y, float width, float height) { _x = x; _y = y; _width = width; _height = height; }

        public float GetX() => _x;
        public float GetY() => _y;
        public float GetWidth() => _width;
        public float GetHeight() => _height;
    }
}

namespace iText.IO.Image
{
    public class ImageData
    {
        internal byte[] Bytes { get; }

        internal ImageData(byte[] bytes) => Bytes = bytes;
    }

    public static class ImageDataFactory
    {
        // The file is read at once, as iText does, so the caller may delete it before the document is closed.
        public static ImageData Create(string filename) => new(File.ReadAllBytes(filename));
    }
}
