// Replacement for the O2S PDF4NET library (outside code, not shipped here): drawing on a page and
// loading an existing PDF file, over PDFsharp.
using System;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace O2S.Components.PDF4NET.Graphics
{
    public enum PDFKeepAspectRatio
    {
        None,
        Best,
        Width,
        Height
    }

    public class PDFFormXObject
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class PDFCanvas
    {
        private readonly PdfPage page;

        internal PDFCanvas(PdfPage page)
        {
            this.page = page;
        }

        // Draws the image in the box whose top-left corner is at (x, y), in points from the page's
        // top-left corner, keeping its proportions as keepAspectRatio asks.
        public void DrawImage(string fileName, double x, double y, double width, double height, double rotation, PDFKeepAspectRatio keepAspectRatio)
        {
            using (var image = System.Drawing.Image.FromFile(fileName))
                DrawImage(image, x, y, width, height, rotation, keepAspectRatio);
        }

        public void DrawImage(System.Drawing.Image image, double x, double y, double width, double height, double rotation, PDFKeepAspectRatio keepAspectRatio)
        {
            var png = new MemoryStream();
            image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            png.Position = 0;
            double scaleX = width / image.Width, scaleY = height / image.Height;
            if (keepAspectRatio == PDFKeepAspectRatio.Best)
                scaleX = scaleY = Math.Min(scaleX, scaleY);
            else if (keepAspectRatio == PDFKeepAspectRatio.Width)
                scaleY = scaleX;
            else if (keepAspectRatio == PDFKeepAspectRatio.Height)
                scaleX = scaleY;
            using (var gfx = XGraphics.FromPdfPage(page))
            using (var ximage = XImage.FromStream(png))
            {
                gfx.RotateAtTransform(rotation, new XPoint(x, y));
                gfx.DrawImage(ximage, x, y, image.Width * scaleX, image.Height * scaleY);
            }
        }
    }

    // PDFsharp needs fonts from the system on Linux: every family is drawn with DejaVu Sans.
    internal class SystemFontResolver : IFontResolver
    {
        private const string FontFile = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            return new FontResolverInfo("DejaVuSans");
        }

        public byte[] GetFont(string faceName)
        {
            return File.ReadAllBytes(FontFile);
        }
    }
}

namespace O2S.Components.PDF4NET.PDFFile
{
    using O2S.Components.PDF4NET;

    public class PDFFile
    {
        private readonly PdfDocument pdf;

        private PDFFile(PdfDocument pdf)
        {
            this.pdf = pdf;
        }

        public static PDFFile FromFile(string fileName)
        {
            return new PDFFile(PdfReader.Open(fileName, PdfDocumentOpenMode.Import));
        }

        public int PagesCount
        {
            get { return pdf.PageCount; }
        }

        public PDFDocumentInformation DocumentInformation
        {
            get { return new PDFDocumentInformation { Title = pdf.Info.Title, Subject = pdf.Info.Subject, Author = pdf.Info.Author, Creator = pdf.Info.Creator, Producer = pdf.Info.Producer }; }
        }

        // One page of the file, ready to be inserted into a PDFDocument.
        public PDFPage ExtractPage(int index)
        {
            if (index < 0 || index >= pdf.PageCount)
                throw new ArgumentOutOfRangeException(nameof(index), index, "The file has no page at this index.");
            return new PDFPage(pdf.Pages[index]);
        }

        public void Close()
        {
            pdf.Close();
        }
    }
}
