using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.ServiceProcess;
using System.Data.SQLite;
using System.Data.OleDb;
using System.Data;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;

namespace sysaNor
{
    partial class Rallatia
    {
        /// <summary>
        /// (main flow) execute all the outstanding uploads and downloads to be between
        /// access database and SQLite database
        /// </summary>
        /// <param name="versionUpgrade">bool that is true if the mobile database must be rebuilt after a version upgrade</param>
        public void ProcessUpdates(bool versionUpgrade)
        {
            OleDbDataReader dr = null;
            bool bAssetUpdate = false;
            bool bAssetMakeUpdate = false;
            bool bPartUpdate = false;
            bool bPartMakeUpdate = false;
            bool bPartSourceUpdate = false;
            bool bCancelReasonUpdate = false;
            bool bDelayReasonUpdate = false;
            bool bHoldReasonUpdate = false;
            bool bRejectReasonUpdate = false;
            bool bAssetCheckUpdate = false;
            bool bCommonFaultUpdate = false;
            bool bSiteUpdate = false;
            bool bSiteAssetUpdate = false;
            bool bPDADBUpdate = false;
            bool bPDADBFull = false;
            bool bPersonnelUpdate = false;
            bool bSizeTooBigForMessage = false;
            // Path is relative to the install folder; a file left here means the last rebuilt
            // mobile database has not yet been uploaded, so it is retried each poll until the
            // server confirms it.
            string mobiledbfile = installDir + @"..\db\rallatia.db3.zip";
            bool uploadRequest = false;
            try
            {
                /*
                 * check to see if the mobile device needs to be updated
                 * If the device does need to be updated then
                 * create mobile database.
                 * put the mobile database on the web server.
                 * Needed because the user devices cannot connect to the Access database.
                 * 1) create mobile database.
                 * 2) put the mobile database on the web server.
                 * Needed because the user devices cannot connect to the Access database.
                 */
                OleDbCommand cmd = new OleDbCommand("SELECT M_PDADB,M_UpdatePersonnel,M_UpdateAssets,M_UpdateAssetMake,M_UpdateParts,"
                    + "M_UpdatePartMake,M_UpdatePartSource,M_UpdateCancelReason,M_UpdateCommonFault,M_UpdateDelayReason,M_UpdateHoldReason,M_UpdateRejectReason,M_UpdateSite,M_UpdateSiteAsset,"
                    + "M_UpdateAssetCheck FROM tblCompany", accessConnection);
                // tblCompany is read as a single settings row; if it held several rows, the flags
                // from the last row read would win.
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // M_PDADB carries three states in one column: "BLD" asks for a full rebuild,
                    // "Yes" for an update, and anything else, including NULL, for neither.
                    bPDADBFull = ((System.DBNull.Value.Equals(dr["M_PDADB"]) ? "" : (string)dr["M_PDADB"]) == "BLD");
                    bPDADBUpdate = ((System.DBNull.Value.Equals(dr["M_PDADB"]) ? "" : (string)dr["M_PDADB"]) == "Yes");
                    // Every flag is true only for the exact text "Yes"; NULL is read as an empty
                    // string, so it counts as no change.
                    bAssetUpdate = ((System.DBNull.Value.Equals(dr["M_UpdateAssets"]) ? "" : (string)dr["M_UpdateAssets"]) == "Yes");
                    bAssetMakeUpdate = ((System.DBNull.Value.Equals(dr["M_UpdateAssetMake"]) ? "" : (string)dr["M_UpdateAssetMake"]) == "Yes");
                    bPartUpdate = ((System.DBNull.Value.Equals(dr["M_UpdateParts"]) ? "" : (string)dr["M_UpdateParts"]) == "Yes");
                    bPartMakeUpdate = ((System.DBNull.Value.Equals(dr["M_UpdatePartMake"]) ? "" : (string)dr["M_UpdatePartMake"]) == "Yes");
                    bPartSourceUpdate = ((System.DBNull.Value.Equals(dr["M_UpdatePartSource"]) ? "" : (string)dr["M_UpdatePartSource"]) == "Yes");
                    bCancelReasonUpdate = ((System.DBNull.Value.Equals(dr["M_UpdateCancelReason"]) ? "" : (string)dr["M_UpdateCancelReason"]) == "Yes");
                    bCommonFaultUpdate = ((System.DBNull.Value.Equals(dr["M_UpdateCommonFault"]) ? "" : (string)dr["M_UpdateCommonFault"]) == "Yes");
                    bDelayReasonUpdate = ((System.DBNull.Value.Equals(dr["M_UpdateDelayReason"]) ? "" : (string)dr["M_UpdateDelayReason"]) == "Yes");
                    bHoldReasonUpdate = ((System.DBNull.Value.Equals(dr["M_UpdateHoldReason"]) ? "" : (string)dr["M_UpdateHoldReason"]) == "Yes");
                    bRejectReasonUpdate = ((System.DBNull.Value.Equals(dr["M_UpdateRejectReason"]) ? "" : (string)dr["M_UpdateRejectReason"]) == "Yes");
                    bSiteUpdate = ((System.DBNull.Value.Equals(dr["M_UpdateSite"]) ? "" : (string)dr["M_UpdateSite"]) == "Yes");
                    bSiteAssetUpdate = ((System.DBNull.Value.Equals(dr["M_UpdateSiteAsset"]) ? "" : (string)dr["M_UpdateSiteAsset"]) == "Yes");
                    bAssetCheckUpdate = ((System.DBNull.Value.Equals(dr["M_UpdateAssetCheck"]) ? "" : (string)dr["M_UpdateAssetCheck"]) == "Yes");
                    bPersonnelUpdate = ((System.DBNull.Value.Equals(dr["M_UpdatePersonnel"]) ? "" : (string)dr["M_UpdatePersonnel"]) == "Yes");
                }
            }
            catch (Exception e)
            {
                // A failure here only gets logged, and the flags keep their false defaults, so no
                // mobile rebuild or per-user delta runs this poll.
                WriteErrorLog("ProcessUpdates read flags:" + e.ToString());
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                }
            }
            if (bPersonnelUpdate)
            {
                ProcessPersonnelUpdates();
                UpdateLorraLorStringField("tblCompany", "M_UpdatePersonnel", "No");
            }
            // A rebuild can also be asked for through the system parameter, which is cleared once
            // the rebuild has run so it fires only once.
            uploadRequest = (GetSystemParam("uploadMobile") == "yes");
            
