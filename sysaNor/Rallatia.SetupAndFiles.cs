/*
 * Builds the XML messages that set up a user's device and handles some incoming file and data
 * messages, reading from an Access database through accessConnection and a SQLite database through
 * mservConnection. The Generate methods each return a <data> document as a string, and the Send
 * methods queue those strings for one user with saveOutQMessage: setup forms, checklists, extra
 * forms, stores and reasons. CreateJobPart and CreateJobAsset add rows for a job to Access tables.
 * MobileDBTable copies Access rows marked Add, Update or Delete into a SQLite table and records
 * their XML in mobileDBChangesXML and mobileDBDeletesXML. The rest are helpers for XML escaping,
 * date clamping, block decoding, file download and path checks.
 */
using System;
using System.Text;
using System.Web;
using System.Xml;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using GenericFormsDLL;
using EACompression;
using System.ServiceProcess;
using System.Collections;
using System.Collections.Generic;

namespace sysaNor
{
    partial class Rallatia 
    {
        #region Utility Methods

        /// <summary>
        /// Checks if a table exist in the database
        /// </summary>
        /// <param name="sTable">Table name to check</param>
        /// <returns>True or False</returns>
        private bool TableExist(string sTable)
        {
            //Empty params to return collection
            string[] restrictions = new string[4];

            // The OLE DB Columns schema takes four restrictions in the order catalog, schema,
            // table, column. Setting only index 2 limits the result to the columns of sTable, and
            // the null entries leave the other parts unfiltered.
            restrictions[2] = sTable;

            DataTable dtable = new DataTable();

            dtable = accessConnection.GetSchema("Columns", restrictions);

            // A table that exists returns one row per column, so any row means it exists. An
            // unknown name gives an empty table and therefore false.
            return dtable.Rows.Count > 0;
        }
        #endregion

