// Replacement for the O2S PDF4NET library (outside code, not shipped here): the form-field types
// that GenericFormsDLL and sysaNor call. A field is the field dictionary behind one or more widget
// annotations of the document's pages.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using O2S.Components.PDF4NET.Graphics;

namespace O2S.Components.PDF4NET.Forms
{
    public class PDFForm
    {
        private readonly PDFDocument document;

        internal PDFForm(PDFDocument document)
        {
            this.document = document;
        }

        public PDFFieldCollection Fields
        {
            get { return new PDFFieldCollection(Scan()); }
        }

        // Every field with a widget on a page, in page order.
        private List<PDFField> Scan()
        {
            var fields = new List<PDFField>();
            foreach (PdfPage page in document.pdf.Pages)
            {
                var annots = page.Elements.GetArray("/Annots");
                if (annots == null)
                    continue;
                foreach (var item in annots.Elements)
                {
                    var widget = (item is PdfReference r ? r.Value : item) as PdfDictionary;
                    if (widget == null || widget.Elements.GetName("/Subtype") != "/Widget")
                        continue;
                    var dict = widget.Elements.ContainsKey("/T") ? widget : widget.Elements.GetDictionary("/Parent");
                    var field = fields.FirstOrDefault(f => f.dict == dict);
                    if (field == null)
                        fields.Add(field = PDFField.Create(dict));
                    field.Widgets.Add(new PDFWidget(widget, page));
                }
            }
            return fields;
        }

        // Writes the field values onto the pages and removes the fields.
        public void FlattenFormFields()
        {
            var fields = Scan();
            var font = new XFont("DejaVu Sans", 9);
            foreach (PdfPage page in document.pdf.Pages)
            {
                using (var gfx = XGraphics.FromPdfPage(page))
                {
                    foreach (var field in fields)
                        foreach (var widget in field.Widgets.Where(w => w.page == page))
                        {
                            var r = widget.DisplayRectangle;
                            var rect = new XRect(r.Left + 2, r.Top + 1, r.Width - 4, r.Height - 2);
                            if (field is PDFTextBoxField text && text.Text != "")
                                new XTextFormatter(gfx).DrawString(text.Text.Replace("\r\n", "\n"), font, XBrushes.Black, rect);
                            else if (field is PDFCheckBoxField box && box.Checked)
                            {
                                gfx.DrawLine(XPens.Black, rect.TopLeft, rect.BottomRight);
                                gfx.DrawLine(XPens.Black, rect.TopRight, rect.BottomLeft);
                            }
                        }
                }
                var annots = page.Elements.GetArray("/Annots");
                if (annots != null)
                    foreach (var item in annots.Elements.ToList())
                        if (((item is PdfReference r ? r.Value : item) as PdfDictionary)?.Elements.GetName("/Subtype") == "/Widget")
                            annots.Elements.Remove(item);
            }
            document.MarkFlattened();
        }

        // Lists every field in the document's AcroForm, so that readers find them by name.
        internal void WriteAcroForm()
        {
            var fields = Scan();
            if (fields.Count == 0)
                return;
            var pdf = document.pdf;
            var list = new PdfArray(pdf);
            foreach (var field in fields)
            {
                var top = field.dict;
                while (top.Elements.GetDictionary("/Parent") != null)
                    top = top.Elements.GetDictionary("/Parent");
                if (!list.Elements.Contains(top.Reference))
                    list.Elements.Add(top.Reference);
            }
            var fonts = new PdfDictionary(pdf);
            foreach (var font in new[] { "/Helv /Helvetica", "/ZaDb /ZapfDingbats" })
            {
                var dict = new PdfDictionary(pdf);
                dict.Elements.SetName("/Type", "/Font");
                dict.Elements.SetName("/Subtype", "/Type1");
                dict.Elements.SetName("/BaseFont", font.Split(' ')[1]);
                fonts.Elements[font.Split(' ')[0]] = dict;
            }
            var resources = new PdfDictionary(pdf);
            resources.Elements["/Font"] = fonts;
            var form = new PdfDictionary(pdf);
            form.Elements["/Fields"] = list;
            form.Elements["/NeedAppearances"] = new PdfBoolean(true);
            form.Elements.SetString("/DA", "/Helv 0 Tf 0 g");
            form.Elements["/DR"] = resources;
            pdf.Internals.Catalog.Elements["/AcroForm"] = form;
        }
    }

