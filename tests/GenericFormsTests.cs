/*
 * Checks GenericForm.PopulateForm, which fills a PDF4NET template from form XML and returns a new
 * document, by saving the result and reading it back with PDFsharp to inspect pages and AcroForm
 * fields. Fill shares the common steps: it loads the XML and passes the document element as the
 * node to fill. It also passes an identity function, an answers map holding a signature, a no-op
 * callback and the flatten flag. In the form XML, each section's pdftype selects template pages
 * and each question's pdf attribute names a field, optionally after a prefix such as CAPS. The
 * last test draws a signature string onto a SignatureControl bitmap directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using GenericFormsDLL;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.PDFFile;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Tests
{
    public class GenericFormsTests
    {
        /// <summary>
        /// The template is read from data/form_template.pdf beside the test assembly, so it must be
        /// copied to the output folder.
        /// </summary>
        public static readonly string Template = Path.Combine(Path.GetDirectoryName(typeof(GenericFormsTests).Assembly.Location), "data", "form_template.pdf");

        // Fills the template from the form XML as the service does, saves it and opens the result with PDFsharp.
        static PdfDocument Fill(string formXml, bool flatten = false)
        {
            string file = Path.Combine(Support.NewFolder(), "form.pdf");
            var doc = new XmlDocument();
            doc.LoadXml(formXml);
            // The signature answer is made of semicolon-separated segments, each four
            // comma-separated numbers, the same form SignatureControl is given in the last test.
            var answers = new Dictionary<string, string> { { "signature", "10,10,60,40;10,40,60,10" } };
            PDFFile template = PDFFile.FromFile(Template);
            PDFDocument result = new GenericForm().PopulateForm(doc, doc.DocumentElement, template, d => d, ref answers, args => { }, flatten);
            // The template is closed once PopulateForm has returned and before the result is
            // saved.
            template.Close();
            result.Save(file);
            // Import mode opens the saved file for reading, so the assertions see what actually
            // reached disk.
            return PdfReader.Open(file, PdfDocumentOpenMode.Import);
        }

        static string Text(PdfDocument pdf, string name)
        {
            // Throws if the named field is absent (null) or is not a text field, so a wrong name
            // fails here.
            return ((PdfTextField)pdf.AcroForm.Fields[name]).Text;
        }

        [Fact]
        public void PopulateFormWritesTextAndCheckBoxAnswers()
        {
            var pdf = Fill("<form><section pdftype='NEWPAGE_1'>" +
                "<question text='Name' pdf='CAPS;name' answer='bob smith' type='textbox'/>" +
                "<question text='Agreed' pdf='agree' answer='Y' type='checkbox'/></section></form>");

            Assert.Equal(1, pdf.PageCount);
            // The CAPS prefix before the semicolon upper-cases the answer written to the name
            // field.
            Assert.Equal("BOB SMITH", Text(pdf, "name"));
            // A checkbox answer of Y leaves the box checked.
            Assert.True(((PdfCheckBoxField)pdf.AcroForm.Fields["agree"]).Checked);
        }

        [Fact]
        public void RepeatedSectionsAddACopyOfThePageWhenItsRowsAreFull()
        {
            // Five sections, each asking for a new first page and row 1 of the item field,
            // answered part 1 to part 5.
            string sections = string.Concat(Enumerable.Range(1, 5).Select(i =>
                "<section pdftype='NEWFIRSTPAGE;NEWROW_1'><question text='Item' pdf='item' answer='part " + i + "' type='textbox'/></section>"));

            var pdf = Fill("<form>" + sections + "</form>");

            // two rows a page: sections 1-2, 3-4 and 5
            Assert.Equal(3, pdf.PageCount);
            // Field names on the page copies end in #item rather than equalling it, and empty /V
            // values from unused rows are dropped before the values are compared in page order.
            var values = pdf.Pages.Cast<PdfPage>().SelectMany(p => p.Annotations.Cast<PdfSharp.Pdf.Annotations.PdfAnnotation>())
                .Where(a => a.Elements.GetString("/T").EndsWith("#item")).Select(a => a.Elements.GetString("/V")).Where(v => v != "").ToList();
            Assert.Equal(new[] { "part 1", "part 2", "part 3", "part 4", "part 5" }, values);
        }

        [Fact]
        public void MissingFieldsAreSkippedAndEmptyAnswersWriteASpace()
        {
            var pdf = Fill("<form><section pdftype=''>" +
                "<question text='Unknown' pdf='nosuchfield' answer='lost' type='textbox'/>" +
                "<question text='Name' pdf='name' answer='' type='textbox'/>" +
                "<question text='Total' pdf='total' answer='5' type='textbox'/></section></form>");

            // An empty answer is written as a single space.
            Assert.Equal(" ", Text(pdf, "name"));
            // A pdf name with no matching field on the template is skipped without a field being
            // added.
            Assert.Null(pdf.AcroForm.Fields["nosuchfield"]);
            // "total" is on the template's second page, which the form never took
            Assert.Null(pdf.AcroForm.Fields["total"]);
        }

        [Fact]
        public void DatesAreWrittenWithTheirTimeAndIgnoredAnswersAreNotWritten()
        {
            var pdf = Fill("<form><section pdftype='NEWPAGE_1'><question text='When' pdf='name' answer='2026-12-13 10:30:00' type='datetime'/></section>" +
                "<section pdftype='NEWPAGE_2'><question text='Total' pdf='total' answer='**IGNORE**' type='textbox'/></section></form>");

            // The datetime answer is written day first with hours and minutes, its seconds
            // dropped.
            Assert.Equal("13/12/2026 10:30", Text(pdf, "name"));
            // The **IGNORE** answer writes nothing, so total keeps the template's empty value.
            Assert.Equal("", Text(pdf, "total"));
        }

        [Fact]
        public void OneGenericFormFillsTwoFormsWithoutLogsAndWithoutASignatureAnswer()
        {
            // Deleted first so the checks at the end show these two runs wrote neither log file.
            foreach (var log in new[] { "C:/gf_errors.txt", "C:/genericformslog.txt" })
                File.Delete(log);
            var doc = new XmlDocument();
            doc.LoadXml("<form><section pdftype='NEWPAGE_1'><question text='Name' pdf='name' answer='Ann' type='textbox'/></section></form>");
            // An empty answers map, so there is no signature entry for PopulateForm to use.
            var answers = new Dictionary<string, string>();
            PDFFile template = PDFFile.FromFile(Template);
            var form = new GenericForm();

            form.PopulateForm(doc, doc.DocumentElement, template, d => d, ref answers, args => { }, false);
            // The same GenericForm and template serve a second fill, whose result must hold
            // exactly one page rather than pages carried over from the first.
            PDFDocument second = form.PopulateForm(doc, doc.DocumentElement, template, d => d, ref answers, args => { }, false);
            template.Close();

            Assert.Equal(1, second.Pages.Count);
            Assert.False(File.Exists("C:/gf_errors.txt"));
            Assert.False(File.Exists("C:/genericformslog.txt"));
        }

        [Fact]
        public void FlattenedFormKeepsNoFields()
        {
            var pdf = Fill("<form><section pdftype='NEWPAGE_2'><question text='Total' pdf='total' answer='5' type='textbox'/></section></form>", true);

            Assert.Equal(1, pdf.PageCount);
            // With flatten set, the saved document has no /AcroForm entry in its catalog and no
            // annotations on its only page.
            Assert.Null(pdf.Internals.Catalog.Elements["/AcroForm"]);
            Assert.Empty(pdf.Pages[0].Annotations);
        }

        [Fact]
        public void SignatureControlDrawsTheSignatureLines()
        {
            // A 50 by 20 image with one segment from (5,10) to (45,10).
            var sc = new SignatureControl(50, 20, "5,10,45,10;");

            Assert.Equal(50, sc.image.Width);
            Assert.Equal(20, sc.image.Height);
            // Pixel (25,10) lies on the drawn line and must be black; (25,2) lies off it.
            Assert.Equal(System.Drawing.Color.Black.ToArgb(), sc.image.GetPixel(25, 10).ToArgb());
            Assert.NotEqual(System.Drawing.Color.Black.ToArgb(), sc.image.GetPixel(25, 2).ToArgb());
        }
    }
}