        #region Fill initial data
        /// <summary>
        /// Builds the NEW_SETUP message: root flags taken from the user's permissions and system
        /// parameters, the common faults, and two fixed form definitions, SLV and SLI, with their
        /// asset questions. There is no try block here, so an exception from a helper or from
        /// malformed fault XML reaches the caller.
        /// </summary>
        private string GenerateSetupXML(int iUserID)
        {
            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.LoadXml("<data/>");

            XmlElement rootNode = xmlDoc.DocumentElement;

            rootNode.SetAttribute("type", "NEW_SETUP");
            // The permission checks are written as Y/N flags. The AdditionalForms flag below uses
            // TRUE/FALSE instead.
            if (UserCanSeePrices(iUserID))
            {
                rootNode.SetAttribute("showPrices", "Y");
            }
            else
            {
                rootNode.SetAttribute("showPrices", "N");
            }
            if (UserCanTransferStock(iUserID))
            {
                rootNode.SetAttribute("showStockTransfer", "Y");
            }
            else
            {
                rootNode.SetAttribute("showStockTransfer", "N");
            }
            // The parameter is matched case-insensitively against "YES", the same test SendSetup
            // uses, so this flag agrees with whether SendSetup goes on to queue the extra form
            // messages.
            rootNode.SetAttribute("AdditionalForms", (GetSystemParam("AdditionalForms").ToUpper() == "YES" ? "TRUE" : "FALSE"));

            //Common faults
            XmlElement cFault = xmlDoc.CreateElement("commonfaults");
            rootNode.AppendChild(cFault);

            // InnerXml parses the returned string as a fragment of child nodes. It must therefore
            // be well-formed, or an XmlException ends the whole method.
            cFault.InnerXml = GenerateCommonFaultsXml();

            XmlElement formsNode = xmlDoc.CreateElement("forms");
            rootNode.AppendChild(formsNode);

            // Each form starts with completion, name and signature flags set to "N" and numassets
            // "0", so the device begins with an empty, unfinished form.
            XmlElement formNode = xmlDoc.CreateElement("form");
            formsNode.AppendChild(formNode);

            formNode.SetAttribute("compl", "N");
            formNode.SetAttribute("formlabel", "Total Number");
            formNode.SetAttribute("name1", "N");
            formNode.SetAttribute("name2", "N");
            formNode.SetAttribute("numassets", "0");
            formNode.SetAttribute("sign1", "N");
            formNode.SetAttribute("sign2", "N");

            formNode.SetAttribute("type", "SLV");   // LorraLor View

            // Every form gets its four containers in the same order: qs, assets, aqs and aas. In
            // this form only aas receives questions; the other three stay empty.
            XmlElement questionsNode = xmlDoc.CreateElement("qs");
            formNode.AppendChild(questionsNode);

            XmlElement assetsNode = xmlDoc.CreateElement("assets");
            formNode.AppendChild(assetsNode);

            XmlElement aquestionsNode = xmlDoc.CreateElement("aqs");
            formNode.AppendChild(aquestionsNode);

            XmlElement aassetsNode = xmlDoc.CreateElement("aas");
            formNode.AppendChild(aassetsNode);

            // The four asset questions use M_CheckKey 1 to 4. Each starts with an empty answer, is
            // not mandatory (M_Mandatory "0"), and has an empty <sels/> list unless its type is
            // List.
            XmlElement questionNode = xmlDoc.CreateElement("q");
            aassetsNode.AppendChild(questionNode);
            questionNode.SetAttribute("answer", "");
            questionNode.SetAttribute("M_CheckKey", "1");
            questionNode.SetAttribute("M_Mandatory", "0");
            questionNode.SetAttribute("M_Description", "Installation Date (Enter if known or tick the unknown checkbox if not)");
            questionNode.SetAttribute("M_AttributeType", "DATE");
            questionNode.InnerXml = "<sels/>";

            questionNode = xmlDoc.CreateElement("q");
            aassetsNode.AppendChild(questionNode);
            questionNode.SetAttribute("answer", "");
            questionNode.SetAttribute("M_CheckKey", "2");
            questionNode.SetAttribute("M_Mandatory", "0");
            // min and max bound the numeric answer to 1..99, matching the range given in the
            // description text.
            questionNode.SetAttribute("min", "1");
            questionNode.SetAttribute("max", "99");
            questionNode.SetAttribute("M_Description", "Warranty Time Amount (Optional and if present a number between 1 and 99, for example '2' if it is '2 years')");
            questionNode.SetAttribute("M_AttributeType", "Numeric");
            questionNode.InnerXml = "<sels/>";

            questionNode = xmlDoc.CreateElement("q");
            aassetsNode.AppendChild(questionNode);
            questionNode.SetAttribute("answer", "");
            questionNode.SetAttribute("M_CheckKey", "3");
            questionNode.SetAttribute("M_Mandatory", "0");
            questionNode.SetAttribute("M_Description", "Warranty Time Units (Optional but should be entered if previous attribute 'Warranty Time Amount' was entered)");
            questionNode.SetAttribute("M_AttributeType", "List");
            // A List question offers its choices as <s> elements. code is the stored value and sel
            // is the label shown, for example code "MTH" with label "Month(s)".
            questionNode.InnerXml = "<sels>" +
                "<s code=\"NA\" sel=\"(N/A)\"/>" +
                "<s code=\"WK\" sel=\"Week(s)\"/>" +
                "<s code=\"MTH\" sel=\"Month(s)\"/>" +
                "<s code=\"YR\" sel=\"Year(s)\"/>" +
                "</sels>";

            questionNode = xmlDoc.CreateElement("q");
            aassetsNode.AppendChild(questionNode);
            questionNode.SetAttribute("answer", "");
            questionNode.SetAttribute("M_CheckKey", "4");
            questionNode.SetAttribute("M_Mandatory", "0");
            questionNode.SetAttribute("M_Description", "Asset Notes (Optional unlimited text but keep it short if you can)");
            questionNode.SetAttribute("M_AttributeType", "Text");
            questionNode.InnerXml = "<sels/>";
            
            //LorraLor Install
            XmlElement formNode2 = xmlDoc.CreateElement("form");
            formsNode.AppendChild(formNode2);

            formNode2.SetAttribute("compl", "N");
            formNode2.SetAttribute("formlabel", "Total Number");
            formNode2.SetAttribute("name1", "N");
            formNode2.SetAttribute("name2", "N");
            formNode2.SetAttribute("numassets", "0");
            formNode2.SetAttribute("sign1", "N");
            formNode2.SetAttribute("sign2", "N");

            formNode2.SetAttribute("type", "SLI");  // LorraLor Install

            XmlElement questionsNode2 = xmlDoc.CreateElement("qs");
            formNode2.AppendChild(questionsNode2);

            XmlElement assetsNode2 = xmlDoc.CreateElement("assets");
            formNode2.AppendChild(assetsNode2);

            XmlElement aquestionsNode2 = xmlDoc.CreateElement("aqs");
            formNode2.AppendChild(aquestionsNode2);

            // This is the only aqs question in either form. Its check key and order key are both
            // 60000, it has M_CheckType "6", and it is a YesNo prompt asking the user to edit the
            // asset.
            XmlElement qNode = xmlDoc.CreateElement("q");
            aquestionsNode2.AppendChild(qNode);
            qNode.SetAttribute("answer", "");
            qNode.SetAttribute("M_CheckKey", "60000");
            qNode.SetAttribute("M_OrderKey", "60000");
            qNode.SetAttribute("M_CheckType", "6");
            qNode.SetAttribute("M_Mandatory", "0");
            qNode.SetAttribute("M_Description", "Please EDIT the asset and amend any fields such as 'Location' and 'Serial Number'");
            qNode.SetAttribute("M_AttributeType", "YesNo");
            qNode.InnerXml = "<sels/>";

            XmlElement aassetsNode2 = xmlDoc.CreateElement("aas");
            formNode2.AppendChild(aassetsNode2);

            // These four aas questions repeat the SLV ones attribute for attribute. They are built
            // separately, so a change to one set does not carry over to the other.
            XmlElement qNode2 = xmlDoc.CreateElement("q");
            aassetsNode2.AppendChild(qNode2);
            qNode2.SetAttribute("answer", "");
            qNode2.SetAttribute("M_CheckKey", "1");
            qNode2.SetAttribute("M_Mandatory", "0");
            qNode2.SetAttribute("M_Description", "Installation Date (Enter if known or tick the unknown checkbox if not)");
            qNode2.SetAttribute("M_AttributeType", "DATE");
            qNode2.InnerXml = "<sels/>";

            qNode2 = xmlDoc.CreateElement("q");
            aassetsNode2.AppendChild(qNode2);
            qNode2.SetAttribute("answer", "");
            qNode2.SetAttribute("M_CheckKey", "2");
            qNode2.SetAttribute("M_Mandatory", "0");
            qNode2.SetAttribute("min", "1");
            qNode2.SetAttribute("max", "99");
            qNode2.SetAttribute("M_Description", "Warranty Time Amount (Optional and if present a number between 1 and 99, for example '2' if it is '2 years')");
            qNode2.SetAttribute("M_AttributeType", "Numeric");
            qNode2.InnerXml = "<sels/>";

            qNode2 = xmlDoc.CreateElement("q");
            aassetsNode2.AppendChild(qNode2);
            qNode2.SetAttribute("answer", "");
            qNode2.SetAttribute("M_CheckKey", "3");
            qNode2.SetAttribute("M_Mandatory", "0");
            qNode2.SetAttribute("M_Description", "Warranty Time Units (Optional but should be entered if previous attribute 'Warranty Time Amount' was entered)");
            qNode2.SetAttribute("M_AttributeType", "List");
            qNode2.InnerXml = "<sels>" +
                "<s code=\"NA\" sel=\"(N/A)\"/>" +
                "<s code=\"WK\" sel=\"Week(s)\"/>" +
                "<s code=\"MTH\" sel=\"Month(s)\"/>" +
                "<s code=\"YR\" sel=\"Year(s)\"/>" +
                "</sels>";

            qNode2 = xmlDoc.CreateElement("q");
            aassetsNode2.AppendChild(qNode2);
            qNode2.SetAttribute("answer", "");
            qNode2.SetAttribute("M_CheckKey", "4");
            qNode2.SetAttribute("M_Mandatory", "0");
            qNode2.SetAttribute("M_Description", "Asset Notes (Optional unlimited text but keep it short if you can)");
            qNode2.SetAttribute("M_AttributeType", "Text");
            qNode2.InnerXml = "<sels/>";

            // The document goes back as a serialized string, which is what saveOutQMessage takes.
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds a NEW_STORES message with one &lt;s code desc&gt; element per row of
        /// tblPartSource in the Access database.
        /// </summary>
        private string GenerateStoresXML()
        {
            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.LoadXml("<data/>");

            XmlElement rootNode = xmlDoc.DocumentElement;

            rootNode.SetAttribute("type", "NEW_STORES");

            XmlElement storesNode = xmlDoc.CreateElement("stores");
            rootNode.AppendChild(storesNode);

            XmlNode xNode = xmlDoc.DocumentElement;

            XmlElement xStore;

            OleDbDataReader reader = null;
            string sqlQuery = "select * from tblPartSource";
            try
            {
                OleDbCommand cmdstores = new OleDbCommand(sqlQuery, accessConnection);
                reader = cmdstores.ExecuteReader();

                while (reader.Read())
                {
                    xStore = xmlDoc.CreateElement("s");
                    storesNode.AppendChild(xStore);
                    // The code is unboxed as int, so M_SourceCode must be an Int32 column. A null
                    // or differently typed value throws, which ends the loop and leaves only the
                    // stores added so far.
                    xStore.SetAttribute("code", Convert.ToString((int)reader["M_SourceCode"]));
                    // A null description becomes an empty string so that the attribute is always
                    // present.
                    xStore.SetAttribute("desc", (DBNull.Value.Equals(reader["M_SourceDescription"]) ? "" : (string)reader["M_SourceDescription"]));
                }
            }
            catch (Exception e)
            {
                // Errors are only logged. The method still returns the document with whatever
                // stores were added before the failure, possibly none.
                WriteErrorLog(e.Message);
            }
            finally
            {
                // The reader is closed in finally so that it does not stay open on the shared
                // Access connection after an error.
                if (reader != null) { reader.Close(); }
            }
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds a checklist message from the SQLite survey tables. It walks from surveys to
        /// sections ordered by iOrder, then to each section's questions ordered by iOrder, and
        /// gives each question a &lt;list&gt; of dropdown values when its type is mapped in
        /// SurveyQuestionType.
        /// </summary>
        private string GenerateChecklistXML()
        {
            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.LoadXml("<data/>");

            XmlElement rootNode = xmlDoc.DocumentElement;

            rootNode.SetAttribute("type", "checklist");

            XmlElement cklNode = xmlDoc.CreateElement("checklists");
            rootNode.AppendChild(cklNode);

            // These DataSets are reused across loop iterations. Each one is cleared just before it
            // is refilled, so its Tables[0] holds only the rows of the current survey, section or
            // question.
            DataSet dsSurvey = new DataSet();
            DataSet dsSurveySect = new DataSet();
            DataSet dsSurveyQ = new DataSet();
            DataSet dsSurveyType = new DataSet();
            DataSet dsSurveyVal = new DataSet();

            try
            {
                SQLiteDataAdapter d1Survey;

                // Only include the 'Worksheet' survey in the data for the device
                d1Survey = new SQLiteDataAdapter("select * from Survey WHERE cSurvey = 'Worksheet'", mservConnection); // Get surveys

                // The survey rows go into a table named "Survey". With the filter above, only
                // surveys named 'Worksheet' are walked.
                d1Survey.Fill(dsSurvey, "Survey");

                foreach (DataRow drSurvey in dsSurvey.Tables[0].Rows)
                {
                    SQLiteCommand cmdSect = new SQLiteCommand("select * from SurveySection where SurveySection.cSurvey = @survey order by iOrder", mservConnection);
                    cmdSect.Parameters.AddWithValue("@survey", (string)drSurvey["cSurvey"]);

                    SQLiteDataAdapter d1SurveySect = new SQLiteDataAdapter(cmdSect);

                    // Clear removes rows but keeps the table, and Fill adds rows back into that
                    // same table, so sections of an earlier survey do not pile up. This is only
                    // sound because the section loop for the previous survey has already finished.
                    dsSurveySect.Clear();

                    d1SurveySect.Fill(dsSurveySect);

                    foreach (DataRow drSurveySect in dsSurveySect.Tables[0].Rows)
                    {
                        XmlElement secNode = xmlDoc.CreateElement("checklist");

                        cklNode.AppendChild(secNode); //<checklist

                        // Each section becomes its own <checklist>, named after cSection, directly
                        // under <checklists>. Two surveys with the same section name would
                        // therefore give two checklists with that name.
                        secNode.SetAttribute("name", (string)drSurveySect["cSection"]);

                        XmlElement qsNode = xmlDoc.CreateElement("questions");

                        secNode.AppendChild(qsNode); //<questions

                        SQLiteCommand cmdSurveyQ = new SQLiteCommand("select * from SurveyQuestion where cSurvey = @survey and cSection = @section order by iOrder", mservConnection);
                        cmdSurveyQ.Parameters.AddWithValue("@survey", (string)drSurveySect["cSurvey"]);
                        cmdSurveyQ.Parameters.AddWithValue("@section", (string)drSurveySect["cSection"]);

                        SQLiteDataAdapter d1SurveyQ = new SQLiteDataAdapter(cmdSurveyQ);

                        dsSurveyQ.Clear();

                        d1SurveyQ.Fill(dsSurveyQ);

                        foreach (DataRow drSurveyQ in dsSurveyQ.Tables[0].Rows)
                        {
                            // The question's own cType is the starting point. It is sent unchanged
                            // as the type when no mapping row exists.
                            string sDropdownType = (string)drSurveyQ["cType"];
                            string sDropdownName = String.Empty;

                            SQLiteCommand cmdSurveyType = new SQLiteCommand("select * from SurveyQuestionType where cSurvey = @survey and cType = @type", mservConnection);
                            cmdSurveyType.Parameters.AddWithValue("@survey", (string)drSurveySect["cSurvey"]);
                            cmdSurveyType.Parameters.AddWithValue("@type", sDropdownType); // get mapped type

                            SQLiteDataAdapter d1SurveyType = new SQLiteDataAdapter(cmdSurveyType);

                            dsSurveyType.Clear();

                            d1SurveyType.Fill(dsSurveyType);
                            XmlElement qNode = xmlDoc.CreateElement("q");

                            qsNode.AppendChild(qNode); // <q

                            XmlElement qListNode = xmlDoc.CreateElement("list");
                            qNode.AppendChild(qListNode); // <list
                            // With a mapping row, dropdownname records the original cType and the
                            // type becomes cFormType. Without one, dropdownname stays empty and
                            // the <list> stays empty.
                            if (dsSurveyType.Tables[0].Rows.Count > 0)
                            {
                                sDropdownName = sDropdownType;// Record which dropdown is being populated for the question

                                DataRow drSurveyType = dsSurveyType.Tables[0].Rows[0]; // Should be only 1 row
                                // For example, a question of cType "Condition" mapped to cFormType
                                // "List" is sent with type "List" and dropdownname "Condition".
                                // Only the first mapping row is used.
                                sDropdownType = (string)drSurveyType["cFormType"]; // Change desk type to form type

                                SQLiteCommand cmdSurveyVal = new SQLiteCommand("select * from SurveyQuestionTypeValues where cSurvey = @survey and cType = @type", mservConnection);
                                cmdSurveyVal.Parameters.AddWithValue("@survey", (string)drSurveySect["cSurvey"]);
                                // Values are looked up by the original cType held in
                                // sDropdownName, not by the form type that sDropdownType now
                                // holds.
                                cmdSurveyVal.Parameters.AddWithValue("@type", sDropdownName);

                                SQLiteDataAdapter d1SurveyVal = new SQLiteDataAdapter(cmdSurveyVal);

                                dsSurveyVal.Clear();

                                d1SurveyVal.Fill(dsSurveyVal);
                                foreach (DataRow drSurveyVal in dsSurveyVal.Tables[0].Rows)
                                {
                                    XmlElement vNode = xmlDoc.CreateElement("v");
                                    qListNode.AppendChild(vNode);
                                    // The same cDesc text is used as both the stored value and the
                                    // displayed text.
                                    vNode.SetAttribute("value", (string)drSurveyVal["cDesc"]);
                                    vNode.SetAttribute("text", (string)drSurveyVal["cDesc"]);
                                }
                            }
                            // The attributes are set after the list is built because sDropdownType
                            // and sDropdownName are only final at this point. labelwidth, lines
                            // and readonly are fixed values for every question.
                            qNode.SetAttribute("ID", (string)drSurveyQ["cQuestion"]);
                            qNode.SetAttribute("text", (string)drSurveyQ["cText"]);
                            qNode.SetAttribute("type", sDropdownType);
                            qNode.SetAttribute("labelwidth", "100");
                            qNode.SetAttribute("dropdownname", sDropdownName);
                            qNode.SetAttribute("lines", "1");
                            qNode.SetAttribute("readonly", "N");
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // A failure anywhere is logged with the method name, and the checklists built so
                // far are still returned.
                WriteErrorLog("GenerateChecklistXML: " + e.Message);
            }
            return xmlDoc.OuterXml;
        }

        //Send all initalization data
        public void SendReasons(int iUserID)
        {
            // Queues the reason list built by GenerateReasonXML for the user.
            saveOutQMessage(iUserID, GenerateReasonXML());
        }

        /// <summary>
        /// Queues the setup message first, then the checklists, then one message per additional
        /// form, so the device receives them in that order.
        /// </summary>
        public void SendSetup(int iUserID)
        {
            saveOutQMessage(iUserID, GenerateSetupXML(iUserID));
            saveOutQMessage(iUserID, GenerateChecklistXML());

            // Same case-insensitive "YES" test as the AdditionalForms flag in GenerateSetupXML.
            if (GetSystemParam("AdditionalForms").ToUpper().Equals("YES"))
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT _id FROM AdditionalForms", mservConnection);
                SQLiteDataAdapter d = new SQLiteDataAdapter(cmd);
                DataSet ds = new DataSet();
                d.Fill(ds);

                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // SQLite returns integer columns as Int64, so _id is unboxed as Int64 and not
                    // as int.
                    saveOutQMessage(iUserID, GenerateAndroidFormXml((Int64)dr["_id"]));
                }
            }
        }

        public void SendStores(int iUserID)
        {
            // Queues the store list for the user. If the Access query failed, the list is empty.
            saveOutQMessage(iUserID, GenerateStoresXML());
        }
        #endregion

        #region Process XML Rcpts

        /// <summary>
        /// Add part to job
        /// </summary>
        /// <param name="job">Job code</param>
        /// <param name="sourceKey">Source code of the part</param>
        /// <param name="partKey">Part key</param>
        /// <param name="partQty">Quantity of the part</param>
        /// <returns></returns>
        private String CreateJobPart(string job, int sourceKey, int partKey, decimal partQty)
        {
            OleDbDataReader reader = null;
            int iDispOrder = 0;

            const string sResult = "Processed";

            // get last display order for job
            try
            {
                // The job's current highest display order decides where the new part goes in the
                // list.
                OleDbCommand cmd = new OleDbCommand("select max(M_DisplayOrder) from tblJobPart where M_JobCode = @job", accessConnection);
                cmd.Parameters.AddWithValue("@job", job);
                object max = cmd.ExecuteScalar();

                // A job with no parts returns DBNull from MAX, which gives 0. Parts at orders 1, 2
                // and 5 give 5.
                iDispOrder = DBNull.Value.Equals(max) ? 0 : (int)max;
            }
            catch (Exception e)
            {
                // When the lookup fails the error is only logged and iDispOrder stays 0, so the
                // part is still inserted with display order 1.
                WriteErrorLog("Get last display order:" + e.Message);
            }
            finally
            {
                
            }
            // Continuing the examples, an empty job gets order 1 and the job with max 5 gets order
            // 6.
            iDispOrder = iDispOrder + 1;

            try
            {
                OleDbCommand cmd = new OleDbCommand("select * from tblPart where M_PartKey = @partkey", accessConnection);
                cmd.Parameters.AddWithValue("@partkey", partKey);
                reader = cmd.ExecuteReader();

                // One tblJobPart row is inserted for each matching tblPart row. An unknown part
                // key inserts nothing, and several matches would share the same display order.
                while (reader.Read())
                {
                    OleDbCommand cmdInsert = new OleDbCommand("insert into tblJobPart " +
                        "(M_JobCode,M_DisplayOrder,M_SourceCode,M_PartKey,M_PartCode,M_Description,M_Quantity,M_CategoryCode,M_SubCategoryCode) " +
                        "values (@job,@displayorder,@sourcecode,@partkey,@partcode,@description,@qty,0,0)", accessConnection);
                    try
                    {
                        // OleDb binds parameters by position, not by name, so these calls must
                        // follow the order of the placeholders in the INSERT statement.
                        cmdInsert.Parameters.AddWithValue("@job", job);
                        cmdInsert.Parameters.AddWithValue("@displayorder", iDispOrder);
                        cmdInsert.Parameters.AddWithValue("@sourcecode", sourceKey);
                        cmdInsert.Parameters.AddWithValue("@partkey", partKey);
                        // Null part codes and descriptions are stored as empty strings. Category
                        // and subcategory are always 0 in the SQL itself.
                        cmdInsert.Parameters.AddWithValue("@partcode", (DBNull.Value.Equals(reader["M_PartCode"]) ? "" : (string)reader["M_PartCode"]));
                        cmdInsert.Parameters.AddWithValue("@description", (DBNull.Value.Equals(reader["M_Description"]) ? "" : (string)reader["M_Description"]));
                        cmdInsert.Parameters.AddWithValue("@qty", partQty);

                        cmdInsert.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        // A failed insert is only logged, and the loop goes on to any further part
                        // rows.
                        WriteErrorLog("Insert tblJobPart: " + e.Message);
                    }
                }

            }
            catch (Exception e)
            {
                WriteErrorLog("Select tblPart:" + e.Message);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
            }
            // Returns "Processed" in every case, including when the lookups or the insert failed.
            return sResult;
        }

        private string getSiteAssetCodeNextValue(string jobNumber)
        {
            // Site asset code for manually added assets gets the next value based on the
            // 'SiteAssetCode' param in 'tblParameter'. This means that the first manual asset
            // for each job has a unique code. THERE IS OVERLAP WITH THE SITE ASSETS CODE AS THEIR
            // CODES HAVE POSITIVE VALUES. IT MIGHT BE SENSIBLE TO MARK 'MANUALLY' ADDED ASSETS 
            // IN SOME WAY, MAYBE A FIELD OF TABLE 'tblJobAsset' CALLED 'dateCreated' IS CREATED?
         int SAC = 0;
         // A missing, empty or non-numeric parameter counts as 0.
         string strSAC = GetSystemParam("SiteAssetCode");
         if (strSAC != null && strSAC != "")
            {
               try
               {
                  // convert from string to int
                  SAC = int.Parse(strSAC);
               }
               catch (Exception)
               {
                  // if fail set to 0
                  SAC = 0;
               }
            }
         // Stored codes only go downward. For example, "-3" becomes -4 and an empty parameter
         // becomes -1, so successive calls never return the same value unless the parameter is
         // changed elsewhere.
         SAC--; // decrement value
            // convert from int to string
         strSAC = SAC.ToString();
         // The new value is saved before it is returned, so the next call continues from it even
         // if this code is never used.
         SetSystemParam("SiteAssetCode", strSAC);
            return strSAC;
        }
        /// <summary>
        /// Create an Asset for the job
        /// </summary>
        /// <param name="jobNumber">Job number</param>
        /// <param name="M_Location">Asset Location</param>
        /// <param name="M_ModelKey">Model of Asset</param>
        /// <param name="M_SerialNumber">Serial Number of Asset</param>
        /// <param name="M_SiteAssetCode">Site asset code, or 0 for a manually added asset</param>
        /// <returns>Returns the site asset code given to the asset</returns>
        private int CreateJobAsset(string jobNumber, string M_Location, int M_ModelKey, string M_SerialNumber, int M_SiteAssetCode)
        {
            OleDbDataReader reader = null;
            int SAC = 0;
            // if 'site asset code' is 0 then add to list of manually added assets for this job. After inserting
            // the code decrement so that the next manaul asset created for this job gets a unique code.
            if (M_SiteAssetCode == 0)
            {
                try
                {
                    // Manual assets for a job use negative codes, so the smallest negative code is
                    // the most recently assigned one for that job.
                    OleDbCommand cmd = new OleDbCommand("SELECT MIN(M_SiteAssetCode) FROM tblJobAsset WHERE M_JobCode = @job and M_SiteAssetCode < 0", accessConnection);
                    cmd.Parameters.AddWithValue("@job", jobNumber);
                    object obj = cmd.ExecuteScalar();
                    // No negative codes gives DBNull, which becomes 0. Existing codes -1 and -2
                    // give -2.
                    SAC = DBNull.Value.Equals(obj) ? 0 : (int)obj;
                }
                catch (Exception e)
                {
                    WriteErrorLog("CreateJobAsset: get M_SiteAssetCode:" + e.ToString());
                    // Unlike CreateJobPart, failures here are logged and rethrown, so the caller
                    // sees them.
                    throw e; // unable to get site asset code
                }
                // Continuing the examples, the first manual asset of a job gets -1 and the one
                // after -2 gets -3. Codes are unique within a job, not across jobs.
                SAC = SAC - 1; 
            }
            else
            {
                // A non-zero code from the caller is used as given, with no check against existing
                // rows.
                SAC = M_SiteAssetCode;
            }
            // set asset attributes using data from the model table
            try
            {
                OleDbCommand cmd = new OleDbCommand("SELECT * FROM tblAsset WHERE M_ModelKey = @modelkey", accessConnection);
                cmd.Parameters.AddWithValue("@modelkey", M_ModelKey);
                reader = cmd.ExecuteReader();

                // One tblJobAsset row is inserted for each tblAsset row with this model key, all
                // with the same code. An unknown model inserts nothing but still returns the code.
                while (reader.Read())
                {
                    OleDbCommand cmdInsert = new OleDbCommand("INSERT INTO tblJobAsset " +
                        "(M_JobCode, M_TypeCode, M_MakeCode, M_ModelKey, M_SiteAssetCode, M_TypeDescription, M_MakeDescription, M_ModelDescription, " +
                        "M_Location, M_SerialNumber, FaultKey, FaultDescription, ProductKey, SiteProductKey, M_DisplayAsset) " +
                        "VALUES (@JobCode, @TypeCode, @MakeCode, @ModelKey, @SiteAssetCode, @TypeDescription, @MakeDescription, @ModelDescription, " +
                        "@Location, @SerialNumber, @FaultKey, @FaultDesc, @ProductKey, @SiteProductKey, @DisplayAsset)", accessConnection);
                    try
                    {
                        // The make code is unboxed as int, so a null make throws and the insert is
                        // abandoned.
                        int iMake = (int)reader["M_MakeCode"];

                        // Parameters are bound by position, so this order must match the column
                        // list in the INSERT.
                        cmdInsert.Parameters.AddWithValue("@JobCode", jobNumber);

                        cmdInsert.Parameters.AddWithValue("@TypeCode", 0);
                        cmdInsert.Parameters.AddWithValue("@MakeCode", iMake);
                        cmdInsert.Parameters.AddWithValue("@ModelKey", M_ModelKey);
                        cmdInsert.Parameters.AddWithValue("@SiteAssetCode", SAC);

                        cmdInsert.Parameters.AddWithValue("@TypeDescription", "");
                        // The make description comes from GetMakeDesc. The type code and type
                        // description are fixed at 0 and an empty string.
                        cmdInsert.Parameters.AddWithValue("@MakeDescription", GetMakeDesc(iMake));
                        cmdInsert.Parameters.AddWithValue("@ModelDescription", (DBNull.Value.Equals(reader["M_ModelDescription"]) ? "" : (string)reader["M_ModelDescription"]));

                        cmdInsert.Parameters.AddWithValue("@Location", M_Location);
                        cmdInsert.Parameters.AddWithValue("@SerialNumber", M_SerialNumber);
                        cmdInsert.Parameters.AddWithValue("@FaultKey", 0);
                        cmdInsert.Parameters.AddWithValue("@FaultDesc", "(NA)");
                        cmdInsert.Parameters.AddWithValue("@ProductKey", 0);
                        cmdInsert.Parameters.AddWithValue("@SiteProductKey", 0);
                        cmdInsert.Parameters.AddWithValue("@DisplayAsset", (short)-1);
                        cmdInsert.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        // An insert failure is logged here and then again by the outer catch
                        // before it propagates.
                        WriteErrorLog("CreateJobAsset: Insert tblJobAsset:" + e.ToString());
                        throw e; // unable to insert
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while reading the model rows or inserting them ends up here and is
                // rethrown to the caller.
                WriteErrorLog("CreateJobAsset: get asset details:" + e.ToString());
                throw e; // unable to get data
            }
            finally
            {
                if (reader != null) { reader.Close(); }
            }
            // The returned code lets the caller refer to the asset it just created.
            return SAC;
        }
        #endregion

        #region Getting Access into SQLLite

        /// <summary>
        /// Copies the changed rows of a table to the mobile database
        /// </summary>
        /// <param name="mobileConnection">The SQLLite connection</param>        
        /// <param name="tableName">The table Name</param>
        /// <param name="keyNames">The column names that describe the keys</param>
        /// <param name="queryextra">Extra filter to add to the query.</param>
        /// <returns>True to indicate a record/records were changed or replication record added.</returns>
        private bool MobileDBTable(SQLiteConnection mobileConnection, string tableName, string[] keyNames, string queryextra)
        {
            //Get list of columns from SQLite database as this table will always exist there
            SQLiteCommand mycmdGetColumnsMobile = new SQLiteCommand("SELECT * FROM " + tableName, mobileConnection);
            // The SQLite table's columns decide which columns get copied. The reader is only used
            // for its field names and is closed before the copy starts.
            SQLiteDataReader rdrMobileTable = mycmdGetColumnsMobile.ExecuteReader();
            string[] columnNames = new string[rdrMobileTable.FieldCount];
            for (int i = 0; i < rdrMobileTable.FieldCount; i++)
            {
                columnNames[i] = rdrMobileTable.GetName(i);
            }
            rdrMobileTable.Close();

            // Passes the SQLite column list to the overload that does the copying.
            return MobileDBTable(mobileConnection, tableName, keyNames, queryextra, columnNames);
        }

        /// <summary>
        /// This is the actual copy database code.  Where it gets its columns from is no problem as long as
        /// SQLLite has the same columns to say that it only copies what it can.  This to me is a major issue in
        /// that if a column is removed/missed out ... it just fails and no-one is any wiser.
        /// </summary>
        /// <param name="mobileConnection">The SQLLite connection</param>        
        /// <param name="tableName">The table Name</param>
        /// <param name="keyNames">The column names that describe the keys</param>
        /// <param name="queryextra">Extra filter to add to the query.</param>
        /// <param name="columnNames">The column names that are used in the SQLLite table.</param>
        /// <returns>True to indicate a record/records were changed or replication record added.</returns>
        private bool MobileDBTable(SQLiteConnection mobileConnection, string tableName, string[] keyNames, string queryextra, string[] columnNames)
        {
            // Becomes true if any row was created, updated or deleted in the SQLite table.
            bool addToUpdateLog = false;

            //First Add and Updates
            OleDbCommand myCmd = new OleDbCommand("SELECT * FROM " + tableName + " WHERE M_UpdateFlag = 'Add' OR M_UpdateFlag = 'Update'" + queryextra, accessConnection);
            // queryextra is appended directly after the flag condition, so it must be empty or
            // begin with a connector such as " AND ...". It applies only to this Add/Update query.
            OleDbDataAdapter myAdapter = new OleDbDataAdapter(myCmd);
            DataSet myDataSet = new DataSet();
            myAdapter.Fill(myDataSet, tableName);

            foreach (DataRow row in myDataSet.Tables[0].Rows)
            {
                // Only when CreateMobRow reports success is the Access row's flag reset to " ".
                // This takes it out of later Add/Update queries. Rows that fail keep their flag
                // and are picked up again next time.
                if (CreateMobRow(mobileConnection, tableName, keyNames, columnNames, row))
                {
                    addToUpdateLog = true;
                    SetUpdateFlag(tableName, keyNames, row, " ");
                }
            }
            if(myDataSet.Tables[0].Rows.Count > 0)
            {
                // The INSERT/UPDATE XML is built from every row fetched, including rows
                // CreateMobRow did not accept, and is stored under the table name.
                mobileDBChangesXML.Add(tableName, GenerateMobileXML("INSERT/UPDATE", tableName, keyNames, columnNames, myDataSet));
            }

            //Then Deletes
            myCmd.CommandText = "SELECT * FROM " + tableName + " WHERE M_UpdateFlag = 'Delete'";
            // The delete query reuses the same command object with new text and does not include
            // queryextra, so every Delete-flagged row of the table is processed.
            myAdapter = new OleDbDataAdapter(myCmd);
            myDataSet = new DataSet();
            myAdapter.Fill(myDataSet);

            foreach (DataRow row in myDataSet.Tables[0].Rows)
            {
                //Do delete
                if (DeleteMobileRow(mobileConnection, tableName, keyNames, row))
                {
                    // Delete-flagged rows are not reset in this method, so their flag stays
                    // 'Delete'.
                    addToUpdateLog = true;
                }
            }
            if (myDataSet.Tables[0].Rows.Count > 0)
            {
                // The deleted rows are recorded separately from the changes so that both can be
                // sent as their own XML.
                mobileDBDeletesXML.Add(tableName, GenerateMobileXML("DELETE", tableName, keyNames, columnNames, myDataSet));
            }

            // True means at least one row reached the mobile database in this call.
            return addToUpdateLog;
        }
        #endregion

        private string formatXMLString(string s)
        {
            string code = string.Empty;
            // & is replaced first so that the & inside the entities added by the later
            // replacements is not escaped again. For example, "a<b" becomes "a&lt;b", and an
            // existing "&lt;" becomes "&amp;lt;".
            code = System.Text.RegularExpressions.Regex.Replace(s, "&", "&amp;");
            code = System.Text.RegularExpressions.Regex.Replace(code, "<", "&lt;");
            code = System.Text.RegularExpressions.Regex.Replace(code, ">", "&gt;");
            code = System.Text.RegularExpressions.Regex.Replace(code, "'", "&apos;");
            code = System.Text.RegularExpressions.Regex.Replace(code, "\"", "&quot;");
            return code;
        }

        private String Decrypt(String b64EncodedCipher, string modulus, string exponent, int radix)
        {
            // Both the modulus and the exponent are parsed from text in the given radix.
            BigInteger n = new BigInteger(modulus, radix);
            BigInteger d = new BigInteger(exponent, radix);

            String r="";

            int b64start=0;
            while(b64start < b64EncodedCipher.Length)
            {
                // The input is a series of base64 blocks, each followed by '*'. Every block is
                // decoded on its own and the results are joined.
                int b64end=b64EncodedCipher.IndexOf('*', b64start);
                Byte[] encodedBytes = Convert.FromBase64String(b64EncodedCipher.Substring(b64start, b64end-b64start));
                BigInteger crypt = new BigInteger(encodedBytes);
                
                // Each block is raised to the exponent modulo the modulus.
                BigInteger result = crypt.modPow(d, n);
                // The bytes of the result are read as ASCII characters and appended to the output.
                r += new String(System.Text.Encoding.ASCII.GetChars(result.toByteArray()));

                // Skips past the '*' to the start of the next block.
                b64start=b64end+1;
            }
            return r;
        }

        /// <summary>
        /// Constrain dates to safe range to allow UK time zone convertion
        /// </summary>
        /// <param name="inDate"></param>
        /// <returns></returns>
        private DateTime constrainDate(DateTime inDate)
        {
            // The upper bound is midnight on 31 Dec 9999, so any later time that day is also
            // clamped. 9999-12-31 18:00 comes back as 9999-12-31 00:00, and 1850-06-01 comes back
            // as 1900-01-01.
            if (inDate > new DateTime(9999, 12, 31)) return new DateTime(9999, 12, 31);
            if (inDate < new DateTime(1900, 1, 1)) return new DateTime(1900, 1, 1);

            return inDate;
        }
        /// <summary>
        /// Queues a downloadfile message for one user, or for every enabled user when userid is 0.
        /// Any missing attribute, non-numeric user id or database error is logged and returns
        /// "Failed".
        /// </summary>
        private string ProcessSendFile(XmlNode node)
        {
            try
            {
                // 1. Add 'downloadFile' message to users outbox to make sure that they download the new file
                string fileName = node.SelectSingleNode("./@filename").Value;
                // A missing filename or userid attribute makes SelectSingleNode return null, and
                // reading Value then throws into the catch below.
                int fileUserId = Convert.ToInt32(node.SelectSingleNode("./@userid").Value);

                if (fileUserId == 0)
                {
                    // Need to get all enabled users
                    DataSet myDataSet = new DataSet();

                    //Quick close as we are just about to call a message send off
                    DBClose();

                    // Only enabled users (lEnabled = 1) receive the message.
                    SQLiteDataAdapter myAdapter = new SQLiteDataAdapter("SELECT iUserID FROM MUser WHERE lEnabled = 1", mservConnection);
                    myAdapter.Fill(myDataSet, "MUser");

                    DBOpen();

                    // Add message for each user
                    foreach (DataRow row in myDataSet.Tables[0].Rows)
                    {
                        // iUserID comes back from SQLite as Int64, so it is unboxed as long and
                        // then narrowed to int. The file name is escaped because it is placed
                        // inside an attribute value.
                        saveOutQMessage((int)(long)row["iUserID"], "<data type=\"downloadfile\" filename=\"" + EscapeXML(fileName) + "\" />");
                    }
                }

                else
                {
                    SQLiteCommand iCmd = new SQLiteCommand("SELECT lEnabled FROM MUser WHERE iUserID=@userID", mservConnection);
                    iCmd.Parameters.AddWithValue("@userID", fileUserId);
                    // The scalar is unboxed as byte. A user id with no MUser row returns null,
                    // which throws and gives "Failed".
                    bool lEnabled = (byte)iCmd.ExecuteScalar()>0;
                    if (lEnabled)
                    {
                        // Add message for specific user
                        saveOutQMessage(fileUserId, "<data type=\"downloadfile\" filename=\"" + EscapeXML(fileName) + "\" />");
                    }
                }

                // "Processed" is returned even when the named user is disabled and no message was
                // queued.
                return "Processed";
            }
            catch (Exception e)
            {
                WriteErrorLog("ProcessSendFile:" + e.ToString());
                return "Failed";
            }
        }

        private String EscapeXML(String xml)
        {

            //Remove non-XML characters from the string - a fix for the webserver issue as mobiles were attempting multi-select within the question description
            string regexXMLSet = "#x((10?|[2-F])FFF[EF]|FDD[0-9A-F]|7F|8[0-46-9A-F]9[0-9A-F])";
            // Before escaping, anything matching the pattern is removed. IsMatch avoids a Replace
            // call when there is nothing to remove.
            Regex regex = new Regex(regexXMLSet, RegexOptions.IgnoreCase);
            if(regex.IsMatch(xml))
                xml = regex.Replace(xml, string.Empty);

            // & is escaped first so the other entities are not escaped twice. For example, Tom &
            // "Jerry" becomes Tom &amp; &quot;Jerry&quot;.
            xml = xml.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
            return xml;
        }

        /// <summary>
        /// Simple file download
        /// </summary>
        /// <param name="node">XmlNode of the current transmission</param>
        /// <returns>ReceiptStatus string</returns>
        private string ProcessDownloadFile(XmlNode node)
        {
            // Check that PDFTemplates fold exists - if it doesnt then create it.
            string targetDir = installDir + "\\..\\PDFTemplates";
    
            // PDFTemplates sits next to the install directory, one level up. Failing to create it
            // ends the call with "Failed" before anything is downloaded.
            if (!Directory.Exists(targetDir))
            {
                try
                {
                    Directory.CreateDirectory(targetDir);
                }
                catch (Exception e)
                {
                    WriteErrorLog("ProcessDownloadFile: create PDFTemplates directory:" + e.ToString());
                    return "Failed";
                }
            }

            try
            {
                // A missing filename attribute throws here and is caught below as "Failed".
                string filename = node.SelectSingleNode("./@filename").Value;

                // The name has to stay inside both folders, because the file is first downloaded
                // into installDir and then may be moved into targetDir. Names such as "..\x.pdf"
                // or absolute paths are rejected.
                if (!IsPathInsideFolder(installDir, installDir + "\\" + filename) || !IsPathInsideFolder(targetDir, targetDir + "\\" + filename))
                {
                    WriteErrorLog("ProcessDownloadFile: invalid file name: " + filename);
                    return "Failed";
                }

                Hashtable ht = new Hashtable();

                ht.Add("cmd", "download");
                ht.Add("companyID", companyID);
                ht.Add("locationID", locationID);
                ht.Add("filename", filename);

                // The server identifies the file by company, location and file name, sent as
                // posted variables.
                RallatiaWebRequest request = new RallatiaWebRequest(messageServer + "/rallatia/files/files.php");
                request.postVars = ht;
                // The file is always downloaded into the install directory first and then moved
                // according to its name.
                if (request.DownloadFile(installDir + "\\" + filename))
                {
                    // File downloaded - Transfer it to the right location
                    if (filename.Contains("_template"))
                    {
                        // Any existing template of the same name is deleted first because
                        // File.Move does not overwrite. "_template" is matched case-sensitively
                        // anywhere in the name.
                        if (System.IO.File.Exists(targetDir + "\\" + filename)) System.IO.File.Delete(targetDir + "\\" + filename);
                        System.IO.File.Move(installDir + "\\" + filename, targetDir + "\\" + filename);
                    }
                    else if (filename.Equals("forms.db3"))
                    {
                        if (System.IO.File.Exists(FormsDBFile + "3")) System.IO.File.Delete(FormsDBFile + "3");
                        // Only the exact name "forms.db3" is moved here. Other names that are not
                        // templates stay in the install directory.
                        System.IO.File.Move(installDir + "\\" + filename, FormsDBFile + "3");

                        // The formsdbImport parameter is set to TRUE after the database file is
                        // moved into place.
                        SetSystemParam("formsdbImport", "TRUE");
                    }

                    return "Processed";
                }

                WriteErrorLog("ProcessDownloadFile: web request failed.");
                // A failed request returns "New" rather than "Failed".
                return "New";
            }
            catch (Exception e)
            {
                WriteErrorLog("ProcessDownloadFile: file download:" + e.ToString());
                return "Failed";
            }
        }

        /// <summary>
        /// Reports whether path resolves to a location strictly below baseDir. Both are made
        /// absolute with Path.GetFullPath, so ".." segments are resolved before the comparison.
        /// </summary>
        private static bool IsPathInsideFolder(string baseDir, string path)
        {
            // The base is normalised to end in exactly one separator so that a sibling such as
            // C:\appx is not taken to be inside C:\app.
            string basePath = Path.GetFullPath(baseDir + "\\").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // C:\app\a.pdf is inside C:\app. C:\app\..\x.pdf resolves to C:\x.pdf and is not. The
            // folder itself is not inside because the lengths are not greater. The comparison
            // ignores case. Any exception from GetFullPath is caught by ProcessDownloadFile's try
            // block.
            return fullPath.Length > basePath.Length && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
