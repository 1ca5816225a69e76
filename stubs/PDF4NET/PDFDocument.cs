// Replacement for the O2S PDF4NET library (outside code, not shipped here): the types and members
// that GenericFormsDLL and sysaNor call, doing the work with PDFsharp. A PDFDocument is a PDFsharp
// document; its form fields are the widget annotations of its pages, and saving writes them back
// as the document's AcroForm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using O2S.Components.PDF4NET.Forms;

namespace O2S.Components.PDF4NET
{
    public class PDFDocument
    {
        internal readonly PdfDocument pdf = new PdfDocument();
        private bool flattened;

        static PDFDocument()
        {
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new Graphics.SystemFontResolver();
        }

        public PDFDocument()
        {
            Pages = new PDFPageCollection(pdf);
            Form = new PDFForm(this);
        }

        public PDFPageCollection Pages { get; }

        public PDFForm Form { get; }

        public PDFDocumentInformation DocumentInformation { get; set; } = new PDFDocumentInformation();

        public void Save(string fileName)
        {
            pdf.Info.Title = DocumentInformation.Title ?? "";
            pdf.Info.Subject = DocumentInformation.Subject ?? "";
            pdf.Info.Author = DocumentInformation.Author ?? "";
            pdf.Info.Creator = DocumentInformation.Creator ?? "";
            if (DocumentInformation.CreationDate != DateTime.MinValue)
                pdf.Info.CreationDate = DocumentInformation.CreationDate;
            if (!flattened)
                Form.WriteAcroForm();
            pdf.Save(fileName);
        }

        internal void MarkFlattened()
        {
            flattened = true;
            pdf.Internals.Catalog.Elements.Remove("/AcroForm");
        }
    }

    public class PDFDocumentInformation
    {
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Author { get; set; }
        public string Creator { get; set; }
        public string Producer { get; set; }
        public DateTime CreationDate { get; set; }

        public override string ToString()
        {
            return Title;
        }
    }

    public class PDFPageCollection : IEnumerable<PDFPage>
    {
        private readonly PdfDocument pdf;

        internal PDFPageCollection(PdfDocument pdf)
        {
            this.pdf = pdf;
        }

        public int Count
        {
            get { return pdf.PageCount; }
        }

        public PDFPage this[int index]
        {
            get { return new PDFPage(pdf.Pages[index]); }
        }

        // Copies the page, with its form fields, into this document at index (0 to Count).
        public void Insert(int index, PDFPage page)
        {
            if (index < 0 || index > pdf.PageCount)
                throw new ArgumentOutOfRangeException(nameof(index), index, "The page index is outside the document's pages.");
            pdf.InsertPage(index, page.page);
        }

        public IEnumerator<PDFPage> GetEnumerator()
        {
            return pdf.Pages.Cast<PdfPage>().Select(p => new PDFPage(p)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PDFPage
    {
        internal readonly PdfPage page;

        internal PDFPage(PdfPage page)
        {
            this.page = page;
        }

        public Graphics.PDFCanvas Canvas
        {
            get { return new Graphics.PDFCanvas(page); }
        }
    }
}