    public class PDFFieldCollection : IEnumerable<PDFField>
    {
        private readonly List<PDFField> fields;

        internal PDFFieldCollection(List<PDFField> fields)
        {
            this.fields = fields;
        }

        // The field with this name, or null when there is none.
        public PDFField this[string name]
        {
            get { return fields.FirstOrDefault(f => f.Name == name); }
        }

        public IEnumerator<PDFField> GetEnumerator()
        {
            return fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class PDFField
    {
        internal readonly PdfDictionary dict;

        internal PDFField(PdfDictionary dict)
        {
            this.dict = dict;
        }

        internal static PDFField Create(PdfDictionary dict)
        {
            string type = null;
            for (var d = dict; d != null && type == null; d = d.Elements.GetDictionary("/Parent"))
                if (d.Elements.ContainsKey("/FT"))
                    type = d.Elements.GetName("/FT");
            if (type == "/Tx")
                return new PDFTextBoxField(dict);
            if (type == "/Btn")
                return new PDFCheckBoxField(dict);
            return new PDFField(dict);
        }

        // The full name: the names of the parent fields and this one, joined by dots.
        public string Name
        {
            get
            {
                string name = dict.Elements.GetString("/T");
                for (var d = dict.Elements.GetDictionary("/Parent"); d != null; d = d.Elements.GetDictionary("/Parent"))
                    name = d.Elements.GetString("/T") + "." + name;
                return name;
            }
        }

        public List<PDFWidget> Widgets { get; } = new List<PDFWidget>();
    }

    public class PDFTextBoxField : PDFField
    {
        internal PDFTextBoxField(PdfDictionary dict) : base(dict)
        {
        }

        public string Text
        {
            get { return dict.Elements.GetString("/V"); }
            set
            {
                dict.Elements["/V"] = new PdfString(value ?? "", (value ?? "").Any(c => c > 126) ? PdfStringEncoding.Unicode : PdfStringEncoding.PDFDocEncoding);
                // the viewer draws the new value (the AcroForm asks for NeedAppearances)
                foreach (var widget in Widgets)
                    widget.dict.Elements.Remove("/AP");
            }
        }

        public string Value
        {
            get { return Text; }
            set { Text = value; }
        }
    }

    public class PDFCheckBoxField : PDFField
    {
        internal PDFCheckBoxField(PdfDictionary dict) : base(dict)
        {
        }

        public bool Checked
        {
            get { return dict.Elements.GetName("/V") is string v && v != "" && v != "/Off"; }
            set
            {
                foreach (var widget in Widgets)
                {
                    var states = widget.dict.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
                    string on = states?.Elements.Keys.FirstOrDefault(k => k != "/Off") ?? "/Yes";
                    dict.Elements.SetName("/V", value ? on : "/Off");
                    widget.dict.Elements.SetName("/AS", value ? on : "/Off");
                }
            }
        }
    }

    public class PDFWidget
    {
        internal readonly PdfDictionary dict;
        internal readonly PdfPage page;

        internal PDFWidget(PdfDictionary dict, PdfPage page)
        {
            this.dict = dict;
            this.page = page;
        }

        // The widget's place on the page in points, measured from the top-left corner.
        public RectangleF DisplayRectangle
        {
            get
            {
                var r = dict.Elements.GetRectangle("/Rect");
                return new RectangleF((float)r.X1, (float)(page.Height.Point - r.Y2), (float)r.Width, (float)r.Height);
            }
        }

        public PDFFormXObject Appearance
        {
            get
            {
                var r = DisplayRectangle;
                return new PDFFormXObject { Width = r.Width, Height = r.Height };
            }
        }
    }
}
