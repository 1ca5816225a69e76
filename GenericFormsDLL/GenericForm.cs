/*
 * Fills a PDF form from an XML description and returns the pages joined into one PDFDocument.
 * PopulateForm walks each section node. Its pdftype attribute holds ';'-separated page commands
 * that pick or create a one-page document, taken from the template, as currentPage. Each
 * question's pdf attribute then holds ';'-separated instructions. These reshape currentAnswer,
 * move currentPage or currentField, read or write globalAnswers, call the connector, or name a
 * field to fill according to currentType. The helper methods act on those shared fields, so each
 * instruction sees what the previous one left behind. After all sections, each page document goes
 * through the connector delegate, connector signatures and optional flattening. It is then saved
 * to a temporary file, reopened, and its page is appended to the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Forms;
using O2S.Components.PDF4NET.PDFFile;
using O2S.Components.PDF4NET.Graphics;
using System.Globalization;
using System.Resources;

namespace GenericFormsDLL
{
    /// <summary>
    /// Takes XML and produces a PDF Document
    /// </summary>
    public class GenericForm
    {
        #region | PRIVATE MEMBERS |
        /// <summary>
        /// Array to hold PDFDocuments
        /// </summary>
        private ArrayList pdfDocuments = new ArrayList();
        /// <summary>
        /// PDFDocument to represent the current page that we are populating from the XML
        /// </summary>
        private PDFDocument currentPage = null;
        /// <summary>
        /// PDFField to hold the result of a search for a field on the current page
        /// </summary>
        private PDFField currentField = null;
        /// <summary>
        /// Stores the answer of a section
        /// </summary>
        private string currentAnswer = string.Empty;
        /// <summary>
        /// Stores the question of a section
        /// </summary>
        private string currentQuestion = string.Empty;
        /// <summary>
        /// Stores the currentType for a particular section, this is used when a custom command needs to invoke different methods depending on the input XML
        /// </summary>
        private string currentType = string.Empty;
        /// <summary>
        /// Stores ongoing remarks for a particular section
        /// </summary>
        private string remarks = string.Empty;
        /// <summary>
        /// Key Value Pair collection of globalAnswers, a global answers is an answer that can be referenced in multiple sections
        /// </summary>
        private Dictionary<string, string> globalAnswers = null;
        /// <summary>
        /// This will spew debug output to logs
        /// </summary>
        private bool debugMode = false;
        #endregion

        #region | PUBLIC FUNCTIONS |
        /// <summary>
        /// Creates a PDFDocement from XML, maps values to PDF fields and returns an PDFDocument.
        /// </summary>
        /// <param name="doc">The XMLDocument</param>
        /// <param name="formNode">The XMLNode of the form. You can pass this in or generate this within the DLL, it is determined by the call to this function</param>
        /// <param name="template">The PDF template that the PDF Document is based on, this is the actual Document e.g. PDFFile.FromFile("filename)</param>
        /// <param name="ConPopForm">A function pointer reference to your Connector, which will populate a form on any trigger. This function must accept a PDFDocument and return a PDFDocument.</param>
        /// <param name="formAnswers">The key value pair list of all the answers for this particular form. The global items, connectors are defined in this dataset as well.</param>
        /// <param name="ConCommand">A function pointer reference to your connector, which will populate a form on any command trigger. This function must accept a string array where the 0 element is the command function call in your connecor and the remaining elements are your parameters.</param>
        /// <returns></returns>
        public PDFDocument PopulateForm(XmlDocument doc, XmlNode formNode, PDFFile template, ConnectorPopulateForm ConPopForm, ref Dictionary<string, string> formAnswers, ConnectorCommand ConCommand, bool flattenPDF)
        {
            // Forwards with debug set to false, so neither log writer produces any output for this
            // call.
            return PopulateForm(doc, formNode, template, ConPopForm, ref formAnswers, ConCommand, flattenPDF, false);
        }

        /// <summary>
        /// Creates a PDFDocement from XML, maps values to PDF fields and returns an PDFDocument.
        /// </summary>
        /// <param name="doc">The XMLDocument</param>
        /// <param name="formNode">The XMLNode of the form. You can pass this in or generate this within the DLL, it is determined by the call to this function</param>
        /// <param name="template">The PDF template that the PDF Document is based on, this is the actual Document e.g. PDFFile.FromFile("filename)</param>
        /// <param name="ConPopForm">A function pointer reference to your Connector, which will populate a form on any trigger. This function must accept a PDFDocument and return a PDFDocument.</param>
        /// <param name="formAnswers">The key value pair list of all the answers for this particular form. The global items, connectors are defined in this dataset as well.</param>
        /// <param name="ConCommand">A function pointer reference to your connector, which will populate a form on any command trigger. This function must accept a string array where the 0 element is the command function call in your connecor and the remaining elements are your parameters.</param>
        /// <param name="debug">Spew debug output to logs.</param>
        /// <returns></returns>
        public PDFDocument PopulateForm(XmlDocument doc, XmlNode formNode, PDFFile template, ConnectorPopulateForm ConPopForm, ref Dictionary<string, string> formAnswers, ConnectorCommand ConCommand, bool flattenPDF, bool debug)
        {
            // All working state lives in instance fields that this method resets and then mutates.
            // Because of that, two calls running at the same time on one instance would overwrite
            // each other's pages, fields and answers.
            debugMode = debug;
            // A second call on the same instance starts again from no pages.
            pdfDocuments.Clear();
            // Clearing currentPage here matters because the NEWFIRSTPAGE and empty page commands
            // only create a page while currentPage is null. Without this reset, a second call
            // would keep writing into the previous call's last page.
            currentPage = null;
            // Assign form answers globally to the class
            globalAnswers = formAnswers;
            // Retrieve all of the sections
            PDFDocument pdfDocTemp;
            // Shared by the section command loop and the question instruction loop; each split
            // overwrites it, so its contents only describe the command being handled at that
            // moment.
            string[] splitCommand;

            // This is the document handed back to the caller. It stays empty until the final loop,
            // which appends one page per entry of pdfDocuments, in the order those entries were
            // added.
            PDFDocument pdfDoc = new PDFDocument();

            // Only direct section children of formNode are read, and they are handled in document
            // order. That order decides the order in which pages are created and appended to the
            // result.
            XmlNodeList sections = formNode.SelectNodes("./section");
            // 1-based count of sections since the start or since the last NEWROW that opened a new
            // page. GetField builds candidate names from it, such as "2#name" for the second
            // section on a page.
            int sectionCount = 0;

            // For each section of the XML
            foreach (XmlNode section in sections)
            {
                // These are reset for every section; if a section lists several CUSTOM commands,
                // the last one's argument is what reaches PopulateCustomSection.
                bool isCustom = false;
                string customXML = "";

                // Increment the section count
                sectionCount++;

                // This read sits outside any try block. A section with no pdftype attribute
                // therefore throws a NullReferenceException here, which ends the whole
                // PopulateForm call.
                WriteErrorLog("PDFType: " + section.Attributes["pdftype"].Value);


                // Check and decode the XMl of the PDFType
                string pdfType = DecodeXML(section.Attributes["pdftype"].Value);

                // Split the string element using a ; - this is a command separator
                string[] commands = pdfType.Split(';');

                // For each command declared for this section
                foreach (string command in commands)
                {
                    // A command such as "NEWPAGE_3" is split on '_': element 0 is the verb
                    // compared below and element 1 is its argument.
                    WriteErrorLog("Command: " + command);

                    // Any exception raised while handling a page command is logged and rethrown,
                    // aborting the whole form. The exception is NEWPAGE, whose inner catch only
                    // logs.
                    try
                    {
                        // Split the command using the _ delimiter
                        splitCommand = command.Split('_');

                        // Begin a switch 
                        if (splitCommand[0] == "CUSTOM")
                        {
                            // Is a Custom Command
                            isCustom = true;
                            // The custom argument is stored but not acted on until every question
                            // of this section has been processed. A bare "CUSTOM" with no '_' part
                            // throws IndexOutOfRangeException here, which the catch rethrows.
                            customXML = splitCommand[1];

                        }
                        if (splitCommand[0] == "NEWPAGE")
                        {
                            try
                            {
                                pdfDocTemp = new PDFDocument();
                                WriteErrorLog("pdfDocuments.Count: " + pdfDocuments.Count);
                                WriteErrorLog("template.count: " + template.PagesCount);
                                WriteErrorLog("template: " + template.DocumentInformation);
                                WriteErrorLog("Template has " + template.PagesCount + " pages and we are attempting to extract page " + (Convert.ToInt32(splitCommand[1]) - 1));
                                WriteErrorLog("and insert it at: " + (pdfDocuments.Count > 0 ? pdfDocuments.Count - 1 : 0));
                                // NEWPAGE_n takes 1-based template page n, so "NEWPAGE_2" extracts
                                // index 1. Every NEWPAGE adds a fresh page even when the current
                                // one still has room. If extraction fails, the inner catch only
                                // logs, and currentPage stays on the previous page, or null.
                                pdfDocTemp.Pages.Insert(0, template.ExtractPage(Convert.ToInt32(splitCommand[1]) - 1));
                                WriteErrorLog("beep");
                                pdfDocuments.Add(pdfDocTemp);
                                WriteErrorLog("boop");
                                // The Add just above guarantees Count is at least 1, so the
                                // conditional always resolves to Count - 1, the document just
                                // added.
                                currentPage = (PDFDocument)pdfDocuments[(pdfDocuments.Count > 0 ? pdfDocuments.Count - 1 : 0)];
                                WriteErrorLog("a-beep-boop");
                            }
                            catch (Exception ex2)
                            {
                                WriteErrorLog("E2 throw: " + ex2.ToString());
                            }
                        }
                        else if (splitCommand[0] == "NEWROW")
                        {
                            // Is a new row command
                            XmlNode question = section.SelectSingleNode("./question");
                            // NEWROW_n treats a page as a grid of repeated rows, one section per
                            // row. It looks for the section's first question field using the
                            // current sectionCount and question number 1. If found, this section
                            // fills the next row of the same page. Example: a page with rows "1#",
                            // "2#", "3#" finds nothing for section 4, so a new page starts.
                            // Because GetField also tries the bare pdf value, a field named
                            // exactly that always matches and no new page is made.
                            if (GetField(question.Attributes["pdf"].Value, sectionCount, 1, DecodeXML(question.Attributes["answer"].Value), currentPage) == null)
                            {
                                // no row to be found, create a new document and insert the page into our global version of the document
                                pdfDocTemp = new PDFDocument();

                                // The command argument is 1-based; ExtractPage takes a 0-based
                                // index, so "NEWROW_2" copies the template's second page.
                                int pageToGet = Convert.ToInt32(splitCommand[1]) - 1;

                                // pdfDocTemp is new and empty, so the page goes in at index 0.
                                pdfDocTemp.Pages.Insert(0, template.ExtractPage(pageToGet));

                                // add the page to the global collection of documents which makes up our form
                                pdfDocuments.Add(pdfDocTemp);

                                // set the current page to the newly created document
                                currentPage = (PDFDocument)pdfDocuments[pdfDocuments.Count - 1];

                                // reset the section count
                                sectionCount = 1;
                            }
                        }
                        else if (splitCommand[0] == "NEWFIRSTPAGE")
                        {
                            // NEWFIRSTPAGE only acts when no page exists yet, and always uses
                            // template page 0. Once any page exists, the command does nothing.
                            if (currentPage == null)
                            {
                                // no page exists yet, we need to create one. this is mimicing NEWPAGE_1 but without the command.
                                pdfDocTemp = new PDFDocument();
                                // While currentPage is null, no document has been added in this
                                // call, because every Add is followed by setting currentPage. The
                                // index therefore works out to 0, the only slot in the empty
                                // pdfDocTemp.
                                pdfDocTemp.Pages.Insert((pdfDocuments.Count > 0 ? pdfDocuments.Count - 1 : 0), template.ExtractPage(0));
                                pdfDocuments.Add(pdfDocTemp);
                                currentPage = (PDFDocument)pdfDocuments[pdfDocuments.Count - 1];
                            }
                        }
                        else if (splitCommand[0] == string.Empty)
                        {
                            // An empty verb comes from a blank pdftype or a trailing ';' such as
                            // "NEWPAGE_1;". It behaves like NEWFIRSTPAGE, creating page 0 only if
                            // nothing exists yet.
                            if (currentPage == null)
                            {
                                // no page exists yet, we need to create one.
                                pdfDocTemp = new PDFDocument();
                                pdfDocTemp.Pages.Insert((pdfDocuments.Count > 0 ? pdfDocuments.Count - 1 : 0), template.ExtractPage(0));
                                pdfDocuments.Add(pdfDocTemp);
                                currentPage = (PDFDocument)pdfDocuments[pdfDocuments.Count - 1];
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Logged only in debug mode; the rethrow below still leaves PopulateForm,
                        // so the caller gets no document.
                        WriteErrorLog(ex.ToString());

                        throw ex;
                    }
                }

                // Get all children questions of this section
                XmlNodeList questions = section.SelectNodes("./question");
                // 1-based position of the question within its section, used by GetField for names
                // like "2#3".
                int questionCount = 0;

                // For each question/answer key value pair
                foreach (XmlNode question in questions)
                {
                    // Incremented before the IGNORE test, so ignored questions still take up a
                    // position and later questions keep stable numbers.
                    questionCount++;

                    // Retrieve its question and answer
                    currentQuestion = DecodeXML(question.Attributes["text"].Value);
                    // Like the other attributes read here, a missing pdf, text, answer or type
                    // attribute throws outside any try block and ends the call.
                    string pdfValue = DecodeXML(question.Attributes["pdf"].Value);
                    currentAnswer = DecodeXML(question.Attributes["answer"].Value);
                    // A blank answer becomes a single space. As a result, the Length > 0 checks
                    // below pass, text fields are overwritten with a blank, and comparisons with
                    // the empty string do not match it.
                    if (currentAnswer == "") currentAnswer = " ";
                    // currentType picks the fill behaviour for this question; a SETTYPE
                    // instruction can change it for the instructions that follow.
                    currentType = DecodeXML(question.Attributes["type"].Value);
                    WriteToLog("q=" + currentQuestion + " pdf=" + pdfValue + " a=" + currentAnswer + " type=" + currentType);

                    // A question is skipped when either its answer or its pdf is "**IGNORE**".
                    if (currentAnswer != "**IGNORE**" && pdfValue != "**IGNORE**") // skip actual ignore fields
                    {
                        // Instructions run left to right, and each sees the answer as changed by
                        // earlier ones. For example, "CAPS;name" uppercases the answer before the
                        // field "name" is filled.
                        string[] splitPDFValue = pdfValue.Split(';');

                        foreach (string pdfInstruction in splitPDFValue)
                        {
                            // is this a custom command?
                            string command = pdfInstruction;
                            // Because the whole instruction is split on '_', a field name
                            // containing '_' reaches GetField as its first part only. For example,
                            // "my_field" is looked up as "my".
                            splitCommand = command.Split('_');

                            // Instructions are recognised by prefix. Any field name starting with
                            // one of these words, such as "CAPSTONE", is taken as that instruction
                            // rather than filled. IFANSWERNEQ_x ends this question's remaining
                            // instructions when the answer equals x exactly.
                            if (command.StartsWith("IFANSWERNEQ"))
                            {
                                if (currentAnswer == splitCommand[1])
                                {
                                    WriteToLog("IFANSWERNEQ breaking");
                                    // break leaves only this question's instruction loop; the next
                                    // question is processed normally.
                                    break;
                                }
                            }
                            else if (command.StartsWith("CAPFIRST"))
                            {
                                if (currentAnswer.Length > 0)
                                {
                                    // Only the first character changes, so "smith jones" becomes
                                    // "Smith jones".
                                    currentAnswer = UppercaseFirst(currentAnswer);
                                }
                            }
                            else if (command.StartsWith("CAPS"))
                            {
                                if (currentAnswer.Length > 0)
                                {
                                    // Uppercases the whole answer for every later instruction of
                                    // this question, not only for the next field.
                                    currentAnswer = currentAnswer.ToUpper();
                                }
                            }
                            else if (command.StartsWith("TOAMPM"))
                            {
                                if (currentAnswer.Length > 0)
                                {
                                    // Reformats a 24-hour time; see ToAmPm for the rules and
                                    // examples.
                                    currentAnswer = ToAmPm(currentAnswer);
                                }
                            }
                            else if (command.StartsWith("IFANSWEREQ"))
                            {
                                // IFANSWEREQ_x lets the rest run only when the answer equals x
                                // exactly. For example, "IFANSWEREQ_Y;flag" fills flag only for
                                // answer "Y"; "y" or a blank (" ") stops the question here.
                                if (currentAnswer != splitCommand[1])
                                {
                                    WriteToLog("IFANSWEREQ breaking");
                                    break;
                                }
                            }
                            else if (command.StartsWith("SETPAGE"))
                            {
                                // SETPAGE_n switches to the nth page document, 1-based.
                                // currentPage is never reset between questions or sections, so the
                                // switch also holds for everything after it until another page
                                // command.
                                SetPage(splitCommand[1]);
                            }
                            else if (command.StartsWith("GETNEXTFIELD"))
                            {
                                // GETNEXTFIELD_prefix selects the first empty text field named
                                // "prefix#...", usually followed by SETANSWER. When none is empty,
                                // currentField keeps whatever it held before.
                                GetNextField(splitCommand[1]);
                            }
                            else if (command.StartsWith("SETANSWER"))
                            {
                                // SETANSWER writes to whichever field was last selected by
                                // GETNEXTFIELD, GETFIELD or a field lookup.
                                SetAnswer(splitCommand[1]);
                            }
                            else if (command.StartsWith("GETFIELD"))
                            {
                                // GETFIELD_name selects a field by its exact name, with none of
                                // the numbered variants GetField tries.
                                GetExactField(splitCommand[1]);
                            }
                            else if (command.StartsWith("SETGLOBAL"))
                            {
                                // SETGLOBAL_key_value needs three '_' parts. With fewer, an
                                // IndexOutOfRangeException is thrown; no catch surrounds this
                                // loop, so it leaves PopulateForm.
                                SetGlobal(splitCommand[1], splitCommand[2]);
                            }
                            else if (command.StartsWith("USEGLOBAL"))
                            {
                                // USEGLOBAL_key replaces currentAnswer for the remaining
                                // instructions of this question; an unknown key leaves the answer
                                // as it was.
                                UseGlobal(splitCommand[1]);
                            }
                            else if (command.StartsWith("SETTYPE"))
                            {
                                // SETTYPE_t changes which branch of the type switch the following
                                // field instructions use.
                                SetType(splitCommand[1]);
                            }
                            else if (command.StartsWith("PREPEND"))
                            {
                                // PREPEND_field_sep puts the answer and separator in front of the
                                // field's existing value. For example, answer "Smith", sep ", "
                                // and old value "John" give "Smith, John". currentAnswer itself
                                // keeps the separator for later instructions. If no field is
                                // found, the Value access below throws out of PopulateForm.
                                currentField = GetField(splitCommand[1], sectionCount, questionCount, currentAnswer, currentPage);
                                try
                                {
                                    // A missing separator part throws IndexOutOfRangeException,
                                    // which is swallowed, so the answer is prepended with nothing
                                    // between.
                                    currentAnswer = currentAnswer + splitCommand[2];
                                }
                                catch (Exception ex)
                                {

                                }
                                ((PDFTextBoxField)currentField).Value = currentAnswer + ((PDFTextBoxField)currentField).Value;
                            }
                            else if (command.StartsWith("APPEND"))
                            {
                                // APPEND_field_sep adds the separator and answer after the
                                // existing value. For example, old "a", sep "/" and answer "b"
                                // give "a/b". The separator is only added when the field's value
                                // is not null; a null value concatenates as empty, leaving just
                                // the answer.
                                currentField = GetField(splitCommand[1], sectionCount, questionCount, currentAnswer, currentPage);
                                try
                                {
                                    if (((PDFTextBoxField)currentField).Value != null)
                                    {
                                        currentAnswer = splitCommand[2] + currentAnswer;
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                                ((PDFTextBoxField)currentField).Value = ((PDFTextBoxField)currentField).Value + currentAnswer;
                            }
                            else if (command.StartsWith("CONNCOMMAND_"))
                            {
                                // Every "**THISANSWER**" part is replaced by the current answer.
                                // The array handed to ConCommand still has "CONNCOMMAND" at index
                                // 0, followed by the remaining '_' parts. For example,
                                // "CONNCOMMAND_save_**THISANSWER**" with answer "42" passes
                                // {"CONNCOMMAND", "save", "42"}.
                                for (int i = 0; i < splitCommand.Length; i++)
                                {
                                    if (splitCommand[i] == "**THISANSWER**")
                                    {
                                        splitCommand[i] = currentAnswer;
                                    }
                                }
                                // this is a connector command, pass it up to the caller
                                ConCommand(splitCommand);
                            }
                            else if (command.StartsWith("PPM"))
                            {

                                // PPM fills a numbered checklist row. It writes the question into
                                // "question#q", ticks "y#q" or "na#q", or ticks "n#q" and adds a
                                // line to the shared "remarks" field.
                                string qnumber = string.Empty;

                                try
                                {
                                    // The qnum attribute is preferred; when it is missing, the
                                    // NullReferenceException is caught and the id attribute is
                                    // used instead.
                                    qnumber = DecodeXML(question.Attributes["qnum"].Value);
                                }
                                catch (Exception ex)
                                {
                                    qnumber = DecodeXML(question.Attributes["id"].Value);
                                }

                                try
                                {
                                    // A missing field either comes back as null or makes the
                                    // indexer throw. Either way the cast and assignment fail
                                    // inside this try, and only a log line results.
                                    currentField = currentPage.Form.Fields["question#" + qnumber];
                                    ((PDFTextBoxField)currentField).Value = currentQuestion;
                                }
                                catch (Exception ex)
                                {
                                    WriteToLog("An Error occured whilst searching for PDF Field\r\n\r\nqNumber was: " + qnumber);
                                }

                                // Answers are compared exactly: "Y" and "NA" tick their boxes. A
                                // blank XML answer arrives as a single space, so it takes the last
                                // branch, ticking "n#q" and adding a remarks line.
                                if (currentAnswer == "Y")
                                {
                                    PDFCheckBoxField qYes = (PDFCheckBoxField)currentPage.Form.Fields["y#" + qnumber];
                                    qYes.Checked = true;
                                }
                                else if (currentAnswer == "NA")
                                {
                                    PDFCheckBoxField qNA = (PDFCheckBoxField)currentPage.Form.Fields["na#" + qnumber];
                                    qNA.Checked = true;
                                }
                                else if (currentAnswer == "")
                                {
                                }
                                else
                                {
                                    PDFCheckBoxField qNo = (PDFCheckBoxField)currentPage.Form.Fields["n#" + qnumber];
                                    qNo.Checked = true;

                                    PDFTextBoxField qRemarks = (PDFTextBoxField)currentPage.Form.Fields["remarks"];

                                    // remarks grows across questions on the same page, one line
                                    // per other answer. For example, qnum "4" with answer "Leaking
                                    // tap" appends "4. Leaking tap" followed by CRLF.
                                    qRemarks.Value = qRemarks.Value + "" + qnumber + ". " + currentAnswer + "\r\n";
                                }
                            }
                            else
                            {
                                // An "**IGNORE**" instruction is passed over, not looked up as a field.
                                if (command == "**IGNORE**")
                                {
                                    // Here "**IGNORE**" is one entry in a longer list, so only
                                    // that entry is skipped. A pdf attribute that is exactly
                                    // "**IGNORE**" was excluded earlier.
                                    continue;
                                }

                                // do switch on input type
                                currentField = GetField(splitCommand[0], sectionCount, questionCount, currentAnswer, currentPage);

                                // A found field is filled according to currentType. When GetField
                                // finds nothing, the other switch handles composite types, whose
                                // fields are named from the whole pdf attribute plus a suffix such
                                // as "-Yes".
                                if (currentField != null)
                                {
                                    WriteErrorLog("Got Field " + currentField.Name.ToString() + " switching on: " + currentType);

                                    // Type names match case-sensitively; an unlisted type leaves
                                    // the found field untouched.
                                    switch (currentType)
                                    {

                                        case "textbox": 
                                        case "hidden":
                                        // The literal two-character sequences backslash-n and
                                        // backslash-N in the answer become CRLF line breaks. For
                                        // example, "Line1\nLine2" fills as two lines.
                                        case "numerictextbox":
                                            ((PDFTextBoxField)currentField).Value = currentAnswer.Replace("\\n", "\r\n").Replace("\\N", "\r\n");
                                            break;
                                        case "dropdowntextbox":
                                            // A blank XML answer is " " by this point rather than
                                            // empty, so it still overwrites the field.
                                            if (currentAnswer != string.Empty)
                                            {
                                                ((PDFTextBoxField)currentField).Value = currentAnswer;
                                            }
                                            break;
                                        case "dropdown":
                                            try
                                            {
                                                // The separator comes from the third '_' part of the
                                                // whole pdf attribute, not of this instruction. When
                                                // the field is not a text box, the cast throws and
                                                // the catch ticks it as a checkbox, whatever the
                                                // answer.
                                                if(pdfValue.StartsWith("PREPEND_"))
                                                {
                                                    ((PDFTextBoxField)currentField).Value = currentAnswer + pdfValue.Split('_')[2] + ((PDFTextBoxField)currentField).Value;
                                                }
                                                else
                                                {
                                                    ((PDFTextBoxField)currentField).Value = currentAnswer;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                ((PDFCheckBoxField)currentField).Checked = true;
                                            }
                                            break;
                                        case "datetime":
                                        case "datetimena":
                                            // Expects "yyyy-MM-dd HH:mm:ss" in the invariant
                                            // culture and writes "dd/MM/yyyy HH:mm". Any other
                                            // shape fails to parse, and the field is left
                                            // unchanged.
                                            if (currentAnswer != "unknown")
                                            {
                                                try
                                                {
                                                    DateTime answerDate = DateTime.ParseExact(currentAnswer, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                                                    ((PDFTextBoxField)currentField).Value = answerDate.ToString("dd/MM/yyyy") + " " + answerDate.ToString("HH:mm");
                                                }
                                                catch (Exception ex)
                                                {
                                                }
                                            }
                                            break;

                                        case "date":
                                        case "datena":
                                            if (currentAnswer != "unknown")
                                            {
                                                try
                                                {
                                                    // Same as above for a date-only answer in
                                                    // "yyyy-MM-dd", written as "dd/MM/yyyy".
                                                    DateTime answerDate = DateTime.ParseExact(currentAnswer, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                                                    ((PDFTextBoxField)currentField).Value = answerDate.ToString("dd/MM/yyyy");
                                                }
                                                catch (Exception ex)
                                                {
                                                }
                                            }
                                            break;
                                        case "time":
                                        case "timena":
                                            // The answer is copied as-is, so a TOAMPM instruction
                                            // placed earlier in the list is the only reformatting
                                            // applied.
                                            if (currentAnswer != "unknown")
                                            {
                                                ((PDFTextBoxField)currentField).Value = currentAnswer;
                                            }
                                            break;
                                        case "ynradio":
                                            // Although named as a radio type, a found field is
                                            // treated as a text box and receives the raw answer.
                                            if (currentAnswer != "unknown")
                                            {
                                                ((PDFTextBoxField)currentField).Value = currentAnswer;
                                            }
                                            break;
                                        case "signature":

                                            // The signature is drawn on every page of the current
                                            // page document, which holds one page when built by
                                            // the page commands above.
                                            foreach (PDFPage page in currentPage.Pages)
                                            {
                                                PopulateSignature(currentField, currentAnswer, page);
                                            }

                                            break;
                                        case "nayesno":
                                            // Only the first letter of the answer matters,
                                            // case-insensitively: Y maps to 0, N to 1 and A to 2.
                                            // Any other letter leaves the field alone.
                                            int checkboxToSelect = -1;
                                            if (currentAnswer.Length > 0)
                                            {
                                                string selection = currentAnswer.Substring(0, 1).ToUpper();
                                                if (selection == "Y") checkboxToSelect = 0;
                                                if (selection == "N") checkboxToSelect = 1;
                                                if (selection == "A") checkboxToSelect = 2;

                                                if (checkboxToSelect != -1)
                                                {
                                                    // For a checkbox field the box is ticked for any of
                                                    // the three letters, because one field cannot show
                                                    // which choice was made.
                                                    if (currentField is PDFCheckBoxField)
                                                    {
                                                        ((PDFCheckBoxField)currentField).Checked = true;
                                                    }
                                                    else if (currentField is PDFTextBoxField)
                                                    {
                                                        string[] selectionAnswers = { "Y", "N", "NA" };

                                                        // Labels can come from the question text after the
                                                        // first '|'. For example, "Exits clear?|Yes_No_N/A"
                                                        // with answer "n" writes "No". Fewer than three '_'
                                                        // parts throw here, and the exception leaves
                                                        // PopulateForm.
                                                        if (currentQuestion.Contains("|"))
                                                        {
                                                            string Options = currentQuestion.Substring((currentQuestion.IndexOf("|") + 1));
                                                            string[] splitOptions = Options.Split('_');
                                                            for (int q = 0; q < 3; q++) selectionAnswers[q] = splitOptions[q];
                                                        }
                                                        if (checkboxToSelect != -1) ((PDFTextBoxField)currentField).Value = selectionAnswers[checkboxToSelect];

                                                    }
                                                }
                                            }

                                            break;

                                        case "radioset":
                                            if (currentAnswer.Length > 0)
                                            {
                                                int index = -1;
                                                // The answer must parse as an integer. PDF4NET is
                                                // first asked for a checkbox named pdf value + "-" +
                                                // index, e.g. "colour-2". Otherwise the 0-based
                                                // option from the question text is written.
                                                if (int.TryParse(currentAnswer.Trim(), out index) && index != -1)
                                                {
                                                    PDFField optionField = currentPage.Form.Fields[pdfValue + "-" + currentAnswer.Trim()];
                                                    if (optionField != null && optionField is PDFCheckBoxField)
                                                    {
                                                        ((PDFCheckBoxField)optionField).Checked = true;
                                                    }
                                                    else
                                                    {

                                                        // With no '|' in the question, IndexOf gives -1 and
                                                        // Substring(0) takes the whole text. For example,
                                                        // "Colour|Red_Green_Blue" with answer "1" gives
                                                        // "Green". An index past the last option throws.
                                                        var Options = currentQuestion.Substring((currentQuestion.IndexOf("|") + 1));
                                                        var splitOptions = Options.Split('_');

                                                        optionField = currentPage.Form.Fields[pdfValue];
                                                        if (optionField != null && optionField is PDFTextBoxField) ((PDFTextBoxField)optionField).Text = splitOptions[index];

                                                        // Both the field named by the whole pdf value and
                                                        // the field found by GetField receive the option
                                                        // text, through Text and Value respectively.
                                                        if (currentField != null && currentField is PDFTextBoxField) ((PDFTextBoxField)currentField).Value = splitOptions[index];


                                                    }
                                                }
                                            }
                                            break;
                                        case "checkbox":
                                            try
                                            {
                                                // Only an exact "Y" ticks the box; every other
                                                // answer, including " ", unticks it.
                                                PDFCheckBoxField checkBox = ((PDFCheckBoxField)currentField);
                                                if (currentAnswer == "Y")
                                                {
                                                    checkBox.Checked = true;
                                                }
                                                else
                                                {
                                                    checkBox.Checked = false;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                try
                                                {
                                                    // Reached when the field is not a checkbox. A text
                                                    // box then shows "Yes" or "No"; any other field type
                                                    // is silently left unchanged.
                                                    PDFTextBoxField textBox = ((PDFTextBoxField)currentField);
                                                    if (currentAnswer == "Y")
                                                    {
                                                        textBox.Text = "Yes";
                                                    }
                                                    else
                                                    {
                                                        textBox.Text = "No";
                                                    }
                                                }
                                                catch (Exception ii)
                                                {
                                                }
                                            }
                                            break;
                                        // SW1 writes the pdf value itself into the found field and
                                        // the question into "<pdf>-Text". It then ticks one of
                                        // -Acc, -NA, -Prob or -Unch, matching the answer
                                        // case-insensitively. Other answers tick nothing.
                                        case "SW1":
                                            ((PDFTextBoxField)currentField).Text = pdfValue;
                                            if (currentPage.Form.Fields[pdfValue + "-Text"] != null)
                                            {
                                                ((PDFTextBoxField)currentPage.Form.Fields[pdfValue + "-Text"]).Text = currentQuestion;
                                            }
                                            if (currentAnswer.ToUpper() == "ACC")
                                            {
                                                if (currentPage.Form.Fields[pdfValue + "-Acc"] != null)
                                                {
                                                    ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Acc"]).Checked = true;
                                                }
                                            }
                                            else if (currentAnswer.ToUpper() == "NA")
                                            {
                                                if (currentPage.Form.Fields[pdfValue + "-NA"] != null)
                                                {
                                                    ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-NA"]).Checked = true;
                                                }
                                            }
                                            else if (currentAnswer.ToUpper() == "PROB")
                                            {
                                                if (currentPage.Form.Fields[pdfValue + "-Prob"] != null)
                                                {
                                                    ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Prob"]).Checked = true;
                                                }
                                            }
                                            else if (currentAnswer.ToUpper() == "UNCH")
                                            {
                                                if (currentPage.Form.Fields[pdfValue + "-Unch"] != null)
                                                {
                                                    ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Unch"]).Checked = true;
                                                }
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    // Composite types address sibling fields named pdf value +
                                    // suffix. Each sibling is checked for null before use, so a
                                    // template that lacks some parts simply has them skipped.
                                    switch (currentType)
                                    {
                                        // Same option logic as the found-field radioset above,
                                        // except that only the field named by the whole pdf value
                                        // can receive the option text.
                                        case "radioset":

                                            if (currentAnswer.Length > 0)
                                            {
                                                int index = -1;
                                                if (int.TryParse(currentAnswer.Trim(), out index) && index != -1)
                                                {
                                                    PDFField optionField = currentPage.Form.Fields[pdfValue + "-" + currentAnswer.Trim()];

                                                    if (optionField != null && optionField is PDFCheckBoxField)
                                                    {
                                                        ((PDFCheckBoxField)optionField).Checked = true;
                                                    }
                                                    else
                                                    {

                                                        var Options = currentQuestion.Substring((currentQuestion.IndexOf("|") + 1));
                                                        var splitOptions = Options.Split('_');



                                                        optionField = currentPage.Form.Fields[pdfValue];
                                                        if (optionField != null && optionField is PDFTextBoxField) ((PDFTextBoxField)optionField).Text = splitOptions[index];
                                                    }

                                                }

                                            }
                                            break;
                                        // The first letter decides, case-insensitively, so "yes",
                                        // "Y" and "yep" all tick "-Yes"; anything not starting
                                        // with Y or N ticks nothing.
                                        case "yesno":
                                            if (currentAnswer.Length > 0)
                                            {
                                                if (currentAnswer.Substring(0, 1).ToUpper() == "Y")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-Yes"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Yes"]).Checked = true;

                                                    }
                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "N")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-No"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-No"]).Checked = true;
                                                    }
                                                }
                                            }
                                            break;
                                        // Ticks "-Yes", "-No" or "-NA" for a first letter of Y, N
                                        // or A. When that checkbox is missing, usedInString
                                        // records that the choice should instead go as a label
                                        // into a text field named by the pdf value.
                                        case "nayesno":
                                            if (currentAnswer.Length > 0)
                                            {
                                                int checkboxToSelect = -1;
                                                bool usedInString = false;

                                                if (currentAnswer.Substring(0, 1).ToUpper() == "Y")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-Yes"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Yes"]).Checked = true;
                                                    }
                                                    else
                                                    {
                                                        usedInString = true;
                                                        checkboxToSelect = 0;
                                                    }
                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "N")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-No"] != null)
                                                    {

                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-No"]).Checked = true;
                                                    }
                                                    else
                                                    {
                                                        usedInString = true;
                                                        checkboxToSelect = 1;
                                                    }
                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "A")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-NA"] != null)
                                                    {

                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-NA"]).Checked = true;
                                                    }
                                                    else
                                                    {
                                                        usedInString = true;
                                                        checkboxToSelect = 2;
                                                    }
                                                }

                                                // Labels default to "Y", "N" and "NA", or come from
                                                // the question text after '|', as in the found-field
                                                // branch. If the field found there is not a text
                                                // box, the cast throws.
                                                if (usedInString)
                                                {
                                                    if (currentPage.Form.Fields[pdfValue] != null)
                                                    {
                                                        string[] selectionAnswers = { "Y", "N", "NA" };

                                                        if (currentQuestion.Contains("|"))
                                                        {
                                                            string Options = currentQuestion.Substring((currentQuestion.IndexOf("|") + 1));
                                                            string[] splitOptions = Options.Split('_');
                                                            for (int q = 0; q < 3; q++) selectionAnswers[q] = splitOptions[q];
                                                        }
                                                        if (checkboxToSelect != -1) ((PDFTextBoxField)currentPage.Form.Fields[pdfValue]).Value = selectionAnswers[checkboxToSelect];

                                                    }
                                                }
                                            }
                                            break;
                                        // Y ticks "-Yes". N ticks "-No" and copies everything
                                        // after the first character into "-Reason". For example,
                                        // "NBroken latch" gives the reason "Broken latch"; a plain
                                        // "No" would give "o".
                                        case "ynreason":
                                            if (currentAnswer.Length > 0)
                                            {
                                                if (currentAnswer.Substring(0, 1).ToUpper() == "Y")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-Yes"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Yes"]).Checked = true;
                                                    }
                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "N")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-No"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-No"]).Checked = true;
                                                    }
                                                    if (currentPage.Form.Fields[pdfValue + "-Reason"] != null)
                                                    {
                                                        ((PDFTextBoxField)currentPage.Form.Fields[pdfValue + "-Reason"]).Text = currentAnswer.Length > 1 ? currentAnswer.Substring(1) : "";
                                                    }
                                                }
                                            }
                                            break;
                                        // The mirror of ynreason: the reason text is written with
                                        // a Y answer, and an N answer only ticks "-No".
                                        case "nyreason":
                                            if (currentAnswer.Length > 0)
                                            {
                                                if (currentAnswer.Substring(0, 1).ToUpper() == "Y")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-Yes"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Yes"]).Checked = true;
                                                    }
                                                    if (currentPage.Form.Fields[pdfValue + "-Reason"] != null)
                                                    {
                                                        ((PDFTextBoxField)currentPage.Form.Fields[pdfValue + "-Reason"]).Text = currentAnswer.Length > 1 ? currentAnswer.Substring(1) : "";
                                                    }
                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "N")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-No"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-No"]).Checked = true;
                                                    }
                                                }
                                            }
                                            break;
                                        // The letters map as Y to Good, N to Avg and A to Poor.
                                        // Unlike its neighbours this case has no length check, so
                                        // Substring(0, 1) throws on an empty answer. A blank XML
                                        // answer is " " and passes.
                                        case "goodaveragepoor":
                                            if (currentAnswer.Substring(0, 1).ToUpper() == "Y")
                                            {
                                                if (currentPage.Form.Fields[pdfValue + "-Good"] != null)
                                                {
                                                    ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Good"]).Checked = true;
                                                }
                                            }
                                            else if (currentAnswer.Substring(0, 1).ToUpper() == "N")
                                            {
                                                if (currentPage.Form.Fields[pdfValue + "-Avg"] != null)
                                                {
                                                    ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Avg"]).Checked = true;
                                                }
                                            }
                                            else if (currentAnswer.Substring(0, 1).ToUpper() == "A")
                                            {
                                                if (currentPage.Form.Fields[pdfValue + "-Poor"] != null)
                                                {
                                                    ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Poor"]).Checked = true;
                                                }
                                            }
                                            break;
                                        // Three choices where only N carries a reason. For
                                        // example, "NNot fitted" ticks "-No" and writes "Not
                                        // fitted"; A ticks "-NA".
                                        case "nayesnoreason":
                                            if (currentAnswer.Length > 0)
                                            {
                                                if (currentAnswer.Substring(0, 1).ToUpper() == "Y")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-Yes"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Yes"]).Checked = true;
                                                    }

                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "A")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-NA"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-NA"]).Checked = true;
                                                    }
                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "N")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-No"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-No"]).Checked = true;
                                                    }
                                                    if (currentPage.Form.Fields[pdfValue + "-Reason"] != null)
                                                    {
                                                        ((PDFTextBoxField)currentPage.Form.Fields[pdfValue + "-Reason"]).Text = currentAnswer.Length > 1 ? currentAnswer.Substring(1) : "";
                                                    }
                                                }
                                            }
                                            break;
                                        // Three choices where only Y carries a reason, taken from
                                        // the characters after the first.
                                        case "nanoyesreason":
                                            if (currentAnswer.Length > 0)
                                            {
                                                if (currentAnswer.Substring(0, 1).ToUpper() == "Y")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-Yes"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Yes"]).Checked = true;
                                                    }
                                                    if (currentPage.Form.Fields[pdfValue + "-Reason"] != null)
                                                    {
                                                        ((PDFTextBoxField)currentPage.Form.Fields[pdfValue + "-Reason"]).Text = currentAnswer.Length > 1 ? currentAnswer.Substring(1) : "";
                                                    }
                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "A")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-NA"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-NA"]).Checked = true;
                                                    }
                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "N")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-No"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-No"]).Checked = true;
                                                    }
                                                }
                                            }
                                            break;
                                        // Three choices where only A carries a reason, for example
                                        // "AOut of scope" ticks "-NA" and writes "Out of scope".
                                        case "yesnonareason":
                                            if (currentAnswer.Length > 0)
                                            {
                                                if (currentAnswer.Substring(0, 1).ToUpper() == "Y")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-Yes"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Yes"]).Checked = true;
                                                    }
                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "A")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-NA"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-NA"]).Checked = true;
                                                    }
                                                    if (currentPage.Form.Fields[pdfValue + "-Reason"] != null)
                                                    {
                                                        ((PDFTextBoxField)currentPage.Form.Fields[pdfValue + "-Reason"]).Text = currentAnswer.Length > 1 ? currentAnswer.Substring(1) : "";
                                                    }
                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "N")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-No"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-No"]).Checked = true;
                                                    }
                                                }
                                            }
                                            break;
                                        // An answer of exactly "N", in either case, ticks "-No"
                                        // and writes "N/A" into both -Rate and -Hours.
                                        // "Y|rate|hours" ticks "-Yes" and fills them. For example,
                                        // "Y|1.5|4" gives Rate "1.5" and Hours "4"; any other
                                        // shape changes nothing.
                                        case "overtime":
                                            if (currentAnswer.ToUpper() == "N")
                                            {
                                                if (currentPage.Form.Fields[pdfValue + "-No"] != null)
                                                {
                                                    ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-No"]).Checked = true;
                                                }
                                                if (currentPage.Form.Fields[pdfValue + "-Rate"] != null)
                                                {
                                                    ((PDFTextBoxField)currentPage.Form.Fields[pdfValue + "-Rate"]).Text = "N/A";
                                                }
                                                if (currentPage.Form.Fields[pdfValue + "-Hours"] != null)
                                                {
                                                    ((PDFTextBoxField)currentPage.Form.Fields[pdfValue + "-Hours"]).Text = "N/A";
                                                }
                                            }
                                            else if (currentAnswer.ToUpper().StartsWith("Y|"))
                                            {
                                                string[] answers = currentAnswer.Split('|');
                                                if (answers.Length >= 3)
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-Yes"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Yes"]).Checked = true;
                                                    }
                                                    if (currentPage.Form.Fields[pdfValue + "-Rate"] != null)
                                                    {
                                                        ((PDFTextBoxField)currentPage.Form.Fields[pdfValue + "-Rate"]).Text = answers[1];
                                                    }
                                                    if (currentPage.Form.Fields[pdfValue + "-Hours"] != null)
                                                    {
                                                        ((PDFTextBoxField)currentPage.Form.Fields[pdfValue + "-Hours"]).Text = answers[2];
                                                    }
                                                }
                                            }
                                            break;
                                        // A first letter Y ticks "-Yes". A No answer must carry
                                        // the choice after '|'. For example, "N|Damaged" ticks
                                        // "-No" and writes "Damaged" into "-Dropdown"; a plain "N"
                                        // does nothing.
                                        case "yndropdown":
                                            if (currentAnswer.Length > 0)
                                            {
                                                if (currentAnswer.Substring(0, 1).ToUpper() == "Y")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-Yes"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Yes"]).Checked = true;
                                                    }
                                                }
                                                else if (currentAnswer.ToUpper().StartsWith("N|"))
                                                {
                                                    string[] answers = currentAnswer.Split('|');
                                                    if (answers.Length >= 2)
                                                    {
                                                        if (currentPage.Form.Fields[pdfValue + "-No"] != null)
                                                        {
                                                            ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-No"]).Checked = true;
                                                        }
                                                        if (currentPage.Form.Fields[pdfValue + "-Dropdown"] != null)
                                                        {
                                                            ((PDFTextBoxField)currentPage.Form.Fields[pdfValue + "-Dropdown"]).Text = answers[1];
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        case "yncheckbox":
                                            if (currentAnswer.Length > 0)
                                            {
                                                // Answers starting with "NI", in any case, go to
                                                // "-Action" and not "-No". For example, "ni" ticks
                                                // "-Action" while "no" ticks "-No".
                                                if (currentAnswer.Substring(0, 1).ToUpper() == "Y")
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-Yes"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Yes"]).Checked = true;
                                                    }
                                                }
                                                else if (currentAnswer.Substring(0, 1).ToUpper() == "N" && !currentAnswer.ToUpper().StartsWith("NI"))
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-No"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-No"]).Checked = true;
                                                    }
                                                }
                                                else if (currentAnswer.ToUpper().StartsWith("NI"))
                                                {
                                                    if (currentPage.Form.Fields[pdfValue + "-Action"] != null)
                                                    {
                                                        ((PDFCheckBoxField)currentPage.Form.Fields[pdfValue + "-Action"]).Checked = true;
                                                    }
                                                }
                                            }
                                            break;
                                        default:
                                            break;
                                    }


                                }
                            }
                        }
                    }

                }

                // Runs after all questions of the section, against currentPage as the questions
                // left it. Any SETPAGE among them therefore changes which page the custom code
                // receives.
                if (isCustom)
                {
                    // We need to do some form specfic works in a custom class
                    customform customForm = new customform();

                    // A new customform is built for every custom section. AddPage is passed as a
                    // delegate so that pages it adds join pdfDocuments and become currentPage for
                    // later sections.
                    customForm.PopulateCustomSection(doc, formNode, section, template, currentPage, customXML, new customform.AddPage(AddPage));
                }

            }
            // Loop through global document collection, run connector PopulateForm on each document, then populate form with populate form

            foreach (PDFDocument pageDocument in pdfDocuments)
            {

                // Run the population instructions for the concrete PDF specific parts of the PDF Document
                WriteErrorLog("ConPopForm call");

                // Each page document is handed to the caller's delegate in creation order, and the
                // document it returns is the one used from here on.
                PDFDocument pdfConDocument = ConPopForm(pageDocument);
                // Run the default PDF method to do signatures and pinned fields
                WriteErrorLog("PopulateForm call");

                // The private overload draws any connector signatures whose values are in
                // globalAnswers.
                pdfConDocument = PopulateForm(pdfConDocument);

                WriteErrorLog("Attempt to flatten");
                // Flattening happens before saving, so the appended page carries fixed content
                // rather than editable fields.
                if (flattenPDF) pdfConDocument.Form.FlattenFormFields();

                WriteErrorLog("Saving");
                // A Guid keeps every page's temporary file name distinct within the system temp
                // folder.
                string tempFileName = System.IO.Path.GetTempPath() + System.Guid.NewGuid().ToString() + ".pdf";

                // Save it and reopen it as a PDFFile, this doesn't sound like the best move, however when we copy pages from PDFDocuments they are not fully populated, but PDFFiles they are.
                // This step ensures that fields are saved for the next step
                pdfConDocument.Save(tempFileName);

                WriteErrorLog("Open tempPDF.pdf");
                // The template variable now refers to the reopened temporary file. The section
                // loop has finished, so the caller's template is no longer read, and the Close
                // calls below close only the temporary file.
                template = PDFFile.FromFile(tempFileName);
                try
                {
                    WriteErrorLog("Try extract page at 0");
                    WriteErrorLog("Template Pages: " + template.PagesCount);
                    WriteErrorLog("Insert at: " + (pdfDoc.Pages.Count > 0 ? pdfDoc.Pages.Count : 0));
                    // Appending at the current count keeps the pages in pdfDocuments order.
                    pdfDoc.Pages.Insert(pdfDoc.Pages.Count, template.ExtractPage(0));
                }
                catch (Exception ex)
                {
                    WriteErrorLog(ex.ToString());
                    WriteErrorLog("Try extract page at 1");
                    try
                    {
                        // Second attempt: take page index 1 of the reopened file, still appended
                        // at the end.
                        pdfDoc.Pages.Insert(pdfDoc.Pages.Count, template.ExtractPage(1));
                    }
                    catch (Exception ex2)
                    {
                        WriteErrorLog(ex2.ToString());
                        WriteErrorLog("Try extract page at 0, insert at 0");
                        try
                        {
                            // Last attempt: page 0 again but inserted at the front, so if this
                            // succeeds that page comes first in the result.
                            pdfDoc.Pages.Insert(0, template.ExtractPage(0));
                        }
                        catch (Exception ex3)
                        {
                            {
                                WriteErrorLog("Failed, throwing exception to fail form");
                                WriteErrorLog(ex3.ToString());
                                // When all three attempts fail, the form is aborted, once the
                                // temporary file is closed and deleted.
                                template.Close();
                                System.IO.File.Delete(tempFileName);
                                // The exception leaves PopulateForm, so no document is returned
                                // for any page.
                                throw ex3;
                            }
                        }

                    }
                }

                // The file is closed before it is deleted; the failure path above does the same
                // before rethrowing.
                template.Close();
                System.IO.File.Delete(tempFileName);
            }

            // When no section created a page, the loop above never runs and an empty document is
            // returned.
            return pdfDoc;
        }
        #endregion

        /// <summary>
        /// Populate a signature field on a PDF Document
        /// </summary>
        /// <param name="field">A PDFField of the type Signature</param>
        /// <param name="answer">A coordinate set for the signature, delimited by comma and semi-colon</param>
        /// <param name="page">A PDF page to draw the signature to</param>
        private void PopulateSignature(PDFField field, string answer, PDFPage page)
        {
            // The answer holds strokes "x1,y1,x2,y2;..." with an optional '|' suffix. They are
            // shifted so the drawing starts near 0,0, turned into an image by SignatureControl,
            // and drawn over every widget of the field. Any exception is logged only, so the field
            // is left blank with nothing drawn.
            try
            {
                PDFTextBoxField pdfTextBoxSignature = ((PDFTextBoxField)field);
                // The text is cleared first so that the raw coordinate string does not appear in
                // the field under the drawn image.
                pdfTextBoxSignature.Text = string.Empty;

                WriteToLog("signature is:" + currentAnswer.ToString());

                string[] lines = answer.Split(';');

                // Everything after the first '|' is dropped; only the stroke list before it is
                // drawn.
                if (answer.Contains("|"))
                {
                    string[] splitAnswer = answer.Split('|');
                    lines = splitAnswer[0].Split(';');
                }

                //new sig is now:4,4,37,4;37,4,26,22;26,22,26,35;26,35,37,35;
                System.Collections.ArrayList linesToDraw = new System.Collections.ArrayList();

                // Minimums start at int.MaxValue and maximums at 0, so the loop's first stroke
                // sets the box and later strokes only widen it.
                int minX = int.MaxValue;
                int minY = int.MaxValue;
                int maxX = 0;
                int maxY = 0;

                foreach (string line in lines)
                {
                    LineToDraw lineToDraw = new LineToDraw();

                    // Pieces without exactly four numbers are skipped, including the empty piece
                    // after a trailing ';'. A non-numeric value makes int.Parse throw, and the
                    // outer catch abandons the whole signature.
                    string[] lineCoordinates = line.Split(',');

                    //4,4,37,4; < this is one line
                    // draw from 4,4 to 37,4
                    if (lineCoordinates.Length == 4)
                    {
                        lineToDraw.StartX = int.Parse(lineCoordinates[0].ToString());
                        if (lineToDraw.StartX < minX) { minX = lineToDraw.StartX; }
                        if (lineToDraw.StartX > maxX) { maxX = lineToDraw.StartX; }
                        lineToDraw.StartY = int.Parse(lineCoordinates[1].ToString());
                        if (lineToDraw.StartY < minY) { minY = lineToDraw.StartY; }
                        if (lineToDraw.StartY > maxY) { maxY = lineToDraw.StartY; }
                        lineToDraw.EndX = int.Parse(lineCoordinates[2].ToString());
                        if (lineToDraw.EndX < minX) { minX = lineToDraw.EndX; }
                        if (lineToDraw.EndX > maxX) { maxX = lineToDraw.EndX; }
                        lineToDraw.EndY = int.Parse(lineCoordinates[3].ToString());
                        if (lineToDraw.EndY < minY) { minY = lineToDraw.EndY; }
                        if (lineToDraw.EndY > maxY) { maxY = lineToDraw.EndY; }

                        linesToDraw.Add(lineToDraw);
                    }

                }

                // Worked example: strokes "4,4,37,4;37,4,26,22" give minX 4, minY 4, maxX 37 and
                // maxY 22. After padding, minX and minY are 1. The size becomes 36 by 21, and the
                // strokes are rewritten as "3,3,36,3;36,3,25,21;". So the padding sits on the left
                // and top, and the farthest point touches the right and bottom edges.
                minX = minX - 3; // 3 pixel padding
                minY = minY - 3; // 3 pixel padding

                maxX = maxX - minX;
                maxY = maxY - minY;

                answer = string.Empty;

                for (int lineCount = 0; lineCount < linesToDraw.Count; lineCount++)
                {
                    LineToDraw lineToDraw = (LineToDraw)linesToDraw[lineCount];

                    answer = answer + (lineToDraw.StartX - minX) + ",";
                    answer = answer + (lineToDraw.StartY - minY) + ",";
                    answer = answer + (lineToDraw.EndX - minX) + ",";
                    answer = answer + (lineToDraw.EndY - minY) + ";";
                }

                // recalculate max x and y into sig width and height.
                this.WriteToLog("new sig is now:" + answer + " minX and minY:" + minX + " " + minY + " maxX and maxY:" + maxX.ToString() + " " + maxY.ToString());

                // SignatureControl receives the box size and the shifted strokes, and its image is
                // what gets placed on the page.
                SignatureControl sc = new SignatureControl(maxX, maxY, answer);

                for (int i = 0; i < pdfTextBoxSignature.Widgets.Count; i++)
                {
                    // For every widget of the field, the image is drawn at the widget's left and
                    // top and sized to its appearance width and height, using the library's
                    // keep-aspect-ratio option set to Width. A widget whose appearance is not a
                    // form XObject makes the cast throw, ending the drawing.
                    page.Canvas.DrawImage(sc.image, pdfTextBoxSignature.Widgets[i].DisplayRectangle.Left, pdfTextBoxSignature.Widgets[i].DisplayRectangle.Top, ((PDFFormXObject)pdfTextBoxSignature.Widgets[i].Appearance).Width, ((PDFFormXObject)pdfTextBoxSignature.Widgets[i].Appearance).Height, 0, PDFKeepAspectRatio.Width);
                }

            }
            catch (Exception ex)
            {
                this.WriteToLog("PopulateForm signature:" + ex.ToString());
            }
        }

        /// <summary>
        /// Contains x and y start and end coordinates of a draw line request for a signature
        /// </summary>
        private struct LineToDraw
        {
            /// <summary>
            /// One stroke of a signature, from the start point to the end point in the answer's own
            /// coordinate units.
            /// </summary>
            public int StartX;
            public int StartY;
            public int EndX;
            public int EndY;
        }

        /// <summary>
        /// Decodes XML reserved characters
        /// </summary>
        /// <param name="xml">XML to decode</param>
        /// <returns></returns>
        private string DecodeXML(string xml)
        {
            // "&amp;" is replaced first, so an escaped entity such as "&amp;lt;" decodes one more
            // level, to "<".
            xml = xml
               .Replace("&amp;", "&")
               .Replace("&lt;", "<")
               .Replace("&gt;", ">")
               .Replace("&quot;", "\"")
               .Replace("&apos;", "'")
               .Replace("&#xD;", "\r")
               .Replace("&#xA;", "\n");

            // Attribute values read through XmlNode.Value have already had one level of entities
            // resolved by the XML parser. These replacements therefore act on text that was
            // escaped a second time. Entities not listed, such as other numeric character
            // references, are returned unchanged.
            return xml;
        }

        /// <summary>
        /// Sets currentField to the contents of exactFieldName, no search is performed, so if the PDF Field does not exist an exception will be thrown
        /// </summary>
        /// <param name="exactFieldName">The Name of the PDF Field</param>
        private void GetExactField(string exactFieldName)
        {
            // Elsewhere the code treats a null result from the Fields indexer as a missing field.
            // An unknown name can therefore leave currentField null instead of reaching the catch,
            // which covers failures such as currentPage being null.
            try
            {
                currentField = currentPage.Form.Fields[exactFieldName];
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Callback function to add another page from a template
        /// </summary>
        /// <param name="template">The PDF template</param>
        /// <param name="pageNumber">The page number to add from</param>
        /// <returns>A PDFPage</returns>
        public PDFPage AddPage(PDFFile template, int pageNumber)
        {
            // Used as the custom-form callback. pageNumber is a 0-based template index, and the added
            // page becomes the current page.
            PDFDocument pdfDocTemp = new PDFDocument();
            // pageNumber is 0-based, unlike the 1-based NEWPAGE argument. Each call adds a
            // separate one-page document, which also becomes currentPage for the sections that
            // follow.
            pdfDocTemp.Pages.Insert(0, template.ExtractPage(pageNumber));
            pdfDocuments.Add(pdfDocTemp);
            currentPage = (PDFDocument)pdfDocuments[pdfDocuments.Count - 1];

            // Returns the page object inside the newly stored document, so drawing on it changes
            // the page that the final loop saves.
            return currentPage.Pages[0];
        }

        /// <summary>
        /// Extracts a field from the document. Does a deep seek for PDFFields based on the varaible inputs. If the PDF Field cannot be found, null is returned.
        /// </summary>
        /// <param name="pdfValue">The value of the XML pdftype</param>
        /// <param name="sectionCount">The current section or page count</param>
        /// <param name="questionCount">The current question count</param>
        /// <param name="answer">The current answer</param>
        /// <param name="currentPage">The PDF Document that we are currently adding forms to (a page)</param>
        /// <returns></returns>
        private PDFField GetField(string pdfValue, int sectionCount, int questionCount, string answer, PDFDocument currentPage)
        {
            // Five candidate names are tried in order, and the first that exists wins. For
            // example, pdf "name", section 2, question 3 and answer "Y" try "name", "2#name",
            // "2#3", "2#name#Y", then "2#3#Y". null means none exist.
            PDFField retPDFField = null;

            string[] fieldNames = { pdfValue, sectionCount.ToString() + "#" + pdfValue, sectionCount.ToString() + "#" + questionCount.ToString(), sectionCount.ToString() + "#" + pdfValue + "#" + answer, sectionCount.ToString() + "#" + questionCount.ToString() + "#" + answer };

            // count only feeds the log line, recording which of the five patterns matched.
            int count = 0;

            foreach (string fieldName in fieldNames)
            {
                WriteToLog("FieldName:" + fieldName);
                // A null currentPage makes this line throw. When called from NEWROW, that
                // exception is rethrown by the command loop's catch.
                if (currentPage.Form.Fields[fieldName] != null)
                {
                    retPDFField = currentPage.Form.Fields[fieldName];
                    WriteToLog("Found field with name:" + fieldName + " and count:" + count.ToString());
                    break;
                }
                count++;
            }


            return retPDFField;
        }

        /// <summary>
        /// Sets currentField to the next Field with a partial name matching the fieldPrefix, the resulting match also has to be a blank field.
        /// This function will not find a field that has something typed into it even if the prefix matches
        /// </summary>
        /// <param name="fieldPrefix">Field Prefix</param>
        private void GetNextField(string fieldPrefix)
        {
            // Fields are visited in the form's own order, so "the next field" means the first
            // empty one in that order, e.g. "items#1" before "items#2" only if the form lists them
            // so.
            foreach (PDFField field in currentPage.Form.Fields)
            {
                WriteToLog("GetNextField: comparing: " + field.Name + " to " + fieldPrefix + "#");
                if (field.Name.StartsWith(fieldPrefix + "#"))
                {
                    try
                    {
                        PDFTextBoxField textBoxField = (PDFTextBoxField)field;
                        // Only an exactly empty text counts as free. A field already filled with "
                        // " from a blank answer is treated as used, so GETNEXTFIELD moves past it.
                        if (textBoxField.Text == "")
                        {
                            currentField = field;
                            WriteToLog("GetNextField: found field with prefix:" + fieldPrefix + " fieldname:" + field.Name);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // can't cast to textbox, assuming checkbox, continue seek
                    }
                }
            }
        }

        /// <summary>
        /// Populates a form based on input XML. Instructions under the element pdfannotation, where the name of the element is connector will be executed as part of this function.
        /// </summary>
        /// <param name="pdfDoc"></param>
        /// <returns></returns>
        private PDFDocument PopulateForm(PDFDocument pdfDoc)
        {
            // The loop variable shadows the currentField member, so this pass does not disturb the
            // field selected by the instructions.
            foreach (PDFField currentField in pdfDoc.Form.Fields)
            {
                // A name such as "connector#signature1" splits into "connector" and the key
                // "signature1" used in globalAnswers.
                string[] s = currentField.Name.Split('#');

                if (s[0] == "connector" && s.Length > 1)
                {
                    // Fields named "connector#<key>" whose key contains "signature" are drawn from
                    // globalAnswers[key], on the first page only. A field without an answer is
                    // left empty.
                    if (s[1].Contains("signature") && globalAnswers.ContainsKey(s[1]))
                    {
                        PopulateSignature(currentField, globalAnswers[s[1]], pdfDoc.Pages[0]);
                    }
                }
            }

            return pdfDoc;
        }

        /// <summary>
        /// Sets an answer on a found field, this is used with the SetGlobal and GetGlobal functions. Both of which are a generic way of transferring data between fields.
        /// Available wildcard values are **THISANSWER** and **THISQUESTION**
        /// </summary>
        /// <param name="answer">An answer to set</param>
        private void SetAnswer(string answer)
        {
            try
            {
                // The wildcards are resolved only for text fields. If currentField is not a text
                // box the cast throws, and the checkbox fallback ticks only for a literal "Y", so
                // "**THISANSWER**" there always unticks.
                if (answer == "**THISANSWER**")
                {
                    ((PDFTextBoxField)currentField).Value = currentAnswer;
                }
                else if (answer == "**THISQUESTION**")
                {
                    ((PDFTextBoxField)currentField).Value = currentQuestion;
                }
                else
                {
                    ((PDFTextBoxField)currentField).Value = answer;
                }
            }
            catch (Exception ex)
            {
                // When currentField is null both attempts throw, and the inner catch swallows the
                // second, so nothing is changed.
                try
                {
                    if (answer == "Y")
                    {
                        ((PDFCheckBoxField)currentField).Checked = true;
                    }
                    else
                    {
                        ((PDFCheckBoxField)currentField).Checked = false;
                    }
                }
                catch (Exception ex2)
                {
                }
            }
        }

        /// <summary>
        /// Sets a global key and value to the dictionary of globalAnswers.
        /// Available wildcard values are **THISANSWER** and **THISQUESTION**
        /// </summary>
        /// <param name="name">Key</param>
        /// <param name="value">Value</param>
        private void SetGlobal(string name, string value)
        {
            if (value == "**THISANSWER**")
            {
                value = currentAnswer;
            }
            else if (value == "**THISQUESTION**")
            {
                value = currentQuestion;
            }
            // globalAnswers is the caller's dictionary object, so values set here overwrite any
            // earlier value for the key. They are visible to later USEGLOBAL instructions, to
            // connector signatures, and to the caller after PopulateForm returns.
            globalAnswers[name] = value;
        }

        /// <summary>
        /// Sets a the currentPage to the given pdfDocuments member. Indexes start at 1.
        /// </summary>
        /// <param name="pageNumber">Index number</param>
        private void SetPage(string pageNumber)
        {
            try
            {
                WriteErrorLog("Attempting to set to pageNumber " + pageNumber + " with a document count of " + pdfDocuments.Count);
                // "SETPAGE_1" selects the first page document created. An index past the end is
                // logged and currentPage stays put. A non-numeric argument throws FormatException,
                // which this catch does not handle, so it leaves PopulateForm.
                currentPage = (PDFDocument)pdfDocuments[(Convert.ToInt32(pageNumber) - 1)];
            }
            catch (ArgumentOutOfRangeException ex)
            {
                WriteErrorLog("Page " + pageNumber + " doesn't exist.");
            }
        }

        /// <summary>
        /// Sets a currentType variable for processing to switch. This is used in the PopulateForm function when fields are inserted.
        /// A PDF Filed Type can be selected, if the PDF Field changes types, this can mix up the processing. e.g. Radio and Checkboxes
        /// </summary>
        /// <param name="type">Type of XML element pdftype</param>
        private void SetType(string type)
        {
            // The type stays in force for the rest of this question's instructions; the next
            // question reads its own type attribute again.
            currentType = type;
        }

        /// <summary>
        /// Retruns a string with the first character in upper case.
        /// </summary>
        /// <param name="s">String to uppercase first</param>
        /// <returns>The uppercased first string</returns>
        private string UppercaseFirst(string s)
        {
            // Check for empty string.
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            // Return char and concat substring.
            char[] a = s.ToCharArray();
            // Only index 0 changes, using the current culture's rules; the rest of the string is
            // kept as it was.
            a[0] = char.ToUpper(a[0]);
            return new string(a);
        }

        /// <summary>
        /// Returns a 24 hour time as am or pm
        /// </summary>
        /// <param name="s">24 hour time</param>
        /// <returns>The string with PM or AM appended</returns>
        private string ToAmPm(string s)
        {
            // Check for empty string.
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            // A single character cannot hold a two-digit hour, so it is returned unchanged.
            if (s.Length < 2)
            {
                return s;
            }
            // Return as AM or PM
            string t = s.Substring(0, 2);
            int intTime = 0;

            try
            {
                // The first two characters must be the hour. For example, "7:30" gives "7:", which
                // fails to parse, so the input is returned as it was.
                intTime = int.Parse(t);
            }
            catch (Exception ex)
            {
                // don't process
                return s;
            }

            // Examples: "12:15" gives "12:15 PM", "14:30" gives "2:30 PM", "09:00" gives "09:00
            // AM", and "00:30" stays "00:30 AM". Only afternoon hours lose their leading zero.
            if (intTime == 12)
            {
                return s + " PM";
            }
            else if (intTime > 12)
            {
                intTime = (intTime - 12);

                // Format "##" writes 2 as "2" and 11 as "11". Any hour above 12, including values
                // like 25, is reduced by 12 without further checking.
                return intTime.ToString("##") + s.Substring(2) + " PM";
            }
            else
            {
                return s + " AM";
            }
        }

        /// <summary>
        /// Retrieves a globalAnswer and assigns it to the currentAnswer
        /// </summary>
        /// <param name="name">The Key name of the globalAnswer</param>
        private void UseGlobal(string name)
        {
            try
            {
                // A missing key throws KeyNotFoundException, which is swallowed, so the answer
                // read from the XML is kept.
                currentAnswer = globalAnswers[name];
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Called once per page document after all sections are read. The document it returns
        /// replaces the one passed in.
        /// </summary>
        public delegate PDFDocument ConnectorPopulateForm(PDFDocument pdfDoc);

        /// <summary>
        /// Receives the split CONNCOMMAND instruction with "**THISANSWER**" parts already replaced.
        /// </summary>
        public delegate void ConnectorCommand(string[] arguments);

        /// <summary>
        /// Appends one line with an HH:mm:ss timestamp to a fixed log file path, opening and
        /// closing the file for each line, and only while debugMode is set.
        /// </summary>
        private void WriteToLog(string text)
        {
            if (debugMode)
            {

                System.IO.StreamWriter sw = System.IO.File.AppendText("C:\\genericformslog.txt");
                sw.WriteLine(DateTime.Now.ToString("HH:mm:ss") + ": " + text);
                sw.Close();
            }
        }

        /// <summary>
        /// Same as WriteToLog but written to a separate fixed file, which the page-building and
        /// saving steps use.
        /// </summary>
        private void WriteErrorLog(string text)
        {
            if (debugMode)
            {
                System.IO.StreamWriter sw = System.IO.File.AppendText("C:\\gf_errors.txt");
                sw.WriteLine(DateTime.Now.ToString("HH:mm:ss") + ": " + text);
                sw.Close();
            }
        }

    }
}
