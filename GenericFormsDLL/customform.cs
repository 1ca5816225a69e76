/*
 * PopulateCustomSection has an empty body, so it changes no document or page and never invokes its
 * AddPage callback.
 */
using System.Xml;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.PDFFile;

namespace GenericFormsDLL {
    public class customform {
        public delegate PDFPage AddPage(PDFFile template, int pageNumber);

        public void PopulateCustomSection(XmlDocument doc, XmlNode formNode, XmlNode SectionNode, PDFFile template, PDFDocument currentPage, string sectionName, AddPage AddPage) {
        }
    }
}