            // Reason and common-fault flags are left out here, because those go to devices as
            // their own messages and do not need the mobile database rebuilt.
            if (bPartUpdate || bPartMakeUpdate || bAssetUpdate || bAssetMakeUpdate ||
                bPDADBUpdate || bSiteUpdate || bSiteAssetUpdate || bAssetCheckUpdate ||
                versionUpgrade || bPDADBFull || uploadRequest)
            {
                // The rebuild is expected to leave the zipped database at mobiledbfile, and it
                // also fills mobileDBChangesXML and mobileDBDeletesXML, which the delta messages
                // below read.
                ProcessMobileRallatia(bPDADBFull, uploadRequest);
                SetSystemParam("uploadMobile", "");
            }

            // This check is kept apart from the rebuild so that a file left by an earlier failed
            // upload is still sent, even on a poll where no flag is set.
            if (File.Exists(mobiledbfile))
            {
                // the mobile database has been regenerated so needs to be uploaded to the server
                RallatiaWebRequest req = new RallatiaWebRequest(messageServer + "/rallatia/files/files.php");
                // post variables
                req.postVars = new Hashtable();
                req.postVars.Add("companyID", companyID);
                req.postVars.Add("locationID", locationID);
                req.postVars.Add("cmd", "upload");
                // file to send
                req.files = new Hashtable();
                req.files.Add("file1", mobiledbfile);
                if (req.Send())
                {
                    // ensure that the upload was successful
                    XmlDocument resDoc = new XmlDocument();
                    resDoc.LoadXml(req.response);

                    // The file is deleted only once the server answers with status Ok; on any
                    // other answer it stays on disk and the upload is tried again next poll.
                    if ((resDoc.SelectSingleNode("/root/response/@status").Value == "Ok"))
                    {
                        WriteErrorLog("Lorralor mobile database uploaded OK.");
                        File.Delete(mobiledbfile);
                    }
                    else
                    {
                        WriteErrorLog("Lorralor mobile database upload failed. Will try again next poll.");
                    }
                }
                else
                {
                    WriteErrorLog("ProcessUpdates: Failed to contact server. Will try again next poll.");
                }
            }
            // This list differs from the rebuild test: it adds the reason and common-fault flags
            // but leaves out versionUpgrade and uploadRequest, so those two only rebuild and
            // upload, and queue nothing per user.
            if (bAssetUpdate || bAssetMakeUpdate || bPartUpdate || bPartMakeUpdate || bCancelReasonUpdate || bDelayReasonUpdate || bHoldReasonUpdate || bRejectReasonUpdate || bCommonFaultUpdate || bPDADBUpdate || bSiteUpdate || bSiteAssetUpdate || bAssetCheckUpdate || bPDADBFull)
            {
                DataSet ds = new DataSet();
                try
                {
                    // create a collection of the users that need to be updated with the static data.
                    SQLiteDataAdapter da;
                    // Only enabled mobile users get queued messages.
                    da = new SQLiteDataAdapter("SELECT iUserID FROM Muser WHERE lEnabled = 1", mservConnection);
                    da.Fill(ds, "Users");
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        // SQLite gives back integer columns as Int64, so the value has to be
                        // unboxed as long before it is narrowed to int.
                        int userID = (int)(long)row["iUserID"];   // iUserID
                        if (bCancelReasonUpdate || bDelayReasonUpdate || bHoldReasonUpdate || bRejectReasonUpdate) SendReasons(userID);
                        if (bCommonFaultUpdate) SendSetup(userID);
                        if (bPDADBUpdate || bPDADBFull)
                        {
                            // full update.
                            SendPartsDB(userID);
                        }
                        else
                        {
                            // If any one table's change or delete XML is longer than 100000
                            // characters, the user gets the whole parts database in place of
                            // per-table messages.
                            string[] deltaTableNames = {    "tblSite", "tblSiteAsset", "tblAssetMake",
                                                            "tblAsset", "tblAssetCheck", "tblPartMake",
                                                            "tblPart", "tblPartMake" };
                            foreach (string tableName in deltaTableNames)
                            {
                                if (mobileDBChangesXML.ContainsKey(tableName) && (mobileDBChangesXML[tableName].Length > 100000)) bSizeTooBigForMessage = true;
                                if (mobileDBDeletesXML.ContainsKey(tableName) && (mobileDBDeletesXML[tableName].Length > 100000)) bSizeTooBigForMessage = true;
                            }
                            // bSizeTooBigForMessage is never reset inside the user loop; the same
                            // tables are checked for every user, so the result is the same for
                            // each.
                            if (bSizeTooBigForMessage)
                            {
                                SendPartsDB(userID);
                            }
                            else
                            {
                                // The order matters: changes are queued parent first (site, then
                                // site asset) and deletes child first (site asset, then site), so
                                // the device never holds a child row whose parent is missing. The
                                // asset and part groups below follow the same order.
                                if (mobileDBChangesXML.ContainsKey("tblSite") && mobileDBChangesXML["tblSite"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBChangesXML["tblSite"]);
                                }
                                if (mobileDBChangesXML.ContainsKey("tblSiteAsset") && mobileDBChangesXML["tblSiteAsset"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBChangesXML["tblSiteAsset"]);
                                }
                                if (mobileDBDeletesXML.ContainsKey("tblSiteAsset") && mobileDBDeletesXML["tblSiteAsset"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBDeletesXML["tblSiteAsset"]);
                                }
                                if (mobileDBDeletesXML.ContainsKey("tblSite") && mobileDBDeletesXML["tblSite"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBDeletesXML["tblSite"]);
                                }
                                if (mobileDBChangesXML.ContainsKey("tblAssetMake") && mobileDBChangesXML["tblAssetMake"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBChangesXML["tblAssetMake"]);
                                }
                                if (mobileDBChangesXML.ContainsKey("tblAsset") && mobileDBChangesXML["tblAsset"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBChangesXML["tblAsset"]);
                                }
                                if (mobileDBChangesXML.ContainsKey("tblAssetCheck") && mobileDBChangesXML["tblAssetCheck"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBChangesXML["tblAssetCheck"]);
                                }
                                if (mobileDBDeletesXML.ContainsKey("tblAssetCheck") && mobileDBDeletesXML["tblAssetCheck"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBDeletesXML["tblAssetCheck"]);
                                }
                                if (mobileDBDeletesXML.ContainsKey("tblAsset") && mobileDBDeletesXML["tblAsset"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBDeletesXML["tblAsset"]);
                                }
                                if (mobileDBDeletesXML.ContainsKey("tblAssetMake") && mobileDBDeletesXML["tblAssetMake"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBDeletesXML["tblAssetMake"]);
                                }
                                if (mobileDBChangesXML.ContainsKey("tblPartMake") && mobileDBChangesXML["tblPartMake"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBChangesXML["tblPartMake"]);
                                }
                                if (mobileDBChangesXML.ContainsKey("tblPart") && mobileDBChangesXML["tblPart"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBChangesXML["tblPart"]);
                                }
                                if (mobileDBDeletesXML.ContainsKey("tblPart") && mobileDBDeletesXML["tblPart"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBDeletesXML["tblPart"]);
                                }
                                if (mobileDBDeletesXML.ContainsKey("tblPartMake") && mobileDBDeletesXML["tblPartMake"] != string.Empty)
                                {
                                    saveOutQMessage(userID, mobileDBDeletesXML["tblPartMake"]);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    #region Control Flags
                    // This runs in finally, so every flag that was read gets reset to "No" even if
                    // queuing failed part way through; users not reached by then get nothing until
                    // the flag is raised again.
                    if (bPDADBUpdate || bPDADBFull) UpdateLorraLorStringField("tblCompany", "M_PDADB", "No");
                    if (bAssetUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdateAssets", "No");
                    if (bAssetMakeUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdateAssetMake", "No");
                    if (bCommonFaultUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdateCommonFault", "No");
                    if (bPartUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdateParts", "No");
                    if (bPartMakeUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdatePartMake", "No");
                    if (bPartSourceUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdatePartSource", "No");
                    if (bCancelReasonUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdateCancelReason", "No");
                    if (bDelayReasonUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdateDelayReason", "No");
                    if (bHoldReasonUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdateHoldReason", "No");
                    if (bRejectReasonUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdateRejectReason", "No");
                    if (bSiteUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdateSite", "No");
                    if (bSiteAssetUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdateSiteAsset", "No");
                    if (bAssetCheckUpdate) UpdateLorraLorStringField("tblCompany", "M_UpdateAssetCheck", "No");
                    #endregion
                }
            }
            /*
             * Update users who have specific requests pending from the tblUserDevice table.
             * These can be at individual PDA level rather than for the whole company.
             * It also allows a password change for all the users.
             */
            try
            {
                // Per-device requests are handled apart from the company-wide flags; "All" covers
                // static setup, reasons, the parts database and the password.
                OleDbCommand oleDbCommand = new OleDbCommand("SELECT M_UserId,M_Update,M_Password from tblUserDevice "
                     + "where M_Update = 'Static' or M_Update = 'Password' or M_Update = 'All' or M_Update = 'PartsDB'", accessConnection);
                dr = oleDbCommand.ExecuteReader();
                while (dr.Read())
                {
                    int userID = (int)dr["M_UserID"];
                    if ((string)dr["M_Update"] == "Static" || (string)dr["M_Update"] == "All")
                    {
                        SendSetup(userID);
                        SendReasons(userID);
                    }
                    if ((string)dr["M_Update"] == "PartsDB" || (string)dr["M_Update"] == "All")
                    {
                        SendPartsDB(userID);
                    }
                    if ((string)dr["M_Update"] == "Password" || (string)dr["M_Update"] == "All")
                    {
                        // A NULL password is skipped, so a Password request with no value only
                        // clears the request flag.
                        if (!DBNull.Value.Equals(dr["M_Password"]))
                            ResetUserPassword(userID, (string)dr["M_Password"]);
                    }
                    // The request is cleared once it has been handled, so it is not processed
                    // again next poll.
                    UpdateUserStatus(userID, "");
                }
            }
            catch (Exception e)
            {
                // An error stops every row after it; the requests that were not reached keep their
                // flag and are handled next poll.
                WriteErrorLog("ProcessUpdates - UserDevice:" + e.Message);
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                }
            }
        }
        /// <summary>
        /// Update the Access database to mark the job as having been changed.
        /// </summary>
        /// <param name="M_JobCode">The job ref</param>
        /// <param name="M_SiteAssetCode">Site asset code</param>
        /// <param name="M_MakeCode">MakeCode</param>
        /// <param name="M_ModelKey">ModelKey</param>
        /// <param name="check">XML document containing details about the check</param>
        /// <returns>true if successful, false otherwise.</returns>
        private bool UpdateJobAssetCheck(String M_JobCode, Int32 M_SiteAssetCode, Int32 M_MakeCode, Int32 M_ModelKey, XmlNode check)
        {
            bool found = false;
           OleDbDataReader oleDbDataReader = null;

            // The key used to find the row is matched on job, site asset and check key; make and
            // model are not part of it.
            OleDbCommand oleDbCommand = new OleDbCommand("SELECT * FROM tblJobAssetCheck WHERE M_JobCode = @job AND M_SiteAssetCode = @siteassetcode AND M_CheckKey = @checkkey", accessConnection);
            oleDbCommand.Parameters.AddWithValue("@job", M_JobCode);
            oleDbCommand.Parameters.AddWithValue("@siteassetcode", M_SiteAssetCode);
            // Here the check key is passed as text, while the INSERT below turns it into an Int32.
            oleDbCommand.Parameters.AddWithValue("@checkkey", check.Attributes["M_CheckKey"].InnerText);
            debugCMD(oleDbCommand);
            try
            {
                oleDbDataReader = oleDbCommand.ExecuteReader();
                while (oleDbDataReader.Read())
                {
                    found = true;
                }
            }
            catch (Exception e)
            {
                // Unlike the other writers in this file, a failed lookup is passed on to the
                // caller, so no insert or update is tried.
                WriteErrorLog("UpdateJobAssetCheck: find job asset check:" + e.ToString()); throw e;
            }
            finally
            {
                if (oleDbDataReader != null)
                {
                    oleDbDataReader.Close();
                }
            }
            // The device sends YesNo answers as "Y"; any other value is stored as "False". The
            // attribute is changed in place, so the caller sees "True" or "False" afterwards.
            if (check.Attributes["M_AttributeType"].InnerText == "YesNo")
            {
                if (check.Attributes["answer"].InnerText == "Y")
                {
                    check.Attributes["answer"].InnerText = "True";
                }
                else
                {
                    check.Attributes["answer"].InnerText = "False";
                }
            }
            if (check.Attributes["M_CheckType"].InnerText.Equals("Text") && 
                (
                    check.Attributes["M_CheckKey"].InnerText.Equals("2000000001") ||
                    check.Attributes["M_CheckKey"].InnerText.Equals("2000000003"))
                )
            {
            }
            if (!found)
            {
                // OLE DB matches parameters by position, not by name, so the Add calls must follow
                // the order of the placeholders. M_TypeCode is always 0.
                OleDbCommand cmd = new OleDbCommand("INSERT INTO tblJobAssetCheck (M_JobCode,M_MakeCode,M_ModelKey,M_SiteAssetCode,M_CheckKey,M_OrderKey,M_AttributeType,M_Description,M_CheckType,M_Result,M_TypeCode)"
                     + " VALUES (@M_JobCode,@M_MakeCode,@M_ModelKey,@M_SiteAssetCode,@M_CheckKey,@M_OrderKey,@M_AttributeType,@M_Description,@M_CheckType,@M_Result,0)", accessConnection);
                cmd.Parameters.AddWithValue("@M_JobCode", M_JobCode);
                cmd.Parameters.AddWithValue("@M_MakeCode", M_MakeCode);
                cmd.Parameters.AddWithValue("@M_ModelKey", M_ModelKey);
                cmd.Parameters.AddWithValue("@M_SiteAssetCode", M_SiteAssetCode);
                // Convert.ToInt32 throws on a check key or order key that is not numeric, and that
                // exception is passed on to the caller.
                cmd.Parameters.AddWithValue("@M_CheckKey", System.Convert.ToInt32(check.Attributes["M_CheckKey"].InnerText));
                cmd.Parameters.AddWithValue("@M_OrderKey", System.Convert.ToInt32(check.Attributes["M_OrderKey"].InnerText));
                cmd.Parameters.AddWithValue("@M_AttributeType", check.Attributes["M_AttributeType"].InnerText);
                cmd.Parameters.AddWithValue("@M_Description", check.Attributes["M_Description"].InnerText);
                cmd.Parameters.AddWithValue("@M_CheckType", check.Attributes["M_CheckType"].InnerText);
                cmd.Parameters.Add("@M_Result", OleDbType.VarChar).Value = formatString(check.Attributes["answer"].InnerText, false);
                cmd.ExecuteNonQuery();
            }
            else
            {
                // The parameters are added in the order the placeholders appear: the SET values
                // first, then the WHERE keys.
                OleDbCommand cmd = new OleDbCommand("UPDATE tblJobAssetCheck SET M_Result = @result, M_CheckType=@M_CheckType WHERE M_JobCode = @job AND M_SiteAssetCode = @siteassetcode AND M_CheckKey = @checkkey", accessConnection);
                cmd.Parameters.Add("@result", OleDbType.VarChar).Value = formatString(check.Attributes["answer"].InnerText, false);
                cmd.Parameters.AddWithValue("@M_CheckType", check.Attributes["M_CheckType"].InnerText);
                cmd.Parameters.AddWithValue("@job", M_JobCode);
                cmd.Parameters.AddWithValue("@siteassetcode", M_SiteAssetCode);
                cmd.Parameters.AddWithValue("@checkkey", check.Attributes["M_CheckKey"].InnerText);
                cmd.ExecuteNonQuery();
            }
            return true;
        }
        /// <summary>
        /// Update the Access job question to contain the new result
        /// </summary>
        /// <param name="sJob">Job code</param>
        /// <param name="questionKey">Question key</param>
        /// <param name="sResult">Result from PDA</param>
        /// <returns>true if successful</returns>
        private bool UpdateJobQuestion(String sJob, int questionKey, String sResult)
        {
            {
                // Only a row that already exists is updated; if no question matches, nothing is
                // written and the method still returns true.
                OleDbCommand cmd = new OleDbCommand("update tblJobQuestion set M_Result = @result where M_JobCode = @job and M_QuestionKey = @questionkey", accessConnection);
                cmd.Parameters.Add("@result", OleDbType.VarChar).Value = sResult;
                cmd.Parameters.Add("@job", OleDbType.VarChar).Value = sJob;
                cmd.Parameters.Add("@questionkey", OleDbType.Integer).Value = questionKey;

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    WriteErrorLog("Update tblJobQuestion: " + e.Message);
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Sepcify a flag to set that will stop the row from being marked as dirty.
        /// Useful for tables that are built from the IssuedBy table. This can be set
        /// to 'PDA' so that the IssuedByUpdate mechanism can be used and the data sent 
        /// back to the department's PC. tblJobSiteAsset will mark the Department as dirty
        /// so that all departments get it if it is user all set to 'ALL'.
        /// </summary>
        /// <param name="tableName">The table that is being updated.</param>
        /// <param name="keyNames">The Key fields for that table.</param>
        /// <param name="row">The row data for the Key fields.</param>
        /// <param name="flag">The flag value to set for M_UpdateFlag</param>
        /// <returns></returns>
        private bool SetUpdateFlag(string tableName, string[] keyNames, DataRow row, string flag)
        {
            // The table name is put straight into the SQL; AddKeyFieldsWhereClauseWithParameters
            // has to add the key conditions after "WHERE ", or the statement is left unfinished.
            OleDbCommand cmd = new OleDbCommand("UPDATE " + tableName + " SET M_UpdateFlag=@flag WHERE ", accessConnection);
            cmd.Parameters.AddWithValue("@flag", flag);
            cmd = AddKeyFieldsWhereClauseWithParameters(cmd, keyNames, row);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                WriteErrorLog("SetUpdateFlag:" + e.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Update the mobile device job to have the new status sent back from the mobile device
        /// </summary>
        /// <param name="sJob">The job code of the job that needs to be updated.</param>
        /// <param name="newStatus">The new status for the job.</param>
        /// <returns>true if the update was successful, false otherwise.</returns>
        private bool UpdateJobStatus(String sJob, Int32 newStatus, string sNotes, DateTime statusUpdateDateTime)
        {
            // Seconds and smaller parts are dropped, so the stored time is rounded down to the
            // minute. For example, 14:37:52 becomes 14:37:00.
            statusUpdateDateTime = new DateTime(statusUpdateDateTime.Year, statusUpdateDateTime.Month, statusUpdateDateTime.Day,
                statusUpdateDateTime.Hour, statusUpdateDateTime.Minute, 0);
            // The date is sent as text in the service's current culture format, so Access has to
            // read that format back the same way.
            string dateTimeString = statusUpdateDateTime.ToString();
            // The same description and time go into both the job row and the history row, so the
            // two stay in step.
            string statusDescription = GetStatusDesc(newStatus);

            OleDbCommand cmd = new OleDbCommand("update tblJob set M_LatestStatusKey = @StatusKey, M_LatestStatusDescription = @StatusDescription, M_LatestStatusNotes= @StatusNotes, M_LatestActionDateTime = @ActionDateTime where M_JobCode = @job", accessConnection);
            cmd.Parameters.Add("@StatusKey", OleDbType.Integer).Value = newStatus;
            cmd.Parameters.Add("@StatusDescription", OleDbType.VarChar).Value = statusDescription;
            cmd.Parameters.Add("@StatusNotes", OleDbType.VarChar).Value = sNotes;
            // Parameters follow the placeholder order in the SQL, because OLE DB binds by
            // position.
            cmd.Parameters.AddWithValue("@ActionDateTime", dateTimeString);
            cmd.Parameters.Add("@job", OleDbType.VarChar).Value = sJob;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                WriteErrorLog(e.Message);
            }

            // History is written even if the job update failed, and each step only logs its own
            // error; the method always returns true.
            OleDbCommand cmd2 = new OleDbCommand("insert into tblJobStatusHistory (M_JobCode,M_ActionDateTime,M_StatusKey,M_StatusDescription,M_StatusNotes) values(@JobCode,@ActionDateTime,@StatusKey,@StatusDescription,@StatusNotes)" , accessConnection);
            cmd2.Parameters.Add("@JobCode", OleDbType.VarChar).Value = sJob;
            cmd2.Parameters.AddWithValue("@ActionDateTime", dateTimeString);
            cmd2.Parameters.Add("@StatusKey", OleDbType.Integer).Value = newStatus;
            cmd2.Parameters.Add("@StatusDescription", OleDbType.VarChar).Value = statusDescription;
            cmd2.Parameters.Add("@StatusNotes", OleDbType.VarChar).Value = sNotes;
            try
            {
                cmd2.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                WriteErrorLog(e.Message);
            }

            return true;

        }
        /// <summary>
        /// Get last recorded time that the specified status was set.
        /// </summary>
        /// <param name="sJob">The job code of the job that needs to be updated.</param>
        /// <param name="theStatus">The status for the job to search</param>
        /// <returns>the action time or empty if not found.</returns>
        private string getJobStatusLatestDateTime(String sJob, int theStatus)
        {
            OleDbDataReader ActionDateTimereader = null;
            string ActionDateTime = "";

            // The rows are sorted newest first, so the first row read is the latest time this
            // status was set.
            OleDbCommand ActionDateTimecmd = new OleDbCommand("SELECT M_ActionDateTime FROM tblJobStatusHistory WHERE M_JobCode= @JobCode AND M_StatusKey = @StatusKey ORDER BY M_ActionDateTime DESC", accessConnection);
            ActionDateTimecmd.Parameters.Add("@JobCode", OleDbType.VarChar).Value = sJob;
            ActionDateTimecmd.Parameters.Add("@StatusKey", OleDbType.Integer).Value = theStatus;
            try
            {
                ActionDateTimereader = ActionDateTimecmd.ExecuteReader();
            }
            catch (NullReferenceException)
            {
                return "";
            }
            if (ActionDateTimereader != null)
            {
                if (ActionDateTimereader.Read())
                {
                    // The time is returned as day/month/year and 24-hour time, for example
                    // "05/03/2024 09:15", not in the machine's culture format.
                    ActionDateTime = ((DateTime)ActionDateTimereader["M_ActionDateTime"]).ToString("dd/MM/yyyy HH:mm");
                }
                ActionDateTimereader.Close();
                return ActionDateTime;
            }
            else return "";
        }
        /// <summary>
        /// Resend a specified message with a new message ID
        /// </summary>
        /// <param name="iMessageID">The original message ID</param>
        /// <returns></returns>
        private bool ResendMessage(string iMessageID)
        {
            try
            {
                // The original message is queued again through saveOutQMessage, which gives it a
                // new message ID; a missing ID queues nothing but still returns true.
                SQLiteCommand cmdSQLite12 = new SQLiteCommand("SELECT * FROM OutQ WHERE iMessageId=@messageID", mservConnection);
                cmdSQLite12.Parameters.AddWithValue("@messageID", iMessageID);
                SQLiteDataReader drSQLite;
                try
                {
                    drSQLite = cmdSQLite12.ExecuteReader();
                }
                catch (NullReferenceException)
                {
                    return false;
                }
                if (drSQLite != null)
                {
                    if (drSQLite.Read())
                    {
                        int iUserID = (int)drSQLite["iUserID"];
                        string cMessage = (string)drSQLite["cMessage"];
                        // The reader is closed before queuing, so the OutQ insert does not run
                        // while a reader on the same connection is still open.
                        drSQLite.Close();
                        saveOutQMessage(iUserID, cMessage);
                    }
                    else
                    {
                        drSQLite.Close();
                    }
                }
            }
            catch (Exception e)
            {
                WriteErrorLog("UserOwnsJob: get userID:" + e.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// The user has specified that one of the photos for the job, should be set with the new details.
        /// If tblJobPhoto exists then the new details are also added to it.
        /// </summary>
        /// <param name="sJob">The job code of the job that needs to be updated.</param>
        /// <param name="sAction">Which photo number to update 1 or 2</param>
        /// <param name="sFileName">Name of the photo filename</param>
        /// <param name="sCaption">Photo caption</param>
        /// <returns>true if the update was successful, false otherwise.</returns>
        private bool UpdateJobPhotoCaption(String sJob, String sAction, String sFileName, String sCaption)
        {
            // Only "1" or "2" are put into the column name, so no other text can reach the SQL;
            // any other value skips the tblJob update but still logs to tblJobPhoto.
            if (sAction.Equals("1") || sAction.Equals("2"))
            {
                OleDbCommand cmd = new OleDbCommand("update tblJob set M_Photo" + sAction + "FileName = @filename, M_Photo" + sAction + "Caption = @caption where M_JobCode = @job", accessConnection);
                cmd.Parameters.Add("@filename", OleDbType.VarChar).Value = sFileName;
                cmd.Parameters.Add("@caption", OleDbType.VarChar).Value = sCaption;
                cmd.Parameters.Add("@job", OleDbType.VarChar).Value = sJob;

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    WriteErrorLog(e.Message);
                }
            }
            // Each call adds a new tblJobPhoto row, with no check for duplicates, so sending the
            // same photo again stores it twice.
            if (TableExist("tblJobPhoto"))
            {
                OleDbCommand cmd = new OleDbCommand("INSERT INTO tblJobPhoto (M_JobCode,M_PhotoFileName, M_PhotoCaption) VALUES(@job,@filename,@caption)", accessConnection);
                cmd.Parameters.AddWithValue("@job", sJob);
                cmd.Parameters.AddWithValue("@filename", sFileName);
                cmd.Parameters.AddWithValue("@caption", sCaption);

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    WriteErrorLog("UpdateJobPhotoCaption: " + e.Message);
                }
            }
            return true;
        }
        /// <summary>
        /// The user has specified that one of the photos for the job, should be set with the new details.
        /// Also now tracking the photos for each jobasset.
        /// </summary>
        /// <param name="sJob">The job code of the job that needs to be updated.</param>
        /// <param name="photoNum">Which photo number to update 1 or 2</param>
        /// <param name="sFileName">Name of the photo filename</param>
        /// <param name="sCaption">Photo caption</param>
        /// <param name="assetCode">Site asset code</param>
        /// <returns>true if the update was successful, false otherwise.</returns>
        private bool UpdateJobAssetPhotoDetails(String sJob, String photoNum, String sFileName, String sCaption, String assetCode)
        {
            // As with job photos, only "1" or "2" choose the columns; any other number is only
            // recorded in tblJobAssetPhoto.
            if (photoNum.Equals("1") || photoNum.Equals("2"))
            {
                OleDbCommand cmd = new OleDbCommand("update tblJobAsset set M_Photo" + photoNum + "Taken = @taken, M_Photo" + photoNum + "FileName = @filename, M_Photo" + photoNum + "Caption = @caption WHERE M_JobCode = @job AND M_SiteAssetCode = @assetcode", accessConnection);
                cmd.Parameters.AddWithValue("@taken","Yes");
                cmd.Parameters.AddWithValue("@filename", sFileName);
                cmd.Parameters.AddWithValue("@caption", sCaption);
                cmd.Parameters.AddWithValue("@job", sJob);
                cmd.Parameters.AddWithValue("@assetcode", assetCode);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    WriteErrorLog("UpdateJobAssetPhotoDetails: " + e.Message);
                }
            }
            if (TableExist("tblJobAssetPhoto"))
            {
                OleDbCommand cmd = new OleDbCommand("INSERT INTO tblJobAssetPhoto (M_JobCode,M_SiteAssetCode,M_PhotoFileName, M_PhotoCaption) VALUES(@job,@assetcode,@filename,@caption)", accessConnection);
                cmd.Parameters.AddWithValue("@job", sJob);
                cmd.Parameters.AddWithValue("@assetcode", assetCode);
                cmd.Parameters.AddWithValue("@filename", sFileName);
                cmd.Parameters.AddWithValue("@caption", sCaption);
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    WriteErrorLog("UpdateJobAssetPhotoDetails: " + e.Message);
                }
            }

            return true;
        }
        /// <summary>
        /// Set a string field to the same value on every row of a table
        /// </summary>
        /// <param name="tableName">The table to update</param>
        /// <param name="fieldname">The fieldname to update</param>
        /// <param name="value">Value for update flag</param>
        private bool UpdateLorraLorStringField(string tableName, string fieldname, string value)
        {
            // There is no WHERE clause, so every row of the table is set. The table and field
            // names are put straight into the SQL, so they must come from code, never from
            // messages.
            OleDbCommand cmd = new OleDbCommand("UPDATE " + tableName + " SET " + fieldname + "=@value", accessConnection);
            cmd.Parameters.AddWithValue("@value", value);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                WriteErrorLog("UpdateLorraLorStringField:" + e.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Update the Access database to reset the device update flag for this user.
        /// </summary>
        /// <param name="UserID">The ID of the user that needs resetting.</param>
        /// <param name="newStatus">The new status to be recorded.</param>
        /// <returns>true if update successful false otherwise.</returns>
        private bool UpdateUserStatus(Int32 UserID, String newStatus)
        {
            // This updates every tblUserDevice row for the user. Passing "" clears a pending
            // request. Errors are logged and it still returns true.
            OleDbCommand cmd = new OleDbCommand("update tblUserDevice set M_Update = @UpdateFlag where M_UserId = @UserID", accessConnection);
            cmd.Parameters.Add("@UpdateFlag", OleDbType.VarChar).Value = newStatus;
            cmd.Parameters.Add("@UserID", OleDbType.Integer).Value = UserID;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                WriteErrorLog(e.Message);
            }
            return true;
        }
        /// <summary>
        /// Check whether the User can see prices from the Access database, used when sending report data back to the User.
        /// </summary>
        /// <param name="iUserID">ID of the user</param>
        /// <returns>true if user is allowed to see prices, false otherwise</returns>
        private bool UserCanSeePrices(int iUserID)
        {
            try
            {
                int personnelKey = GetUserPersonnelKey(iUserID);
                OleDbCommand cmd = new OleDbCommand("SELECT M_DisplayPartPrices FROM tblPersonnel WHERE PersonnelKey=@personnelKey", accessConnection);
                cmd.Parameters.AddWithValue("@personnelKey", personnelKey);
                // A NULL or missing value casts to null, which is not "No", so prices are shown;
                // any error hides them.
                string results = (string)cmd.ExecuteScalar();
                if (results == "No")
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                WriteErrorLog("UserCanSeePrices:" + e.ToString());
                return false;
            }
        }
        /// <summary>
        /// Check whether the User can transfer stock
        /// </summary>
        /// <param name="iUserID">ID of the user</param>
        /// <returns>true if user is allowed to transfer stock, false otherwise</returns>
        private bool UserCanTransferStock(int iUserID)
        {
            try
            {
                int personnelKey = GetUserPersonnelKey(iUserID);
                OleDbCommand cmd = new OleDbCommand("SELECT M_AllowPartTransfers FROM tblPersonnel WHERE PersonnelKey=@personnelKey", accessConnection);
                cmd.Parameters.AddWithValue("@personnelKey", personnelKey);
                // Transfers are blocked only by an exact "No"; a missing setting allows them, and
                // any error denies them without being logged.
                string results = (string)cmd.ExecuteScalar();
                if (results == "No")
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Return the check type chosen for a particular asset check
        /// </summary>
        /// <param name="checkKey">Check key, the id of the check</param>
        /// <returns>Type of the check, one of Yes/No, Description, Read Only or Text</returns>
        private string GetAssetCheckType(string checkKey)
        {
            try
            {
                OleDbCommand cmd = new OleDbCommand("SELECT M_CheckType FROM tblAssetCheck WHERE M_CheckKey=@checkkey", accessConnection);
                cmd.Parameters.AddWithValue("@checkkey", checkKey);
                string result = (string)cmd.ExecuteScalar();
                return result;
            }
            catch (Exception e) {
                WriteErrorLog("GetAssetCheckType:" + e.ToString());
                return "";
            }
        }
        /// <summary>
        /// Is this user in the process of completing a call. Does not check that the user is the one who originated the job.
        /// </summary>
        /// <param name="userID">Current user</param>
        /// <param name="jobno">Job required</param>
        /// <returns>boolean true if success and user still completing job. false if failure, user does not own job or job does not exist.</returns>
        private bool UserOwnsJob(int userID, string jobno)
        {
            int currentOwner = 0;
            // An empty job number is treated as owned, so messages that are not tied to a job are
            // accepted.
            if (jobno == string.Empty)
            {
                return true;
            }
            try
            {
                // Ownership follows the personnel the job is issued to now, so a job that was
                // given to another engineer no longer counts as owned by the first.
                OleDbCommand ownerCommand = new OleDbCommand("SELECT M_UserID FROM tblUserDevice INNER JOIN tblJob ON tblUserDevice.M_PersonnelKey=tblJob.PersonnelKey WHERE M_JobCode=@jobno", accessConnection);
                ownerCommand.Parameters.AddWithValue("@jobno", jobno);
                try
                {
                    // When no row matches, ExecuteScalar gives null, and unboxing null to int
                    // throws NullReferenceException, which this reads as "not owned".
                    currentOwner = (int)ownerCommand.ExecuteScalar();
                }
                catch (NullReferenceException)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                WriteErrorLog("UserOwnsJob: " + jobno + " currentOwner:\r\n" + e.ToString());
                return false;
            }
            if (userID == currentOwner)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Resolve the userID from the messageID prior to calling the other overloaded method.
        /// </summary>
        /// <param name="messageID">Current messageID</param>
        /// <param name="jobno">Job required</param>
        /// <returns>boolean true if success and user still completing job. false if failure, user does not own job or job does not exist.</returns>
        private bool UserOwnsJob(long messageID, string jobno)
        {
            int userID = 0;

            try
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT iUserID FROM OutQ WHERE iMessageId=@messageID", mservConnection);
                cmd.Parameters.AddWithValue("@messageID", messageID);
                try
                {
                    // A message ID that is not in OutQ gives null here, which is caught as not
                    // owned; an Int64 value failing the int cast goes to the outer handler.
                    userID = (int)cmd.ExecuteScalar();
                }
                catch (NullReferenceException)
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                WriteErrorLog("UserOwnsJob: get userID:" + e.ToString());
                return false;
            }

            return UserOwnsJob(userID, jobno);
        }
        /// <summary>
        /// Take the xml document, extract the jobno from it, and pass it with the userID to the worker method
        /// </summary>
        /// <param name="userID">Current userID</param>
        /// <param name="doc">message document with a jobno attribute to check</param>
        /// <returns>boolean true if success and user still completing job. false if failure, user does not own job or job does not exist.</returns>
        private bool UserOwnsJob(int userID, XmlDocument doc)
        {
            string jobno = string.Empty;

            try
            {
                XmlNode nodeName = doc.SelectSingleNode("/action/@jobno");
                // Some messages name the job attribute "jobnum" in place of "jobno"; both are
                // accepted, and jobno is tried first.
                if (nodeName == null) nodeName = doc.SelectSingleNode("/action/@jobnum");
                if (nodeName == null)
                {
                    WriteErrorLog("UserOwnsJob: failed to find jobno or jobnum node:");
                    return false;
                }

                jobno = nodeName.Value;
            }
            catch (Exception e)
            {
                WriteErrorLog("UserOwnsJob: jobno:" + e.ToString());
                return false;
            }

            return UserOwnsJob(userID, jobno);
        }
        /// <summary>
        /// Try to send the job to the specified user. The job must reside in the Access database, also the link from the
        /// job to the user must exist and be correct i.e. The job must be issued to the mobile personnel.
        /// </summary>
        /// <param name="sJob">Job code</param>
        /// <param name="iUserID">User ID</param>
        /// <returns>null</returns>
        private string SendJob(String sJob, Int32 iUserID)
        {            
            // Get the XML Job
            string xml = GenerateJobXML(sJob);

            // put the job away in the outbox for the user.
            saveOutQMessage(iUserID, xml);

            #region Check and update user profile
            // Check user profile, update if necessary.
            try
            {
                // The user's name on the device is brought back into line with the personnel
                // record whenever the trimmed names differ.
                int pk = GetUserPersonnelKey(iUserID);
                string personnelName = GetPersonnelName(pk).Trim();
                string fullName = GetUserFullname(iUserID).Trim();
                if (personnelName != fullName)
                {
                    string[] names = GetPersonnelNames(pk);
                    // The update runs only when exactly two name parts come back; anything else
                    // leaves the device name as it is.
                    if (names != null && names.Length == 2)
                    {
                        UpdateUserName(iUserID, names[0], names[1]);
                        ResetUserName(iUserID, "", names[0], names[1]);
                    }
                }
            }
            catch (Exception)
            {
                //fail silently
            }
            #endregion
            // This always returns null; callers cannot use the result to tell whether sending
            // worked.
            return null;
        }
    }
}
