/*
 * Turns a submitted mobile form, an `/action` XML document, into queued inbox messages and fills
 * PDF forms from collected answers. Each Process handler reads answers by section id and question
 * pdf key through the lookup helpers, writes them into a template from getActionXMl, queues it
 * with saveInQMessage, then calls UpdateFormSections to mark the form's stored section rows in InQ
 * as processed. The asset handler and both completion handlers share the AssetPhotoFound and
 * SiteAssetCode system parameters. When AssetPhotoFound reads yes, asset processing sets it back
 * to no and reuses SiteAssetCode, and the completion handlers reset the pair to no and 0.
 * PopulateForm separately copies the formAnswers values into PDF fields named with a "connector#"
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using System.Diagnostics;

using System.ServiceProcess;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Configuration.Install;
using System.Data;
using System.Globalization;
//rallatia
using System.Security.Cryptography;
using System.Xml.XPath;
using System.Runtime.InteropServices;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Forms;
using O2S.Components.PDF4NET.Graphics;
// email
using System.Net.Mail;

namespace sysaNor
{
    partial class Rallatia
    {

        #region RALLATIA_FORMS
			
			/// <summary>
			/// Builds one ASSET message from the asset form: details answers fill the asset
			/// element, up to two photos fill the photo slots, answers Q1 to Q4 are repeated under
			/// aas, and every assetChecks question becomes a check under aqs.
			/// </summary>
			private string ProcessFormAssetDetails(int iUserID, XmlDocument doc)
			{
				// Each of these attributes must be present in the incoming document, since reading
				// Value on a missing node throws before anything is queued.
				string formID = doc.SelectSingleNode("/action/extra/form/@id").Value;
				string timestamp = doc.SelectSingleNode("/action/@timestamp").Value;
				string strDate = doc.SelectSingleNode("/action/@date").Value;
				string strTime = doc.SelectSingleNode("/action/@time").Value;
				string jobNumber = doc.SelectSingleNode("/action/@jobnum").Value;
				string strInType = "ASSET";
				string strMessageText = "";
				
				// Every SelectSingleNode below assumes this template already contains the named
				// element, because the code only sets values and never creates those nodes.
				XmlDocument AssetXml = getActionXMl(timestamp, jobNumber, "", strDate, strTime, strInType, strMessageText, "asset");
				XmlNode node;
				
				//Process asset details
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset");
				// Q11 of the details section carries the existing site asset code, or -1 for an
				// asset that does not exist yet.
				string assetCode = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q11");
				if (assetCode == "-1") //if -1 then it is a new asset
				{
					// A new asset reuses the stored SiteAssetCode only while AssetPhotoFound is
					// yes, and the flag is cleared first so that code is used once.
					if (GetSystemParam("AssetPhotoFound") == "yes") 
					{
						SetSystemParam("AssetPhotoFound", "no");
						assetCode = GetSystemParam("SiteAssetCode");
					}
					else
					{
						// Otherwise a fresh code is taken for this job, and it also becomes part
						// of the photo file names below.
						assetCode = getSiteAssetCodeNextValue(jobNumber);
					}
				}
				node.Attributes["M_SiteAssetCode"].Value = assetCode;
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_Location");
				// Question numbers map to fields as follows: Q5 location, Q7 model, Q8 make, Q6
				// serial, Q10 site key, Q12 make code, Q13 model key, Q9 warranty expiry, Q2 and
				// Q3 warranty period and units, Q4 notes, Q1 installation date.
				node.InnerText = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q5");
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_ModelDescription");
				node.InnerText = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q7");			   
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_MakeDescription");
				node.InnerText = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q8");	
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_SerialNumber");
				node.InnerText = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q6");	
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_SiteKey");
				node.InnerText = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q10");	
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_MakeCode");
				node.InnerText = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q12");	
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_ModelKey");
				// The model key is kept in a variable because every check written under aqs later
				// carries it as M_ModelKey.
				string assetModelKey = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q13");
				node.InnerText = assetModelKey;
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_WarrantyExpiryDate");
				node.InnerText = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q9");
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_WarrantyPeriod");
				node.InnerText = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q2");
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_WarrantyTimeUnits");
				node.InnerText = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q3");
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_AssetNotes");
				node.InnerText = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q4");
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_InstallationDate");
				node.InnerText = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q1");
				// The raw Q1 answer is stored first and then replaced by its ConvertDate result.
				node.InnerText = ConvertDate(node.InnerText);
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/complete");
				node.InnerText = "Y";
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/ChecksLoaded");
				node.InnerText = "Y";
				
				//Process Photo details
				string photosExtras = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetPhotos.ToString(), "S" + formDef.AssetForm.Section.assetPhotos.ToString() + "Q1");
				// The photo answer is itself an XML fragment whose /data/p elements each describe
				// one photo and must carry a caption attribute.
				if (photosExtras != null && photosExtras.Length > 0) //if a photo was taken
				{
					XmlDocument photoExtras = new XmlDocument();
					photoExtras.LoadXml(photosExtras);
					XmlNodeList photos = photoExtras.SelectNodes("/data/p");
					short photoNo = 0;
					foreach (XmlNode photo in photos)
					{
						photoNo += 1;
						// With three p elements, the third raises photoNo to 3 and ends the loop.
						// Photo 1 of job J1 with asset code A9 is named J1_1_A9.jpg and written to
						// M_Photo1Caption and M_Photo1FileName.
						if (photoNo > 2) break; //only save the first 2 photos upto Photo2
						string photoCaption = photo.Attributes["caption"].Value;
						string photoFile = jobNumber + "_" + photoNo.ToString() +  "_" + assetCode + ".jpg";
						node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_Photo" + photoNo.ToString() + "Caption");
						node.InnerText = photoCaption;
						node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/M_Photo" + photoNo.ToString() + "FileName");
						node.InnerText = photoFile;
					}
				}
				
				//asset Answers
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/aas");
				// The loop runs for aNo 1 to 4, so it writes exactly four q elements using the Q1
				// to Q4 details answers, with M_CheckKey set to the question number.
				int aNo = 1;
				while (aNo < 5)
				{
					string aValue = ProcessFormGetAnswerCopiedFromID(doc, formDef.AssetForm.Section.assetDetails.ToString(), "S" + formDef.AssetForm.Section.assetDetails.ToString() + "Q" + aNo.ToString());
					if (aNo == 1)
						aValue = ConvertDate(aValue); //if Date check, then convert into yyyy-MM-dd format
					XmlElement aElm = AssetXml.CreateElement("q");
					node.AppendChild(aElm);
					aElm.SetAttribute("answer", aValue); 
					aElm.SetAttribute("M_CheckKey", (aNo).ToString());
					aElm.SetAttribute("M_Mandatory", "");
					aElm.SetAttribute("M_Description", "");
					aElm.SetAttribute("M_AttributeType", "");
					// Each answer gets an empty sels child, and no selections are ever added to
					// it.
					XmlElement selElm = AssetXml.CreateElement("sels");
					aElm.AppendChild(selElm);
					aNo += 1;
				}
							
				//Process Asset Questions - e.g Unit Check Questions
				node = AssetXml.SelectSingleNode("/MTYMessage/action/extra/asset/aqs");
				// Checks keep their document order, and iQOrderKey numbers them from 1.
				XmlNodeList UnitCheckQuestions = ProcessFormGetSectionQuestionsCopiedID(doc, formDef.AssetForm.Section.assetChecks.ToString());
				int iQOrderKey = 0;
				foreach (XmlNode qaNode in UnitCheckQuestions) 
				{
					iQOrderKey += 1;
					string qaValue = qaNode.Attributes["answer"].Value;
					string qaText = qaNode.Attributes["text"].Value;
					// This strips the "S", the section id and the "Q". With a section id of "7",
					// "S7Q12" becomes Substring(3), giving "12".
					string qaPDF = qaNode.Attributes["pdf"].Value.Substring(formDef.AssetForm.Section.assetChecks.ToString().Length + 2);// e.g. S<numbers>Q1 gets converted to 1
					string qaType = "Text";
					
					// A fault dropdown answer is an index. An empty answer or "(N/A)" maps to 1,
					// and text that Convert.ToInt32 rejects falls into the catch, which also uses
					// 1.
					if (qaNode.Attributes["type"].Value.Equals("commonfaultsdropdown"))
					{
						//Work out the index
						try
						{
							qaValue = GetCommonFaultDesc((qaValue.Equals("") || qaValue.Equals("(N/A)")) ? 1 : Convert.ToInt32(qaValue));
						}
						catch (Exception)
						{
							qaValue = GetCommonFaultDesc(1);
						}
						qaType = "List";
					}

					// Only yesno and commonfaultsdropdown change the type, and every other
					// question type stays Text.
					if (qaNode.Attributes["type"].Value.Equals("yesno"))
					{
						qaType = "YesNo";
					}

					XmlElement qaElm = AssetXml.CreateElement("q");
					node.AppendChild(qaElm);
					// formatString is applied only to check answers; the detail answers above are
					// stored as read.
					qaElm.SetAttribute("answer", formatString(qaValue, true)); 
					qaElm.SetAttribute("M_ModelKey", assetModelKey);
					qaElm.SetAttribute("M_CheckKey", qaPDF); 
					qaElm.SetAttribute("M_OrderKey", iQOrderKey.ToString());
					qaElm.SetAttribute("M_AttributeType", qaType); //e.g list etc
					qaElm.SetAttribute("M_Description", qaText);
					// The check type is looked up from the stripped check key, not from the
					// question's own type attribute.
					qaElm.SetAttribute("M_CheckType", GetAssetCheckType(qaPDF));
					qaElm.SetAttribute("M_Frequency", "");
					qaElm.SetAttribute("M_DefaultResult", "");
					qaElm.SetAttribute("M_Mandatory", "0");
					qaElm.SetAttribute("min", "");
					qaElm.SetAttribute("max", "");
				}
	
//Move data into XMLMessage inbox queue
				saveInQMessage(iUserID, AssetXml.OuterXml);
//Mark all the unit check sections as processed
				UpdateFormSections(iUserID, jobNumber, "Processed", "", formID);
				
				// The method returns this fixed status after queueing, and any failure above
				// surfaces as an exception instead.
				return "Processed";
			}

			/// <summary>
			/// Builds a COMPLFORM message whose date and time come from the finish-time answer,
			/// with signoff names and signatures plus arrival and completion questions.
			/// </summary>
			private string ProcessFormJobCompletion(int iUserID, XmlDocument doc)
			{
				string formID = doc.SelectSingleNode("/action/extra/form/@id").Value;
				string timestamp = doc.SelectSingleNode("/action/@timestamp").Value;
				string strFinishTime = ProcessFormGetAnswerCopiedFromID(doc, formDef.JobCompletion.Section.finishTime.ToString(), "S" + formDef.JobCompletion.Section.finishTime.ToString() + "Q2");
				// The format is chosen by length. "yyyy-MM-dd HH:mm" is 16 characters, and
				// anything longer is parsed with seconds. A missing answer is null, so .Length
				// throws.
				DateTime finTime = DateTime.ParseExact(strFinishTime, strFinishTime.Length > 16 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
				// The template expects dd/MM/yyyy and HH:mm, so the parsed time is reformatted for
				// it.
				string strDate = finTime.ToString("dd/MM/yyyy");
				string strTime = finTime.ToString("HH:mm");
				string jobNumber = doc.SelectSingleNode("/action/@jobnum").Value;
				string strInType = "COMPLFORM";
				// Completion Q1 becomes the message text. Its escaped two-character sequence
				// backslash-n is replaced by the escaped text backslash-r-backslash-n, not by real
				// newline characters.
				string strMessageText = ProcessFormGetAnswerCopiedFromID(doc, formDef.JobCompletion.Section.completionQuestions.ToString(), "S" + formDef.JobCompletion.Section.completionQuestions.ToString() + "Q1").Replace("\\n", "\\r\\n");
				
				XmlDocument jobCompleteXml = getActionXMl(timestamp, jobNumber, "", strDate, strTime, strInType, strMessageText, "form");
				XmlNode node;
				string[] sigs;

//Process form signoff
				node = jobCompleteXml.SelectSingleNode("/MTYMessage/action/extra/form");
				node.Attributes["name1"].Value = ProcessFormGetAnswerCopiedFromID(doc, formDef.JobCompletion.Section.signoff.ToString(), "S" + formDef.JobCompletion.Section.signoff.ToString() + "Q1");
				// A signature answer is split on '|' and only its first part is stored. The answer
				// must exist, or Split is called on null.
				sigs = ProcessFormGetAnswerCopiedFromID(doc, formDef.JobCompletion.Section.signoff.ToString(), "S" + formDef.JobCompletion.Section.signoff.ToString() + "Q2").Split('|');
				node.Attributes["signengineer"].Value = sigs[0];
				node.Attributes["name2"].Value = ProcessFormGetAnswerCopiedFromID(doc, formDef.JobCompletion.Section.signoff.ToString(), "S" + formDef.JobCompletion.Section.signoff.ToString() + "Q3");
				sigs = ProcessFormGetAnswerCopiedFromID(doc, formDef.JobCompletion.Section.signoff.ToString(), "S" + formDef.JobCompletion.Section.signoff.ToString() + "Q4").Split('|');
				node.Attributes["signcustomer"].Value = sigs[0];
				
//Process Arrival Questions
				ProcessFormJobQuestions(doc, jobCompleteXml, "/MTYMessage/action/extra/form/arriveqs", formDef.JobCompletion.Section.arrivalQuestions.ToString());
//Process Completion Questions
				ProcessFormJobQuestions(doc, jobCompleteXml, "/MTYMessage/action/extra/form/qs", formDef.JobCompletion.Section.completionQuestions.ToString());

//Move data into XMLMessage inbox queue
				saveInQMessage(iUserID, jobCompleteXml.OuterXml);
//Mark all the Completion sections as processed
				UpdateFormSections(iUserID, jobNumber, "Processed", "", formID);
				// After the job is queued, the shared asset photo state is cleared so a later
				// asset form on another job does not reuse SiteAssetCode.
				SetSystemParam("AssetPhotoFound", "no");
				SetSystemParam("SiteAssetCode", "0");
					
				return "Processed";
			}
			/// <summary>
			/// Works the same way as ProcessFormJobCompletion, except that date and time come
			/// straight from the action attributes and the section ids come from JobCompletionNT.
			/// </summary>
			private string ProcessFormJobCompletionNT(int iUserID, XmlDocument doc)
			{
				string formID = doc.SelectSingleNode("/action/extra/form/@id").Value;
				string timestamp = doc.SelectSingleNode("/action/@timestamp").Value;
				string strDate = doc.SelectSingleNode("/action/@date").Value;
				string strTime = doc.SelectSingleNode("/action/@time").Value;
				string jobNumber = doc.SelectSingleNode("/action/@jobnum").Value;
				string strInType = "COMPLFORM";
				string strMessageText = ProcessFormGetAnswerCopiedFromID(doc, formDef.JobCompletionNT.Section.completionQuestions.ToString(), "S" + formDef.JobCompletionNT.Section.completionQuestions.ToString() + "Q1").Replace("\\n", "\\r\\n");
				
				XmlDocument jobCompleteXml = getActionXMl(timestamp, jobNumber, "", strDate, strTime, strInType, strMessageText, "form");
				XmlNode node;
				string[] sigs;

//Process form signoff
				node = jobCompleteXml.SelectSingleNode("/MTYMessage/action/extra/form");
				node.Attributes["name1"].Value = ProcessFormGetAnswerCopiedFromID(doc, formDef.JobCompletionNT.Section.signoff.ToString(), "S" + formDef.JobCompletionNT.Section.signoff.ToString() + "Q1");
				sigs = ProcessFormGetAnswerCopiedFromID(doc, formDef.JobCompletionNT.Section.signoff.ToString(), "S" + formDef.JobCompletionNT.Section.signoff.ToString() + "Q2").Split('|');
				node.Attributes["signengineer"].Value = sigs[0];
				node.Attributes["name2"].Value = ProcessFormGetAnswerCopiedFromID(doc, formDef.JobCompletionNT.Section.signoff.ToString(), "S" + formDef.JobCompletionNT.Section.signoff.ToString() + "Q3");
				sigs = ProcessFormGetAnswerCopiedFromID(doc, formDef.JobCompletionNT.Section.signoff.ToString(), "S" + formDef.JobCompletionNT.Section.signoff.ToString() + "Q4").Split('|');
				node.Attributes["signcustomer"].Value = sigs[0];
				
//Process Arrival Questions
				ProcessFormJobQuestions(doc, jobCompleteXml, "/MTYMessage/action/extra/form/arriveqs", formDef.JobCompletionNT.Section.arrivalQuestions.ToString());
//Process Completion Questions
				ProcessFormJobQuestions(doc, jobCompleteXml, "/MTYMessage/action/extra/form/qs", formDef.JobCompletionNT.Section.completionQuestions.ToString());

//Move data into XMLMessage inbox queue
				saveInQMessage(iUserID, jobCompleteXml.OuterXml);
//Mark all the Completion sections as processed
				UpdateFormSections(iUserID, jobNumber, "Processed", "", formID);
				SetSystemParam("AssetPhotoFound", "no");
				SetSystemParam("SiteAssetCode", "0");
					
				return "Processed";
			}
			/// <summary>
			/// Selects the questions of a section by its sectionsID attribute. The id is inserted
			/// into the XPath inside double quotes, so it must not contain one.
			/// </summary>
			private XmlNodeList ProcessFormGetSectionQuestions(XmlDocument doc, string sectionsID) 
			{
				string xPath = "/action/extra/form/section[@sectionsID=\"" + sectionsID + "\"]/question";
				return doc.SelectNodes(xPath);
			}	
			private XmlNodeList ProcessFormGetSectionQuestionsCopiedID(XmlDocument doc, string copiedfromID) //some forms are stored on mobile as sections, so copiedfromID is used instead of sectionsID
			{
				string xPath = "/action/extra/form/section[@copiedfromID=\"" + copiedfromID + "\"]/question";
				return doc.SelectNodes(xPath);
			}	
			/// <summary>
			/// Appends one q element per question of the section, found by copiedfromID only, under
			/// the node at questionsNodepath. Unlike asset checks, every entry is Text, not
			/// mandatory, and has no order key.
			/// </summary>
			private void ProcessFormJobQuestions(XmlDocument doc, XmlDocument jobCompleteXml, string questionsNodepath, string sectionID)
			{
				XmlNode node = jobCompleteXml.SelectSingleNode(questionsNodepath);
				XmlNodeList Questions = ProcessFormGetSectionQuestionsCopiedID(doc, sectionID);
				foreach (XmlNode qaNode in Questions) 
				{
					// The prefix length is computed from the actual section id, so ids of any
					// length strip correctly.
					string qaPDF = qaNode.Attributes["pdf"].Value.Substring(("S" + sectionID + "Q").Length);// e.g. S<ID>Q1 gets converted to 1
					XmlElement qaElm = jobCompleteXml.CreateElement("q");
					node.AppendChild(qaElm);
					qaElm.SetAttribute("answer", qaNode.Attributes["answer"].Value); 
					qaElm.SetAttribute("M_CheckKey", qaPDF); 
					qaElm.SetAttribute("M_Mandatory", "0");
					qaElm.SetAttribute("M_Description", qaNode.Attributes["text"].Value);
					qaElm.SetAttribute("M_AttributeType", "Text");
				}
			}
			/// <summary>
			/// Looks the question up by copiedfromID first and falls back to sectionsID. It returns
			/// null when neither matches, so callers that Split or Replace the result need the
			/// question to exist.
			/// </summary>
			private string ProcessFormGetAnswerCopiedFromID(XmlDocument doc, string copiedfromID, string answerPDF) //some forms are stored on mobile as sections, so copiedfromID is used instead of sectionsID
			{
				string xPath = "/action/extra/form/section[@copiedfromID=\"" + copiedfromID + "\"]/question[@pdf=\"" + answerPDF + "\"]";
				XmlNode node = doc.SelectSingleNode(xPath); 
				if (node == null) //if form was created on Rallatia and exist as normal section
				{
					xPath = "/action/extra/form/section[@sectionsID=\"" + copiedfromID + "\"]/question[@pdf=\"" + answerPDF + "\"]";
					node = doc.SelectSingleNode(xPath);
				}
				return node != null ? node.Attributes["answer"].Value : null;
			}	
			/// <summary>
			/// Returns the question's text rather than its answer, and unlike the answer lookup it
			/// has no sectionsID fallback.
			/// </summary>
			private string ProcessFormGetTextCopiedFromID(XmlDocument doc, string copiedfromID, string answerPDF) //some forms are stored on mobile as sections, so copiedfromID is used instead of sectionsID
			{
				string xPath = "/action/extra/form/section[@copiedfromID=\"" + copiedfromID + "\"]/question[@pdf=\"" + answerPDF + "\"]";
				XmlNode node = doc.SelectSingleNode(xPath); 
				return node != null ? node.Attributes["text"].Value : null;
			}	
			/// <summary>
			/// Looks up an answer by sectionsID only.
			/// </summary>
			private string ProcessFormGetAnswer(XmlDocument doc, string sectionsID, string answerPDF)
			{
				string xPath = "/action/extra/form/section[@sectionsID=\"" + sectionsID + "\"]/question[@pdf=\"" + answerPDF + "\"]";
				XmlNode node = doc.SelectSingleNode(xPath); 
				return node != null ? node.Attributes["answer"].Value : null;
			}	
			/// <summary>
			/// Sets the status of every queued section row for this user whose message matches both
			/// the job number and the form id.
			/// </summary>
			private void UpdateFormSections(int iUserID, string jobNumber, string status, string formType, string formID)
			{
				SQLiteCommand cmd = new SQLiteCommand("SELECT iMessageId, cMessage FROM InQ WHERE iUserID=@iUserID AND cStatus=@cStatus ORDER BY iMessageId", mservConnection);
				cmd.Parameters.AddWithValue("@iUserID", iUserID);
				// An empty formType gives a status of "Section-" plus formID, so formID 42 becomes
				// "Section-42". Any other formType gives that type followed by "Section", with no
				// id appended.
				cmd.Parameters.AddWithValue("@cStatus", formType + "Section" + (formType.Equals("") ? "-" + formID : string.Empty));
				SQLiteDataAdapter dataAdapter = new SQLiteDataAdapter(cmd);
				DataTable formSecDataTable = new DataTable();
				// All matching rows are loaded and the command disposed before any status update
				// runs, so the updates happen after the query has finished.
				dataAdapter.Fill(formSecDataTable);
				dataAdapter.Dispose();
				cmd.Dispose();
				
				foreach (System.Data.DataRow row in formSecDataTable.Rows)
				{					
					//loop row
					XmlDocument fsDoc = new XmlDocument();
					fsDoc.LoadXml((string)row["cMessage"]);
					XmlNode fsNode = fsDoc.SelectSingleNode("/MTYMessage/action/@jobno");
					// Section messages may name the job with either jobno or jobnum. If a row has
					// neither, fsNode is null and the loop throws.
					if (fsNode == null) fsNode = fsDoc.SelectSingleNode("/MTYMessage/action/@jobnum");
					string fsJobNumber = fsNode.Value;
					string fsFormID = string.Empty;
					// A missing userformsID is only logged, which leaves fsFormID empty, so that
					// row matches only when formID is empty too.
					try
					{ 
						fsFormID = fsDoc.SelectSingleNode("/MTYMessage/action/extra/section/@userformsID").Value; 
					}
					catch(Exception ex) { WriteErrorLog("UpdateFormSections: get sformID:" + ex.ToString()); }

					//Mark status of all sections of the same job and form
					if (fsJobNumber.Equals(jobNumber) && fsFormID.Equals(formID))
					{
	   					// SQLite returns integer columns as Int64, which is why the id is unboxed
	   					// as long.
	   					updateInQStatus((long)row["iMessageId"], status);
					}
	   			}
			}
			/// <summary>
			/// Ignores both arguments and returns a fixed label.
			/// </summary>
			private string ProcessNewAdditionalSection(int iUserID, XmlNode node)
			{
				return "Additional Section";
			}
			/// <summary>
			/// Ignores both arguments and returns a fixed label.
			/// </summary>
			private string ProcessNewAdditionalForm(int iUserID, XmlNode node)
			{
				return "Additional Form";
			}

			#region Job Completion Form 

			/// <summary>
			/// Fills fields whose names split on '#' to "connector" and a key, such as
			/// "connector#name1", from formAnswers. Other fields are left untouched, and the same
			/// document is changed in place and returned.
			/// </summary>
			private PDFDocument PopulateForm(PDFDocument pdfDoc)
			{
				PDFTextBoxField txt;
				foreach (PDFField field in pdfDoc.Form.Fields)
				{
					string[] sections = field.Name.Split('#');
					if (sections[0] == "connector" && sections.Length > 1)
					{
						switch (sections[1])
						{
							case "engineersig":
							case "engineersig1":
								try
								{
									// Both engineersig and engineersig1 read the engineersig
									// answer. The text is cleared and the image is drawn into
									// every widget's rectangle on page 0.
									string imageEngSig = formAnswers["engineersig"];
									txt = (PDFTextBoxField)field;
									txt.Text = String.Empty;
									for (int i = 0; i < txt.Widgets.Count; i++)
									{
										pdfDoc.Pages[0].Canvas.DrawImage(imageEngSig, txt.Widgets[i].DisplayRectangle.Left, txt.Widgets[i].DisplayRectangle.Top, txt.Widgets[i].DisplayRectangle.Width, txt.Widgets[i].DisplayRectangle.Height, 0, PDFKeepAspectRatio.Best);
									}
								}
								catch (Exception ex)
								{
									WriteErrorLog("PopulateForm engineersig: " + ex.ToString());
								}
								break;
							case "customersig":
								try
								{
									string imgCustSig = formAnswers["customersig"];
									txt = (PDFTextBoxField)field;
									txt.Text = String.Empty;
									for (int i = 0; i < txt.Widgets.Count; i++)
									{
										// The customer signature is sized from each widget's
										// appearance width and height, not from its display
										// rectangle.
										pdfDoc.Pages[0].Canvas.DrawImage(imgCustSig, txt.Widgets[i].DisplayRectangle.Left, txt.Widgets[i].DisplayRectangle.Top, ((PDFFormXObject)txt.Widgets[i].Appearance).Width, ((PDFFormXObject)txt.Widgets[i].Appearance).Height, 0, PDFKeepAspectRatio.Best);
									}
								}
								catch (Exception ex)
								{
									WriteErrorLog("PopulateForm customersig: " + ex.ToString());
								}
								break;
							default:
								// A field is first treated as a text box. If the cast fails or the
								// key is missing, it is retried as a check box that is checked
								// only for "Y", and a second failure is ignored.
								try
								{ 
									((PDFTextBoxField)field).Text = formAnswers[sections[1]];
								}
								catch
								{
									try
									{ 
										((PDFCheckBoxField)field).Checked = formAnswers[sections[1]] == "Y";
									}
									catch{}
								}
								break;
						}
					}
				}
				return pdfDoc;
			}
			#endregion
		#endregion
		
        #region Commands

			private void FormCommand(string[] args)
			{
			}


        #endregion
    }
}
