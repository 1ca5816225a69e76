/*
 * Takes incoming XML messages that carry PDFs, job photos, asset photos and form files. It either
 * decodes the base64 content or downloads it from messageServer, writes it under the configured
 * folders, and records it through helpers such as UpdateJobPhotoCaption,
 * UpdateJobAssetPhotoDetails and insertForm. Each Process method checks the file name it builds
 * with IsPlainFileName and reports the outcome as a status string rather than throwing on decode,
 * download or write errors. The rest keeps mobile users, their devices and user-job rows in step
 * across the SQLite store (mservConnection), the OleDb tables (accessConnection) and the remote
 * user service, reached through PostData. Most failures are written to WriteErrorLog and not
 * rethrown.
 */
#region Using Directives
using System;
using System.Data.Common;
using System.Data.OleDb;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using System.Web.Security;
using System.Xml;
#endregion

namespace sysaNor
{
    partial class Rallatia
    {
        
        /// <summary>
        /// Sends one notification email whose sender, server, credentials, subject and body all
        /// come from GetSystemParam. Nothing is caught here, so a bad address or an SMTP failure
        /// reaches the caller as an exception.
        /// </summary>
        private void SendCustomerEmail(string emailAddress, string orderRef)
        {
            // Settings are read again on every call, so a change to these system parameters takes
            // effect on the next email without a restart.
            string oSMTPserver = GetSystemParam("SMTPserver");
            string oSMTPusername = GetSystemParam("SMTPusername");
            string oSMTPpassword = GetSystemParam("SMTPpassword");
            string oSMTPsendname = GetSystemParam("SMTPsendname");
            string oemailAddress = GetSystemParam("emailAddress");
            string oemailSubject = GetSystemParam("emailSubject");
            string oemailBody = GetSystemParam("emailBody");

            MailAddress from = new MailAddress(oemailAddress, oSMTPsendname);
            // The recipient's display name is set to the address itself, because no customer name
            // is passed in.
            MailAddress to = new MailAddress(emailAddress, emailAddress);
            using (MailMessage message = new MailMessage(from, to))
            using (SmtpClient client = new SmtpClient(oSMTPserver))
            {
                // Every occurrence of the literal @orderRef token is replaced. For example, a
                // subject of "Order @orderRef" with orderRef "A12" becomes "Order A12".
                message.Subject = oemailSubject.Replace("@orderRef", orderRef);
                message.Body = oemailBody.Replace("@orderRef", orderRef);

                // Include credentials if the server requires them.
                client.Credentials = new NetworkCredential(oSMTPusername, oSMTPpassword);

                // Credentials are attached on every send, even when the username and password
                // parameters are empty. Both using blocks dispose the message and the client after
                // Send returns or throws.
                client.Send(message);
            }
        }
        /// <summary>
        /// Decodes the base64 text of a formpdf message and saves it as a PDF named after its wid
        /// attribute. Returns "Processed" or "Failed". Unparseable XML or a missing wid attribute
        /// throws out of the method instead of returning "Failed".
        /// </summary>
        private string ProcessPDF(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument action = new XmlDocument();
            string status = "Processed";
            string filename;
            action.LoadXml(sMessage);

            // For example, wid "W55" gives "W55.pdf". A wid containing path separators or other
            // invalid file-name characters is rejected on the next line.
            string pdfname = action.SelectSingleNode("/formpdf/@wid").Value + ".pdf";
            if (!IsPlainFileName(pdfname)) return ("Failed");
            // No separator is inserted here, so jobJobPhotoDir must already end with one for the
            // file to land inside that folder.
            filename = jobJobPhotoDir + pdfname;

            string base64string = action.SelectSingleNode("/formpdf").InnerText;
            byte[] bytedata;
            try
            {
                // Empty or malformed base64 turns into "Failed" without being logged, unlike the
                // write failure below.
                bytedata = Convert.FromBase64String(base64string);
            }
            catch (System.ArgumentNullException)
            {
                return ("Failed");
            }
            catch (System.FormatException)
            {
                return ("Failed");
            }

            try
            {
                // FileMode.Create overwrites an existing PDF of the same name, so resending the
                // same wid replaces the earlier file.
                using (FileStream FSfile = new FileStream(filename, FileMode.Create, FileAccess.Write))
                {
                    FSfile.Write(bytedata, 0, bytedata.Length);
                    FSfile.Close();
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorLog(ex.Message);
                return ("Failed");
            }

            return status;
        }
        /// <summary>
        /// Saves a job photo from an action message as "&lt;jobno&gt;-&lt;type&gt;.jpg" in
        /// jobPhotoDir and then updates its caption. Returns "Processed", "Failed" or "Not
        /// Processed". Missing required attributes or bad XML throw to the caller.
        /// </summary>
        private string ProcessPhoto(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument action = new XmlDocument();
            string status = "Processed";
            string filename;
            action.LoadXml(sMessage);

            string jobno = action.SelectSingleNode("/action/@jobno").Value;
            string datestamp = action.SelectSingleNode("/action/@date").Value;
            string timestamp = action.SelectSingleNode("/action/@time").Value;
            string value = action.SelectSingleNode("/action/@value").Value;
            string action2 = action.SelectSingleNode("/action/@action").Value;
            string timestamp2 = datestamp + " " + timestamp;
            // The photo type is everything after the first five characters of the action
            // attribute; for example "abcde3" gives "3". An action shorter than five characters
            // throws ArgumentOutOfRangeException.
            string phototype = action2.Substring(5);
            string photofilename;
            // A failure to create the folder is only logged; the later write then fails and the
            // method returns "Failed".
            if (!Directory.Exists(jobPhotoDir))
            {
                try
                {
                    DirectoryInfo di = Directory.CreateDirectory(jobPhotoDir);
                }
                catch (Exception ex)
                {
                    this.WriteErrorLog("Failed to create photo directory :" + ex.Message);
                }
            }

            // For example, jobno "J100" and type "3" give "J100-3.jpg".
            photofilename = jobno + "-" + phototype + ".jpg";
            if (!IsPlainFileName(photofilename)) return ("Failed");
            filename = jobPhotoDir + "\\" + photofilename;
            // A message without an extra element stops here as "Not Processed". This happens after
            // the name check, so an invalid name still reports "Failed" first.
            if (action.SelectSingleNode("/action/extra") == null) return ("Not Processed");

            // An extra/@filename attribute means the image is fetched from the message server;
            // otherwise the extra element's text is treated as base64 image data.
            XmlNode attnode = action.SelectSingleNode("/action/extra/@filename");
            if (attnode != null)
            {
                // Have file url

                using (WebClient wc = new WebClient())
                {
                    bool success = true;
                    // The loop runs again only when success has been set back to true after a
                    // transient network error. There is no retry limit, so a server that stays
                    // unreachable keeps this call waiting.
                    while (success)
                    {
                        success = false;
                        try
                        {
                            // The download path is messageServer, then the rallatia/pda segment,
                            // companyID, locationID and the attribute's file name. DownloadFile
                            // writes straight to the target file.
                            wc.DownloadFile(messageServer + "/rallatia/pda/" + companyID + "/" + locationID + "/" + attnode.Value, filename);
                        }
                        catch (WebException ex)
                        {
                            if (ex.Status == WebExceptionStatus.ReceiveFailure
                            || ex.Status == WebExceptionStatus.ConnectFailure
                            || ex.Status == WebExceptionStatus.KeepAliveFailure)
                            {
                                // Waits ten seconds before retrying after a receive, connect or
                                // keep-alive failure.
                                System.Threading.Thread.Sleep(10000);
                                success = true;
                            }
                            else
                            {
                                // Any other WebException, such as an HTTP error status, ends with
                                // "Failed". Exceptions that are not WebException are not caught
                                // here.
                                return ("Failed");
                            }
                        }
                    }
                }
            }
            else
            {
                // This is the inline branch: the whole text of extra must be valid base64 or the
                // method returns "Failed".
                string base64string = action.SelectSingleNode("/action/extra").InnerText;
                byte[] bytedata;
                try
                {
                    bytedata = Convert.FromBase64String(base64string);
                }
                catch (System.ArgumentNullException)
                {
                    return ("Failed");
                }
                catch (System.FormatException)
                {
                    return ("Failed");
                }

                try
                {
                    using (FileStream FSfile = new FileStream(filename, FileMode.Create, FileAccess.Write))
                    {
                        FSfile.Write(bytedata, 0, bytedata.Length);
                        FSfile.Close();
                    }
                }
                catch (Exception ex)
                {
                    this.WriteErrorLog(ex.Message);
                    return ("Failed");
                }
            }
            // The caption update runs only after the file is on disk by either route, with the
            // type, file name and message value passed through.
            UpdateJobPhotoCaption(jobno, phototype, photofilename, value);

            return status;
        }

        /// <summary>
        /// Stores a form file under PDFOutput, in a week folder chosen from the message's date, and
        /// registers it through insertForm. Returns "Processed", "Failed" when the folder cannot be
        /// created or the name is invalid, and "New" when download, decode or write fails.
        /// </summary>
        private string ProcessFile(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument action = new XmlDocument();
            string status;
            string filename, frmDir;
            string form_ref;
            int count;

            status = "Processed";
            action.LoadXml(sMessage);
            string jobno = action.SelectSingleNode("/action/@jobno").Value;
            string datestamp = action.SelectSingleNode("/action/@date").Value;
            string timestamp = action.SelectSingleNode("/action/@time").Value;
            string value = action.SelectSingleNode("/action/@value").Value;
            string action2 = action.SelectSingleNode("/action/@action").Value;
            // The text after the first five characters of the action becomes the file extension,
            // as with the photo type in ProcessPhoto.
            string phototype = action2.Substring(5);
            // DateTime.Now is kept as the form's date if neither timestamp below can be parsed.
            DateTime dt = DateTime.Now;


            try
            {
                // Seconds are dropped so the text matches the HH:mm pattern; for example
                // "14:35:20" becomes "14:35".
                if (timestamp.Length > 5) timestamp = timestamp.Substring(0, 5);
                try
                {
                    // Date and time must be in day/month/four-digit-year order with a 24-hour
                    // clock, parsed with the invariant culture.
                    dt = DateTime.ParseExact(datestamp + " " + timestamp, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    try
                    {
                        // The fallback reads a combined timestamp attribute in the same format. If
                        // this also fails, or the attribute is missing, the error is swallowed and
                        // dt stays at the current time.
                        dt = DateTime.ParseExact(action.SelectSingleNode("/action/@timestamp").Value, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            // The folder name is "we_" followed by whatever getLastDateOfWeek returns for dt, so
            // all forms dated in the same week share a folder.
            string wedate = "we_" + getLastDateOfWeek(dt);

            frmDir = GetSystemParam("PDFOutput") + "\\" + wedate;

            if (!Directory.Exists(frmDir))
            {
                try
                {
                    Directory.CreateDirectory(frmDir);
                }
                catch (Exception ex)
                {
                    this.WriteErrorLog(ex.ToString());
                    // Unlike the photo methods, a folder that cannot be created fails the message
                    // before anything is written.
                    return ("Failed");
                }
            }

            // For example, jobno "J100" with extension "pdf" gives "J100.pdf".
            string pdffilename = jobno + "." + phototype;
            if (!IsPlainFileName(pdffilename)) return ("Failed");
            filename = frmDir + "\\" + pdffilename;
            count = 1;
            // Existing files are never overwritten. If J100.pdf exists, J100_1.pdf is tried next,
            // then J100_2.pdf, and so on until a free name is found.
            while (File.Exists(filename))
            {
                this.WriteInfoLog(filename + " exists already!. Will try another file name..");
                pdffilename = jobno + "_" + (count++).ToString() + "." + phototype;
                filename = frmDir + "\\" + pdffilename;
            }

            this.WriteInfoLog("File="+filename);
            XmlNode attnode = action.SelectSingleNode("/action/extra/@filename");
            if (attnode != null)
            {
                // Have file url
                using (WebClient wc = new WebClient())
                {
                    bool success = true;
                    while (success)
                    {
                        success = false;
                        try
                        {   
                            wc.DownloadFile(messageServer + "/rallatia/pda/" + companyID + "/" + locationID + "/" + attnode.Value, filename);
                        }
                        catch (WebException ex)
                        {
                            if (ex.Status == WebExceptionStatus.ReceiveFailure
                            || ex.Status == WebExceptionStatus.ConnectFailure
                            || ex.Status == WebExceptionStatus.KeepAliveFailure)
                            {
                                System.Threading.Thread.Sleep(10000);
                                success = true;
                            }
                            else
                            {
                                // Non-transient download errors in this method return "New" rather
                                // than "Failed".
                                return ("New");
                            }
                        }
                    }
                }
            }
            else
            {

                string base64string = action.SelectSingleNode("/action/extra").InnerText;
                byte[] bytedata;
                try
                {
                    // Empty or malformed base64 is logged in full and also reported as "New".
                    bytedata = Convert.FromBase64String(base64string);
                }
                catch (ArgumentNullException ex)
                {
                    this.WriteErrorLog(ex.ToString());
                    return ("New");
                }
                catch (FormatException ex)
                {
                    this.WriteErrorLog(ex.ToString());
                    return ("New");
                }

                try
                {

                    // The file name was chosen above to be unused, so FileMode.Create makes a new
                    // file here.
                    FileStream FSfile = new FileStream(filename, FileMode.Create, FileAccess.Write);
                    FSfile.Write(bytedata, 0, bytedata.Length);
                    FSfile.Close();
                }
                catch (Exception ex)
                {
                    this.WriteErrorLog(ex.Message);
                    return ("New");
                }
            }
            form_ref=jobno;
          
            // The stored path is relative to PDFOutput, for example "we_<week>\J100_1.pdf", and
            // the job number is passed as the form reference.
            insertForm(form_ref, wedate + "\\" + pdffilename, value);
          
            return status;
        }
       
        /// <summary>
        /// Returns true only when input parses as an int within lower to upper inclusive; the upper
        /// bound comes first. For example, ("5", 10, 1) gives true, while "11" or "abc" gives
        /// false.
        /// </summary>
        bool validInt(String input, int upper, int lower)
        {
            try
            {
                int intInput = 0;
                if (int.TryParse(input, out intInput))
                {
                    if ((intInput >= lower) && (intInput <= upper))
                        return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsPlainFileName(string name)
        {
            // Rejects null, empty, and any name holding a character from
            // Path.GetInvalidFileNameChars. This keeps directory parts out of paths built by
            // joining a folder and this name.
            return !string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Saves an asset photo as "&lt;jobno&gt;_&lt;type&gt;_&lt;assetcode&gt;.jpg" in
        /// jobPhotoDir, then records its details. It uses the same download-or-base64 rules and
        /// statuses as ProcessPhoto. When the asset code is "-1", a code is allocated or reused
        /// first.
        /// </summary>
        private  string ProcessAssetPhoto(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument action = new XmlDocument();
            string status = "Processed";
            string filename;
            action.LoadXml(sMessage);

            string jobno = action.SelectSingleNode("/action/@jobno").Value;
            string datestamp = action.SelectSingleNode("/action/@date").Value;
            string timestamp = action.SelectSingleNode("/action/@time").Value;
            string value = action.SelectSingleNode("/action/@value").Value;

            // The action is split on underscores; for example "x_2_A7" gives type "2" and asset
            // code "A7". Fewer than three parts throws IndexOutOfRangeException.
            string[] action2 = action.SelectSingleNode("/action/@action").Value.Split('_');

            string phototype = action2[1];
            string assetcode = action2[2];

            string timestamp2 = datestamp + " " + timestamp;
            string photofilename;
            if (!Directory.Exists(jobPhotoDir))
            {
                try
                {
                    DirectoryInfo di = Directory.CreateDirectory(jobPhotoDir);
                }
                catch (Exception ex)
                {
                    this.WriteErrorLog("Failed to create photo directory :" + ex.Message);
                }
            }

            // An asset code of "-1" means the device did not supply one. Type "1" gets a fresh
            // code from getSiteAssetCodeNextValue and sets AssetPhotoFound to "yes". Any other
            // type reuses the SiteAssetCode system parameter.
            if (assetcode == "-1")
            {
                if (phototype == "1")
                {
                    assetcode = getSiteAssetCodeNextValue(jobno);
                    SetSystemParam("AssetPhotoFound", "yes");
                }
                else
                {
                    assetcode = GetSystemParam("SiteAssetCode");
                }
            }

            // For example, jobno "J100", type "2" and asset code "A7" give "J100_2_A7.jpg".
            photofilename = jobno + "_" + phototype + "_" + assetcode + ".jpg";
            if (!IsPlainFileName(photofilename)) return ("Failed");
            filename = jobPhotoDir + "\\" + photofilename;

            // As in ProcessPhoto, a missing extra element gives "Not Processed" only after the
            // name has passed its check.
            if (action.SelectSingleNode("/action/extra") == null) return ("Not Processed");
            XmlNode attnode = action.SelectSingleNode("/action/extra/@filename");
            if (attnode != null)
            {
                // Have file url

                using (WebClient wc = new WebClient())
                {
                    bool success = true;
                    while (success)
                    {
                        success = false;
                        try
                        {
                            // Same download and retry rules as ProcessPhoto: transient errors wait
                            // ten seconds and try again with no limit, and other WebExceptions
                            // return "Failed".
                            wc.DownloadFile(messageServer + "/rallatia/pda/" + companyID + "/" + locationID + "/" + attnode.Value, filename);
                        }
                        catch (WebException ex)
                        {
                            if (ex.Status == WebExceptionStatus.ReceiveFailure
                            || ex.Status == WebExceptionStatus.ConnectFailure
                            || ex.Status == WebExceptionStatus.KeepAliveFailure)
                            {
                                System.Threading.Thread.Sleep(10000);
                                success = true;
                            }
                            else
                            {
                                return ("Failed");
                            }
                        }
                    }
                }
            }
            else
            {
                string base64string = action.SelectSingleNode("/action/extra").InnerText;
                byte[] bytedata;
                try
                {
                    bytedata = Convert.FromBase64String(base64string);
                }
                catch (System.ArgumentNullException)
                {
                    return ("Failed");
                }
                catch (System.FormatException)
                {
                    return ("Failed");
                }

                try
                {

                    using (FileStream FSfile = new FileStream(filename, FileMode.Create, FileAccess.Write))
                    {
                        FSfile.Write(bytedata, 0, bytedata.Length);
                        FSfile.Close();
                    }
                }
                catch (Exception ex)
                {
                    this.WriteErrorLog(ex.Message);
                    return ("Failed");
                }
            }
            // The asset code passed on is the resolved one, so a "-1" from the message never
            // reaches the details update.
            UpdateJobAssetPhotoDetails(jobno, phototype, photofilename, value, assetcode);

            return status;
        }

        /// <summary>
        /// Reports whether a MUserJob row exists for this user and job. Query errors are logged and
        /// reported as false, which makes UpdateMuserJob try an insert.
        /// </summary>
        public Boolean MuserJobExists(int iUserId, string sJob)
        {
            try
            {
                string sqlUserJob = "SELECT cJob FROM MUserJob WHERE iUserID = @userid AND cJob = @job";
                SQLiteCommand cmdUserJob = new SQLiteCommand(sqlUserJob, mservConnection);
                cmdUserJob.Parameters.AddWithValue("@userid", iUserId);
                cmdUserJob.Parameters.AddWithValue("@job", sJob);
                // ExecuteScalar returns null when no row matches, so any selected value, even an
                // empty job string, counts as existing.
                return cmdUserJob.ExecuteScalar() != null;
            }
            catch (Exception ex)
            {
                this.WriteErrorLog("MuserJobExists: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Records a job action as a status on the user's MUserJob row, creating the row first when
        /// needed. Returns false only when the update itself throws.
        /// </summary>
        private bool UpdateMuserJob(int iUserId, string sJob, string sAction, DateTime dtAction)
        {
            // "accept" maps to Accepted, "arrive" to Arrived and "abort" to Aborted. Every other
            // action, including an unknown one, becomes "En Route".
            string sStatus = sAction == "accept" ? "Accepted" :
                (sAction == "arrive" ? "Arrived" : (sAction == "abort" ? "Aborted" : "En Route"));
            // The existence check must come before the update, because an UPDATE against a missing
            // row changes nothing.
            if (!MuserJobExists(iUserId, sJob)) CreateMuserJob(iUserId, sJob, sStatus);
            try
            {
                string sql = "UPDATE MUserJob SET dtUpdated = @updated, cStatus = @status WHERE iUserID = @userid AND cJob = @job";
                SQLiteCommand cmd = new SQLiteCommand(sql, mservConnection);
                cmd.Parameters.AddWithValue("@userid", iUserId);
                cmd.Parameters.AddWithValue("@job", sJob);
                // dtUpdated takes the action's own time, replacing the DateTime.Now that
                // CreateMuserJob stored for a newly inserted row.
                cmd.Parameters.AddWithValue("@updated", dtAction);
                cmd.Parameters.AddWithValue("@status", sStatus);
                cmd.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                this.WriteErrorLog(ex.Message);
                return (false);
            }
            return (true);
        }

        /// <summary>
        /// Inserts a MUserJob row with the given status. It returns true whether or not the insert
        /// succeeds; errors are only logged.
        /// </summary>
        private bool CreateMuserJob(int iUserId, string sJob, string sStatus)
        {
            try
            {
                // dtCreated and dtUpdated are both bound to the single @created parameter, so a
                // new row starts with equal timestamps.
                string sql = "INSERT INTO MUserJob (iUserID, cJob, cStatus, dtCreated, dtUpdated) VALUES(@userid, @job, @status, @created, @created)";
                SQLiteCommand cmd = new SQLiteCommand(sql, mservConnection);
                cmd.Parameters.AddWithValue("@userid", iUserId);
                cmd.Parameters.AddWithValue("@job", sJob);
                cmd.Parameters.AddWithValue("@status", sStatus);
                cmd.Parameters.AddWithValue("@created", DateTime.Now);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                this.WriteErrorLog(ex.Message);
            }
            return (true);
        }

        /// <summary>
        /// Creates a user on the remote service first, then inserts the local MUser row under the
        /// ID it returns and sets the password remotely. Returns the new ID, or 0 when no ID was
        /// issued or the local insert failed.
        /// </summary>
        private int CreateMuser(DataRow userRow)
        {
            int newUserID = RequestUserID(userRow);
            // RequestUserID returns 0 for an email already in use or any request error, and then
            // no local row is written.
            if (newUserID > 0)
            {
                try
                {
                    string sql = "INSERT INTO " +
                                "MUser (iUserID,cLocalUserID,cTitle,cFirstName,cSurName,cMobileNumber,lEnabled,cEmail,cStatus,cRouteID) " +
                                "VALUES( @userid, @localuserid, @title, @firstname,@surname,@mobilenumber,@enabled,@email,@status,@routeid)";
                    SQLiteCommand cmd = new SQLiteCommand(sql, mservConnection);

                    cmd.Parameters.AddWithValue("@userid", newUserID);
                    // The local user ID is first name, a dot, and last name, for example
                    // "First.Last". The (string) casts below throw on DBNull values, which the
                    // catch turns into a return of 0.
                    cmd.Parameters.AddWithValue("@localuserid", userRow["M_FirstName"] + "." + userRow["M_LastName"]);
                    cmd.Parameters.AddWithValue("@title", "");
                    cmd.Parameters.AddWithValue("@firstname", (string)userRow["M_FirstName"]);
                    cmd.Parameters.AddWithValue("@surname", (string)userRow["M_LastName"]);
                    cmd.Parameters.AddWithValue("@mobilenumber", (string)userRow["M_MobilePhone"]);
                    cmd.Parameters.AddWithValue("@enabled", 1);
                    cmd.Parameters.AddWithValue("@email", (string)userRow["M_Email"]);
                    cmd.Parameters.AddWithValue("@status", "");
                    cmd.Parameters.AddWithValue("@routeid", "");

                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    this.WriteErrorLog(ex.Message);
                    // By this point the remote service has already issued the ID, but 0 is
                    // returned and no password is sent.
                    return 0;
                }
                // The password step runs only after a successful insert. Its result is not
                // checked, so the new ID is returned even if the reset fails.
                ResetUserPassword(newUserID, (string)userRow["M_Password"]);
            }
            return newUserID;
        }

        /// <summary>
        /// Reconciles the OleDb tblUserDevice table and the SQLite MUser table against a devices
        /// message. Devices not in the message are removed, users without a device are disabled,
        /// and listed devices are added or refreshed. The changes are written back through the data
        /// adapters. It returns true, and exceptions propagate.
        /// </summary>
        private Boolean UpdateDevices(string sMessage)
        {
            DataSet dsDevice = new DataSet();
            DataSet dsMuser = new DataSet();
            DataSet dsResource = new DataSet();
            //Load Device table
            DataTable tblDevice = dsDevice.Tables.Add("Device");
            tblDevice.Columns.Add("M_Device", typeof(string));
            tblDevice.Columns.Add("M_UserID", typeof(Int32));
            tblDevice.Columns.Add("M_Status", typeof(string));
            DataColumn[] deviceKeys = new DataColumn[1];
            deviceKeys[0] = tblDevice.Columns["M_Device"];
            // M_Device is the primary key, so a message listing the same device twice throws
            // ConstraintException when the second row is added.
            tblDevice.PrimaryKey = deviceKeys;

            XmlDocument xmlmessage = new XmlDocument();
            xmlmessage.LoadXml(sMessage);
            XmlElement root = xmlmessage.DocumentElement;
            XmlNodeList devicelist = xmlmessage.SelectNodes("/devices/device");
            string devUID;
            foreach (XmlNode devnode in devicelist)
            {
                devUID = devnode.Attributes["device"].InnerText;
                if (devUID.EndsWith("@SL")) // only devices with the @SL suffix
                {
                    // The text from the first '@' onward is cut off; for example "1234@SL" becomes
                    // "1234".
                    devUID= devUID.Substring(0, devUID.IndexOf("@"));
                    DataRow rsDevice = tblDevice.NewRow();
                    rsDevice["M_Device"] = devUID;
                    // The userid attribute must be an integer string, or Convert.ToInt32 throws
                    // and the whole update is abandoned.
                    rsDevice["M_UserID"] = Convert.ToInt32(devnode.Attributes["userid"].InnerText);
                    rsDevice["M_Status"] = devnode.Attributes["status"].InnerText;
                    tblDevice.Rows.Add(rsDevice);
                }
            }
            int idx = 0;

            //Load Muser Users
            SQLiteDataAdapter daMUser = new SQLiteDataAdapter("select * from MUser", mservConnection);
            daMUser.Fill(dsMuser, "MUser");

            //Load Desktop Resources
            OleDbDataAdapter daResource = new OleDbDataAdapter("select * from tblUserDevice", accessConnection);
            daResource.Fill(dsResource, "Device");
            // The command builders generate the insert, update and delete commands that the
            // adapters' Update calls need, based on each select.
            OleDbCommandBuilder cbDevice = new OleDbCommandBuilder(daResource);
            SQLiteCommandBuilder cbMUser = new SQLiteCommandBuilder(daMUser);

            // Step one removes tblUserDevice rows whose device is not in the message. Rows whose
            // device is "(N/A)" are always kept.
            idx = dsResource.Tables[0].Rows.Count - 1;
            for (; idx >= 0; idx--)
            {
                DataRow rsDevice = dsResource.Tables[0].Rows[idx];
                if ((string)rsDevice["M_Device"] != "(N/A)")
                {
                    DataRow[] foundRows = tblDevice.Select("M_Device = '" + (string)rsDevice["M_Device"] + "'");
                    if (foundRows.Length == 0)
                    {
                        // Delete only marks the row as deleted; the row is removed from the
                        // database when daResource.Update runs.
                        dsResource.Tables[0].Rows[idx].Delete();
                    }
                }
            }
            // Step two disables every MUser row with a nonzero iUserID that no listed device
            // refers to. The ID is unboxed as a 64-bit value because the SQLite column is read as
            // Int64.
            idx = dsMuser.Tables[0].Rows.Count - 1;
            for (; idx >= 0; idx--)
            {
                DataRow rsMUser = dsMuser.Tables[0].Rows[idx];
                if ((long)rsMUser["iUserID"] != 0L)
                {
                    DataRow[] foundRows = tblDevice.Select("M_UserID = " + Convert.ToString((long)rsMUser["iUserID"]));
                    if (foundRows.Length == 0)
                    {
                        rsMUser["lEnabled"] = 0;
                    }
                }
            }
            // Step three, for each listed device: add or correct its tblUserDevice row, then add
            // or refresh the matching MUser row.
            foreach (DataRow rsDev in tblDevice.Rows)
            {
                DataRow[] foundRows = dsResource.Tables[0].Select("M_Device = '" + (string)rsDev["M_Device"] + "'");
                if (foundRows.Length == 0)
                {
                    DataRow rsDevice = dsResource.Tables[0].NewRow();
                    rsDevice["M_Device"] = (string)rsDev["M_Device"];
                    rsDevice["M_Userid"] = (Int32)rsDev["M_Userid"];
                    rsDevice["M_Status"] = (string)rsDev["M_Status"];
                    // New device rows get M_PersonnelKey 1; existing rows keep theirs.
                    rsDevice["M_PersonnelKey"] = 1;
                    dsResource.Tables[0].Rows.Add(rsDevice);
                }
                else
                {
                    foreach (DataRow row in foundRows)
                    {
                        // Only fields that differ are assigned, so unchanged rows stay in the
                        // Unchanged state and Update sends nothing for them.
                        if ((int)row["M_Userid"] != (Int32)rsDev["M_Userid"]) row["M_Userid"] = (Int32)rsDev["M_Userid"];
                        if (System.DBNull.Value.Equals(row["M_Status"])) row["M_Status"] = (string)rsDev["M_Status"];
                        else if ((string)row["M_Status"] != (string)rsDev["M_Status"]) row["M_Status"] = (string)rsDev["M_Status"];
                    }
                }

                // The MUser lookup is by the device's user ID, not by device name.
                foundRows = dsMuser.Tables[0].Select("iUserID = " + Convert.ToString(rsDev["M_UserID"]));
                if (foundRows.Length == 0)
                {
                    //Add new resource
                    DataRow rsMUser2 = dsMuser.Tables[0].NewRow();
                    // A new MUser row uses the device name as local ID and mobile number, and the
                    // name plus "@SL" as email. Name fields are left empty and the row is enabled.
                    rsMUser2["cLocalUserID"] = (string)rsDev["M_Device"];
                    rsMUser2["cmobilenumber"] = (string)rsDev["M_Device"];
                    rsMUser2["iUserID"] = (Int32)rsDev["M_Userid"];
                    rsMUser2["cmobilenumber"] = (string)rsDev["M_Device"];
                    rsMUser2["cEmail"] = (string)rsDev["M_Device"] + "@SL";
                    rsMUser2["cTitle"] = "";
                    rsMUser2["cFirstName"] = "";
                    rsMUser2["cSurName"] = "";
                    rsMUser2["cStatus"] = "";
                    rsMUser2["cRouteID"] = "";
                    rsMUser2["lEnabled"] = 1;
                    dsMuser.Tables[0].Rows.Add(rsMUser2);
                }
                else
                {
                    foreach (DataRow row in foundRows)
                    {
                        // Existing users get their device-based fields rewritten and are enabled
                        // again, which undoes step two for any ID that is present.
                        row["cLocalUserID"] = (string)rsDev["M_Device"];
                        row["cmobilenumber"] = (string)rsDev["M_Device"];
                        row["cEmail"] = (string)rsDev["M_Device"] + "@SL";
                        row["lEnabled"] = 1;
                    }
                }
            }
            // Each adapter's Update sends the rows added, modified or deleted above, and
            // AcceptChanges then marks them unchanged. DBClose and DBOpen bracket the writes, so
            // the class's connections are open again on return.
            DBClose();
            daResource.Update(dsResource, "Device");
            dsResource.AcceptChanges();
            daMUser.Update(dsMuser, "MUser");
            dsMuser.AcceptChanges();
            DBOpen();
            return (true);
        }
        /// <summary>
        /// Overwrites a local MUser row from a user record and then sends the record's password to
        /// the remote service. Update failures are only logged, the password step runs regardless,
        /// and the return value is always 0.
        /// </summary>
        private int UpdateMuser(DataRow userRow)
        {
            // M_iUserID must hold a boxed int; any other type throws InvalidCastException before
            // the try block.
            int MuserID =  (int)userRow["M_iUserID"];
            try
            {
                string sql = "UPDATE MUser SET " +
                            "cLocalUserID = @localuserid," +
                            "cTitle = @title," +
                            "cFirstName = @firstname," +
                            "cSurName = @surname," +
                            "cMobileNumber = @mobilenumber," +
                            "lEnabled = @enabled," +
                            "cEmail = @email," +
                            "cStatus = @status," +
                            "cRouteID = @routeid WHERE iUserID = @userid";
                SQLiteCommand cmd = new SQLiteCommand(sql, mservConnection);

                cmd.Parameters.AddWithValue("@localuserid", userRow["M_FirstName"] + "." + userRow["M_LastName"]);
                cmd.Parameters.AddWithValue("@title", "");
                cmd.Parameters.AddWithValue("@firstname", (string)userRow["M_FirstName"]);
                cmd.Parameters.AddWithValue("@surname", (string)userRow["M_LastName"]);
                cmd.Parameters.AddWithValue("@mobilenumber", (string)userRow["M_MobilePhone"]);
                cmd.Parameters.AddWithValue("@enabled", 1);
                cmd.Parameters.AddWithValue("@email", (string)userRow["M_Email"]);
                cmd.Parameters.AddWithValue("@status", "");
                cmd.Parameters.AddWithValue("@routeid", "");
                cmd.Parameters.AddWithValue("@userid", MuserID);

                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                this.WriteErrorLog(ex.Message);
            }
            ResetUserPassword(MuserID, (string)userRow["M_Password"]);
            return (0);
        }
        /// <summary>
        /// Asks the remote user service to create a user from the record's name, email and mobile
        /// fields. Returns the UserID from the reply, or 0 on failure.
        /// </summary>
        public int RequestUserID(DataRow userRow)
        {
            // Use to create user on portal
            int newUserID = 0;
            XmlDocument docNewUserRequest = new XmlDocument();
            XmlDocument docNewUserResponse = new XmlDocument();
            XmlNode responseNode;
            string responseString = "";
            // The request is a single empty MTYNewUserRequest element whose attributes carry the
            // company, location and user fields.
            docNewUserRequest.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYNewUserRequest/>");
            XmlElement root = docNewUserRequest.DocumentElement;
            root.SetAttribute("CompanyID", companyID);
            root.SetAttribute("LocationID", locationID);
            root.SetAttribute("Title", "");
            root.SetAttribute("Firstname", userRow["M_FirstName"].ToString());
            root.SetAttribute("Surname", userRow["M_LastName"].ToString());
            root.SetAttribute("Email", userRow["M_Email"].ToString());
            root.SetAttribute("Mobile", userRow["M_MobilePhone"].ToString());
            string newUserRequest = docNewUserRequest.OuterXml;
            try
            {
                // The POST goes to the userrequest endpoint under messageServer, with CompanyID
                // and LocationID repeated in the query string.
                responseString = PostData(messageServer + "/rallatia/xml/userrequest.php?CompanyID=" + companyID + "&LocationID=" + locationID, docNewUserRequest.OuterXml);
                docNewUserResponse.LoadXml(responseString);
                responseNode = docNewUserResponse.SelectSingleNode("/MTYNewUserRequest");
                try
                {
                    // A reply whose content is exactly "FAIL-Email in use" gives 0 without
                    // logging. A reply with no MTYNewUserRequest root throws here and is logged as
                    // UserID not found.
                    if (responseNode.InnerXml == "FAIL-Email in use")
                        return (0);
                    // The UserID attribute must parse as an integer; if it is missing or
                    // malformed, the error is logged and newUserID stays 0.
                    newUserID = Convert.ToInt32(responseNode.Attributes["UserID"].InnerXml);
                }
                catch (Exception ex)
                {
                    this.WriteErrorLog("UserID not found"+ex.ToString());
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorLog("Request UserID:" + ex.ToString());
            }
            return (newUserID);
        }

        /// <summary>
        /// Sends a user's password to the remote service as an MD5 hash. Returns true only when the
        /// reply root is MTYPasswdUserRequest and its content is exactly "OK".
        /// </summary>
        public bool ResetUserPassword(int iUserID, string sPassword)
        {
            string hashedvalue;
            XmlDocument docPasswordRequest = new XmlDocument();
            XmlDocument docPasswordResponse = new XmlDocument();
            XmlNode responseNode;
            // FormsAuthentication returns the hash as uppercase hex, so ToLower yields 32
            // lowercase hex characters.
            hashedvalue = System.Web.Security.FormsAuthentication.HashPasswordForStoringInConfigFile(sPassword, "MD5").ToLower();
           
            string responseString = "";
            docPasswordRequest.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYPasswdUserRequest/>");
            XmlElement root = docPasswordRequest.DocumentElement;
            root.SetAttribute("CompanyID", companyID);
            root.SetAttribute("LocationID", locationID);
            root.SetAttribute("Password", hashedvalue);
            root.SetAttribute("UserID", iUserID.ToString());

            string passRequest = docPasswordRequest.OuterXml;
            try
            {
                responseString = PostData(messageServer + "/rallatia/xml/userrequest.php?CompanyID=" + companyID + "&LocationID=" + locationID, docPasswordRequest.OuterXml);
         
                docPasswordResponse.LoadXml(responseString);
                responseNode = docPasswordResponse.SelectSingleNode("/MTYPasswdUserRequest");
                // A missing reply root and any content other than "OK" both log the same message
                // and return false.
                if (responseNode == null)
                {
                    this.WriteErrorLog("Password not reset");
                    return (false);   
                }
                if (responseNode.InnerXml != "OK")
                {
                    this.WriteErrorLog("Password not reset");
                    return (false);   
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorLog("Reset Password UserID:" + ex.ToString());
                return (false);   
            }
            return (true);
        }
         /// <summary>
         /// Asks the remote service to delete a user. Returns true only when the reply's UserID
         /// attribute echoes the requested ID.
         /// </summary>
         public bool RequestUserDelete(int iUserID)
        {
            XmlDocument docDeleteRequest = new XmlDocument();
            XmlDocument docDeleteResponse = new XmlDocument();
            XmlNode responseNode;
            string responseString = "";
          
            docDeleteRequest.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYDeleteUserRequest/>");
            XmlElement root = docDeleteRequest.DocumentElement;
            root.SetAttribute("CompanyID", companyID);
            root.SetAttribute("LocationID", locationID);
            root.SetAttribute("UserID", iUserID.ToString());

            string newUserRequest = docDeleteRequest.OuterXml;
           
            try
            {
                responseString = PostData(messageServer + "/rallatia/xml/userrequest.php?CompanyID=" + companyID + "&LocationID=" + locationID, docDeleteRequest.OuterXml);
                docDeleteResponse.LoadXml(responseString);
                responseNode = docDeleteResponse.SelectSingleNode("/MTYDeleteUserRequest");
                if (responseNode == null)
                {
                    this.WriteErrorLog("User not deleted");
                    return (false);   
                }
                // The reply must carry a UserID attribute; if it is missing or not an integer, the
                // exception path below returns false.
                if (iUserID !=Convert.ToInt32(responseNode.Attributes["UserID"].InnerXml))
                {
                    this.WriteErrorLog("User not found");
                    return (false);   
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorLog("Reset Password UserID:" + ex.ToString());
                return (false);   
            }
            return (true);
        }

         /// <summary>
         /// Renders a base64 signature to an image file by running a console viewer on the bundled
         /// Java runtime. It waits for the process to finish. Start or run failures are logged
         /// together with the full argument string.
         /// </summary>
         private void ProcessSignature(string ipcSignDir, string ipcFile,string cSignature)
         {
             // The size flags are 67 for -h and 250 for -w. cSignature and ipcFile are appended
             // without quotes, while the paths from installDir and ipcSignDir are quoted.
             String pcOutputParms = "-cp \"" + installDir + "\\mxsigviewer.jar\" com.welneria.signatureviewer.SignatureViewerConsole -h 67 -w 250 -bg \"" + installDir + "\\blank_sig.jpg\" -d \"" + ipcSignDir + "\" -o " + ipcFile + " -b64 " + cSignature;
             try
             {
                 Process viewerStartProcess = new Process();
                 viewerStartProcess.StartInfo.RedirectStandardOutput = true;
                 viewerStartProcess.StartInfo.UseShellExecute = false;
                 viewerStartProcess.StartInfo.CreateNoWindow = true;
                 viewerStartProcess.StartInfo.FileName = installDir + "\\jre6\\bin\\java.exe";
                 viewerStartProcess.StartInfo.Arguments = pcOutputParms;
                 viewerStartProcess.Start();
                 string output = "";
                 try
                 {
                     // Standard output is read to the end before WaitForExit, so a child that
                     // fills its output pipe cannot block while this thread waits. The text read
                     // is not used.
                     output = viewerStartProcess.StandardOutput.ReadToEnd();
                 }
                 catch (Exception ex)
                 {
                     this.WriteErrorLog(ex.Message);
                 }
                 viewerStartProcess.WaitForExit();
             }
             catch (Exception ex)
             {
                 this.WriteErrorLog("ProcessSignature Params: " + pcOutputParms);
                 this.WriteErrorLog("ProcessSignature: " + ex.Message);
             }
         }
         /// <summary>
         /// Renders a signature in-process through SignatureControl, using the same 250 and 67
         /// values as the console viewer's -w and -h flags. The image is saved as JPEG to ipcFile.
         /// Nothing is caught here.
         /// </summary>
         private void ProcessNewSignature(string ipcFile,string cSignature)
         {
             SignatureControl sc = new SignatureControl(250, 67, cSignature);
             sc.image.Save(ipcFile, System.Drawing.Imaging.ImageFormat.Jpeg);
         }

         /// <summary>
         /// Deletes one user-job row. SQLite errors are logged and the method still returns true.
         /// The empty finally block lets any other exception propagate.
         /// </summary>
         private Boolean DeleteUserJob(int iUserID, string job)
         {
             try
             {
                 SQLiteCommand cmdDelete = new SQLiteCommand("DELETE FROM muserjob WHERE iUserID = @userid AND cJob = @job", mservConnection);
                 cmdDelete.Parameters.AddWithValue("@userid", iUserID);
                 cmdDelete.Parameters.AddWithValue("@job",job);
                
                 try
                 {
                     cmdDelete.ExecuteNonQuery();
                 }
                 catch (SQLiteException e)
                 {
                     this.WriteErrorLog(e.Message);
                 }
             }
             finally
             {
             }
             return (true);
         }

         /// <summary>
         /// Deletes one job-part row from the OleDb database. Returns false after logging on any
         /// error.
         /// </summary>
         private Boolean DeleteJobPart(string job, int sourceKey, int partKey)
         {
             OleDbCommand cmdDelete = new OleDbCommand("delete from tblJobPart where M_JobCode = @job and M_SourceCode = @sourcekey and M_PartKey = @partkey", accessConnection);
             try
             {
                 // OleDb binds parameters by position, not by name, so these must be added in the
                 // same order as their placeholders appear in the SQL.
                 cmdDelete.Parameters.AddWithValue("@job", job);
                 cmdDelete.Parameters.AddWithValue("@sourcekey", sourceKey);
                 cmdDelete.Parameters.AddWithValue("@partkey", partKey);
                 cmdDelete.ExecuteNonQuery();
             }
             catch (Exception ex)
             {
                 this.WriteErrorLog("delete tblJobPart: " + ex.Message);
                 return false;
             }
             return (true);
         }

         /// <summary>
         /// Deletes a job row by its code. Returns false after logging on any error.
         /// </summary>
         private Boolean DeleteJob(string sJob)
         {
           
             OleDbCommand cmdDelete = new OleDbCommand("delete from tblJob where M_JobCode = @job", accessConnection);
   
             // The parameter is typed as VarChar so the job code is compared as text.
             cmdDelete.Parameters.Add("@job", OleDbType.VarChar).Value = sJob;
             try
             {
                 cmdDelete.ExecuteNonQuery();
             }
             catch (Exception ex)
             {
                 this.WriteErrorLog(ex.Message);
                 return false;
             }
             return (true);
         }

         /// <summary>
         /// Removes a user from the local SQLite tables and then from the remote service. Queued
         /// inQ and outQ rows go first, then job rows, then the MUser row, with one command object
         /// reused by swapping its text. Each step logs its own failure and the next step still
         /// runs.
         /// </summary>
         private Boolean DeleteMuser(int iUserID)
         {
             try
             {
                 SQLiteCommand cmdDelete = new SQLiteCommand("DELETE from inQ WHERE iUserID = @userid", mservConnection);
                 cmdDelete.Parameters.AddWithValue("@userid", iUserID);
                 try
                 {
                     cmdDelete.ExecuteNonQuery();
                 }
                 catch (Exception ex) { this.WriteErrorLog("DeleteMuser: inQ: " + ex.Message); }
                 cmdDelete.CommandText = "DELETE FROM outQ WHERE iUserID = @userid";
                 try
                 {
                     cmdDelete.ExecuteNonQuery();
                 }
                 catch (Exception ex) { this.WriteErrorLog("DeleteMuser: outQ: " + ex.Message); }
                 cmdDelete.CommandText = "DELETE FROM MuserJob WHERE iUserID = @userid";
                 try
                 {
                     cmdDelete.ExecuteNonQuery();
                 }
                 catch (Exception ex) { this.WriteErrorLog("DeleteMuser: MuserJob: " + ex.Message); }
                 cmdDelete.CommandText = "DELETE FROM Muser WHERE iUserID = @userid";
                 try
                 {
                     cmdDelete.ExecuteNonQuery();
                 }
                 catch (Exception ex) { this.WriteErrorLog("DeleteMuser: Muser: " + ex.Message); }
             }
             finally
             {
                 // The remote delete runs in finally, so it is attempted even if building the
                 // local commands throws. Its result is ignored, and the method returns true.
                 RequestUserDelete(iUserID);
             }
             return (true);
         }

    }
}
