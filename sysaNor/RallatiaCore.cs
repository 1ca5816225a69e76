/*
 * Connects LorraLor's Access database (accessConnection) with the message server that the devices
 * use, keeping its own state in a SQLite database (mservConnection): settings, the InQ and OutQ
 * queues, Errorlog and Muser. Settings are read through GetSystemParam, which falls back to the
 * defaults in SystemParamDefinitions, and the constructor copies the company, location, server and
 * poll interval into fields once. Incoming work flows from ReceiveInQ, which stores the server's
 * messages as New, to ProcessInQ, which hands each one to ProcessPDF or ProcessAction and stores
 * the returned status. SendOutQ posts the New rows of OutQ, and ProcessHouseKeeping deletes the
 * handled ones later. upgradeDB does not record the new version; the caller has to call
 * updateDBVersion after it returns true, and DBuptoDate compares the recorded value with
 * CurrentDBVersion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Xml;

namespace sysaNor
{
    /// <summary>
    /// The core of the connector: the connections and settings every other part of Rallatia works
    /// with, the system parameters, the logs, the message queues and their exchange with the
    /// message server, the licence check and the database upgrade.
    /// </summary>
    internal partial class Rallatia
    {
        /// <summary>
        /// The member names are stored as text in the cStatus column of both queues; NewMessages
        /// selects only New, and ProcessHouseKeeping never deletes New or Paused rows. OutQ also
        /// uses the text "Sent", which is not a member.
        /// </summary>
        public enum InboxItemStatus { New, Processed, Failed, Paused }

        // The status keys of LorraLor's tblJobStatus that the connector sets or looks for.
        public enum MobileJobStatusCodes { DELIVERY = 3, ACCEPT = 4, REJECT = 5, TRAVEL = 6, WORK = 7, COMPLETE = 8, CANCEL = 9, PENDING = 10, ARRIVED = 13 }

        public enum JobStatus { NEWJOB = 1, JOBCRED = 2, JOBCANC = 11, ACKCANC = 12 }

        public enum SCHAR { DBLQUOTE, COMMA, OTHER }

        // The version of the SQLite database that this connector's upgradeDB brings it to.
        private const int CurrentDBVersion = 2;

        // The RSA public key of the licence server, as hexadecimal text. The real values are not shipped with this source.
        private const string LicenceModulus = "<LICENCE_MODULUS>";
        private const string LicenceExponent = "<LICENCE_EXPONENT>";

        // Every system parameter the connector reads: name, default value, category, type, allowed values, description.
        // upgradeDB adds them to SystemParam for the settings editor; GetSystemParam answers the default while a row is missing.
        private static readonly string[][] SystemParamDefinitions =
        {
            new[] { "RallatiaMsgSvr", "", "Message server", "string", "", "Host and port of the message server" },
            new[] { "CompanyID", "", "Message server", "string", "", "Company ID given by the licence" },
            new[] { "LocationID", "", "Message server", "string", "", "Location ID given by the licence" },
            new[] { "activationCode", "", "Message server", "string", "", "Licence activation code" },
            new[] { "MessageQPollSeconds", "30", "Message server", "numeric", "", "Seconds between polls of the message server" },
            new[] { "DebugMode", "No", "General", "dropdown", "Yes|No", "Log the licence checks of each tick" },
            new[] { "PDFOutput", "", "Forms", "directory", "", "Folder the form PDFs are saved in" },
            new[] { "FlattenForms", "No", "Forms", "dropdown", "Yes|No", "Flatten the fields of the form PDFs" },
            new[] { "DebugForms", "No", "Forms", "dropdown", "Yes|No", "Log the filling of the form PDFs" },
            new[] { "AdditionalForms", "No", "Forms", "dropdown", "Yes|No", "Send additional forms to the devices" },
            new[] { "BuildFormsDB", "No", "Forms", "dropdown", "Yes|No", "Build the forms database on the next tick" },
            new[] { "formsdbImport", "False", "Forms", "dropdown", "True|False", "Import the forms file on the next tick" },
            new[] { "debugFormsGeneration", "False", "Forms", "dropdown", "True|False", "Log the generation of forms" },
            new[] { "uploadMobile", "no", "Mobile database", "dropdown", "yes|no", "Rebuild and upload the mobile database" },
            new[] { "SMTPserver", "", "Email", "string", "", "SMTP server" },
            new[] { "SMTPusername", "", "Email", "string", "", "SMTP user name" },
            new[] { "SMTPpassword", "", "Email", "string", "", "SMTP password" },
            new[] { "SMTPsendname", "", "Email", "string", "", "Name the emails are sent from" },
            new[] { "emailAddress", "", "Email", "string", "", "Address the emails are sent from" },
            new[] { "emailSubject", "", "Email", "string", "", "Subject of the customer email; @orderRef is replaced" },
            new[] { "emailBody", "", "Email", "string", "", "Body of the customer email; @orderRef is replaced" },
            new[] { "errorEmail", "", "Email", "string", "", "Address the error emails are sent to" },
        };

        /// <summary>
        /// The connector's own SQLite database: SystemParam, InQ, OutQ, Errorlog, Muser and the
        /// tables of the additional forms and checklists.
        /// </summary>
        internal SQLiteConnection mservConnection;
        /// <summary>
        /// LorraLor's database (tblPersonnel, tblJobForm and the job tables); the JobPhotos folder
        /// is created next to the file that its DataSource names.
        /// </summary>
        internal OleDbConnection accessConnection;
        private EventLog eventLog;
        /// <summary>
        /// These three are read once in the constructor, so a later change to their SystemParam
        /// rows takes effect only in a new Rallatia.
        /// </summary>
        internal string companyID;
        internal string locationID;
        internal string messageServer;
        internal string installDir;
        /// <summary>
        /// Built from installDir, so it points to a db folder beside the folder that holds the
        /// assembly.
        /// </summary>
        internal string FormsDBFile;
        internal string jobPhotoDir;
        /// <summary>
        /// The same folder as jobPhotoDir with a trailing backslash, so that a file name can be
        /// appended directly.
        /// </summary>
        internal string jobJobPhotoDir;
        private CultureInfo culture = CultureInfo.InvariantCulture;
        /// <summary>
        /// Stays 0 when MessageQPollSeconds is not a number, because TryParse sets its out value to
        /// 0 on failure.
        /// </summary>
        private int messageQPollSeconds;
        private Dictionary<string, string> mobileDBChangesXML = new Dictionary<string, string>();
        private Dictionary<string, string> mobileDBDeletesXML = new Dictionary<string, string>();
        /// <summary>
        /// ProcessJobForm replaces this dictionary for each completed job before
        /// ProcessAdditionalForms runs, so it holds the answers of the job handled last.
        /// </summary>
        private Dictionary<string, string> formAnswers = new Dictionary<string, string>();

        /// <summary>
        /// The parameter reads run queries at once, so mservConnection must already be open when
        /// the constructor is called.
        /// </summary>
        public Rallatia(SQLiteConnection mservConnection, OleDbConnection accessConnection, EventLog eventLog)
        {
            this.mservConnection = mservConnection;
            this.accessConnection = accessConnection;
            this.eventLog = eventLog;
            companyID = GetSystemParam("CompanyID");
            locationID = GetSystemParam("LocationID");
            messageServer = "http://" + GetSystemParam("RallatiaMsgSvr");
            int.TryParse(GetSystemParam("MessageQPollSeconds"), out messageQPollSeconds);
            // Paths in this class are joined with backslashes, and installDir keeps one at its end
            // so that relative parts such as "..\\db" can follow it.
            installDir = Path.GetDirectoryName(typeof(Rallatia).Assembly.Location) + "\\";
            FormsDBFile = installDir + "..\\db\\forms.db";
            jobPhotoDir = Path.GetDirectoryName(accessConnection.DataSource) + "\\JobPhotos";
            jobJobPhotoDir = jobPhotoDir + "\\";
        }

        #region System parameters and logs

        /// <summary>
        /// The value of a SystemParam row; while the row is missing, the parameter's default, or null for one without.
        /// </summary>
        public string GetSystemParam(string cParam)
        {
            SQLiteCommand cmd = new SQLiteCommand("SELECT cValue FROM SystemParam WHERE cParam = @cParam", mservConnection);
            cmd.Parameters.AddWithValue("@cParam", cParam);
            // ExecuteScalar gives null only when no row matches; a row whose cValue is NULL gives
            // DBNull.Value, whose ToString is "", so the default is used only for a missing row.
            object value = cmd.ExecuteScalar();
            if (value != null)
                return value.ToString();
            foreach (string[] definition in SystemParamDefinitions)
                if (definition[0] == cParam)
                    return definition[1];
            // Callers that call string methods on the result, such as debugCMD with ToUpper, rely
            // on the parameter being listed in SystemParamDefinitions.
            return null;
        }

        public void SetSystemParam(string cParam, string cValue)
        {
            SQLiteCommand cmd = new SQLiteCommand("UPDATE SystemParam SET cValue = @cValue WHERE cParam = @cParam", mservConnection);
            cmd.Parameters.AddWithValue("@cValue", cValue);
            cmd.Parameters.AddWithValue("@cParam", cParam);
            // No row updated means that the parameter has no row yet, so the same command and its
            // two parameters are reused to insert it; the metadata columns of the new row stay
            // empty.
            if (cmd.ExecuteNonQuery() == 0)
            {
                cmd.CommandText = "INSERT INTO SystemParam (cParam, cValue) VALUES (@cParam, @cValue)";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Records an error in the Errorlog table and the EventLog.
        /// </summary>
        public void WriteErrorLog(string message)
        {
            WriteLog("Error", message, EventLogEntryType.Error);
        }

        public void WriteInfoLog(string message)
        {
            WriteLog("Info", message, EventLogEntryType.Information);
        }

        /// <summary>
        /// The event log entry is written first and inside the same try, so if it throws, the
        /// Errorlog row is not written either.
        /// </summary>
        private void WriteLog(string type, string message, EventLogEntryType entryType)
        {
            try
            {
                eventLog.WriteEntry(message, entryType);
                SQLiteCommand cmd = new SQLiteCommand("INSERT INTO Errorlog (dtCreated, cErrortype, cErrorMessage) VALUES (@dtCreated, @cErrortype, @cErrorMessage)", mservConnection);
                cmd.Parameters.AddWithValue("@dtCreated", DateTime.Now);
                cmd.Parameters.AddWithValue("@cErrortype", type);
                cmd.Parameters.AddWithValue("@cErrorMessage", message);
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // a log that cannot be written must not stop the work it reports on
            }
        }

        private void debugCMD(OleDbCommand cmd)
        {
            // Compared case-insensitively through ToUpper, so "Yes", "yes" and "YES" all turn the
            // logging on.
            if (GetSystemParam("DebugMode").ToUpper() != "YES")
                return;
            string text = cmd.CommandText;
            // Each parameter is appended on its own line as "name = value" after the command text,
            // and the whole text goes out as one Info entry.
            foreach (OleDbParameter p in cmd.Parameters)
                text += "\r\n" + p.ParameterName + " = " + p.Value;
            WriteInfoLog(text);
        }

        /// <summary>
        /// Opens only a connection that is not already Open, so it can be called more than once;
        /// DBClose closes it in every state.
        /// </summary>
        public void DBOpen()
        {
            if (mservConnection.State != ConnectionState.Open)
                mservConnection.Open();
        }

        public void DBClose()
        {
            mservConnection.Close();
        }

        #endregion

        #region Versions and users

        public string getVersion()
        {
            // The assembly version has four parts, which parseVersion turns into a number that can
            // be compared.
            return typeof(Rallatia).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// A version such as "5.5.2" as a number that orders like the version: 5050200. Text that is not a version gives 0.
        /// </summary>
        public int parseVersion(string version)
        {
            // Each part takes two decimal digits. For "5.5.2" the steps are 5, then 505, then
            // 50502, and then 5050200 for the missing fourth part. A part of 100 or more runs into
            // the digits of the next part, and parts after the fourth are ignored.
            int result = 0;
            string[] parts = (version ?? "").Split('.');
            for (int i = 0; i < 4; i++)
            {
                int part = 0;
                // A missing part is never parsed and counts as 0, so "5.5" gives 5050000. Text
                // that cannot be parsed, including "" and null (split to one empty part), gives 0.
                if (i < parts.Length && !int.TryParse(parts[i], out part))
                    return 0;
                result = result * 100 + part;
            }
            return result;
        }

        private int GetUserMinConnectorVersion(int iUserID)
        {
            SQLiteCommand cmd = new SQLiteCommand("SELECT cMinConnectorVer FROM Muser WHERE iUserID = @iUserID", mservConnection);
            cmd.Parameters.AddWithValue("@iUserID", iUserID);
            object value = cmd.ExecuteScalar();
            // A user without a row, with a NULL column, or with text that is not a version all
            // give 0, and so have no minimum version.
            return value == null || value == DBNull.Value ? 0 : parseVersion(value.ToString());
        }

        private string GetUserFullname(int iUserID)
        {
            // In SQLite, || with a NULL operand gives NULL, which arrives as DBNull.Value and
            // turns into "", so a user missing either name gets an empty name, as does a user
            // without a row.
            SQLiteCommand cmd = new SQLiteCommand("SELECT cFirstName || ' ' || cSurName FROM Muser WHERE iUserID = @iUserID", mservConnection);
            cmd.Parameters.AddWithValue("@iUserID", iUserID);
            object value = cmd.ExecuteScalar();
            return value == null ? string.Empty : value.ToString();
        }

        #endregion

        #region Text and dates

        private string DecodeXML(string xml)
        {
            // &amp; is replaced last, so only one level of escaping is undone: "&amp;lt;" becomes
            // "&lt;", not "<".
            return xml.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        /// <summary>
        /// A date from a device (dd/MM/yyyy or yyyy-MM-dd, with or without a time) in yyyy-MM-dd; other text is returned as it is.
        /// </summary>
        private string ConvertDate(string date)
        {
            DateTime parsed;
            string[] formats = { "dd/MM/yyyy", "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss" };
            // The text is trimmed and has to match one of the formats exactly, so a single-digit
            // day or month does not match dd or MM, and such text comes back unchanged; null is
            // returned as null.
            if (date != null && DateTime.TryParseExact(date.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return parsed.ToString("yyyy-MM-dd");
            return date;
        }

        /// <summary>
        /// The Sunday that ends the week of the date, as yyyyMMdd: the name of the week's PDF folder.
        /// </summary>
        private string getLastDateOfWeek(DateTime date)
        {
            // DayOfWeek counts from Sunday as 0, so Sunday adds (7 - 0) % 7 = 0 days, a Wednesday
            // (3) adds 4 and a Saturday (6) adds 1.
            return date.AddDays((7 - (int)date.DayOfWeek) % 7).ToString("yyyyMMdd");
        }

        #endregion

        #region Queues

        public long saveInQMessage(int iUserID, string cMessage)
        {
            return SaveQueueMessage("InQ", iUserID, cMessage);
        }

        public long saveOutQMessage(int iUserID, string cMessage)
        {
            return SaveQueueMessage("OutQ", iUserID, cMessage);
        }

        /// <summary>
        /// Only the two literal queue names reach this method. It writes the same time into
        /// dtCreated and dtUpdated and returns the rowid of the new row, which the SELECT after the
        /// INSERT gives.
        /// </summary>
        private long SaveQueueMessage(string queue, int iUserID, string cMessage)
        {
            SQLiteCommand cmd = new SQLiteCommand("INSERT INTO " + queue + " (iUserID, dtCreated, dtUpdated, cStatus, cMessage) VALUES (@iUserID, @dt, @dt, @cStatus, @cMessage); SELECT last_insert_rowid();", mservConnection);
            cmd.Parameters.AddWithValue("@iUserID", iUserID);
            cmd.Parameters.AddWithValue("@dt", DateTime.Now);
            cmd.Parameters.AddWithValue("@cStatus", InboxItemStatus.New.ToString());
            cmd.Parameters.AddWithValue("@cMessage", cMessage);
            return (long)cmd.ExecuteScalar();
        }

        public void updateInQStatus(long iMessageId, string cStatus)
        {
            UpdateQueueStatus("InQ", iMessageId, cStatus);
        }

        /// <summary>
        /// dtUpdated is set with each status change, so ProcessHouseKeeping counts a row's age from
        /// its last change.
        /// </summary>
        private void UpdateQueueStatus(string queue, long iMessageId, string cStatus)
        {
            SQLiteCommand cmd = new SQLiteCommand("UPDATE " + queue + " SET cStatus = @cStatus, dtUpdated = @dt WHERE iMessageId = @iMessageId", mservConnection);
            cmd.Parameters.AddWithValue("@cStatus", cStatus);
            cmd.Parameters.AddWithValue("@dt", DateTime.Now);
            cmd.Parameters.AddWithValue("@iMessageId", iMessageId);
            cmd.ExecuteNonQuery();
        }

        // The New messages of a queue, oldest first.
        private DataTable NewMessages(string queue)
        {
            // The whole result is read into memory before the caller loops over it, so messages
            // queued while the loop runs wait for the next call.
            DataTable messages = new DataTable();
            SQLiteCommand cmd = new SQLiteCommand("SELECT iMessageId, iUserID, cMessage FROM " + queue + " WHERE cStatus = @cStatus ORDER BY iMessageId", mservConnection);
            cmd.Parameters.AddWithValue("@cStatus", InboxItemStatus.New.ToString());
            new SQLiteDataAdapter(cmd).Fill(messages);
            return messages;
        }

        private string QueueUrl(string page)
        {
            // For "inq.php" this gives messageServer +
            // "/rallatia/xml/inq.php?CompanyID=…&LocationID=…"; the IDs are appended without URL
            // encoding.
            return messageServer + "/rallatia/xml/" + page + "?CompanyID=" + companyID + "&LocationID=" + locationID;
        }

        /// <summary>
        /// Takes the messages the devices have sent from the message server into InQ as New.
        /// </summary>
        public void ReceiveInQ()
        {
            XmlDocument reply = new XmlDocument();
            try
            {
                reply.LoadXml(PostData(QueueUrl("inq.php"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYInQRequest/>"));
            }
            catch (Exception ex)
            {
                WriteErrorLog("ReceiveInQ: " + ex.Message);
                // When the request or the parsing of the reply fails, nothing is saved for this
                // call.
                return;
            }
            foreach (XmlElement message in reply.SelectNodes("/MTYInQRequest/MTYMessage"))
            {
                // The UserID attribute goes into the iUserID column and is removed before the
                // element is stored. A message without a numeric UserID throws out of the loop:
                // the messages before it stay saved and those after it are not.
                int iUserID = int.Parse(message.GetAttribute("UserID"));
                message.RemoveAttribute("UserID");
                saveInQMessage(iUserID, message.OuterXml);
            }
        }

        /// <summary>
        /// Runs every New message of InQ through ProcessAction (a form PDF through ProcessPDF), oldest first, and stores the result as its status.
        /// </summary>
        public void ProcessInQ()
        {
            foreach (DataRow row in NewMessages("InQ").Rows)
            {
                string status;
                try
                {
                    XmlDocument message = new XmlDocument();
                    message.LoadXml((string)row["cMessage"]);
                    XmlNode formpdf = message.SelectSingleNode("/MTYMessage/formpdf");
                    // A message with a formpdf element goes to ProcessPDF and every other message
                    // to ProcessAction. A message with neither element makes SelectSingleNode
                    // return null, and the exception that follows marks the message Failed.
                    status = formpdf != null ? ProcessPDF((int)row["iUserID"], (long)row["iMessageId"], formpdf.OuterXml)
                        : ProcessAction((int)row["iUserID"], (long)row["iMessageId"], message.SelectSingleNode("/MTYMessage/action").OuterXml);
                }
                catch (Exception ex)
                {
                    WriteErrorLog("ProcessInQ: message " + row["iMessageId"] + ": " + ex.ToString());
                    status = InboxItemStatus.Failed.ToString();
                }
                // The status is stored after each message, so a message that fails does not stop
                // the ones after it from being processed.
                updateInQStatus((long)row["iMessageId"], status);
            }
        }

        /// <summary>
        /// Posts each New message of OutQ to the message server for its user and marks it Sent; one that fails stays New for the next tick.
        /// </summary>
        public void SendOutQ()
        {
            foreach (DataRow row in NewMessages("OutQ").Rows)
            {
                try
                {
                    XmlDocument request = new XmlDocument();
                    request.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYOutQRequest/>");
                    request.DocumentElement.SetAttribute("UserID", row["iUserID"].ToString());
                    request.DocumentElement.SetAttribute("MessageID", row["iMessageId"].ToString());
                    // The stored message is set as InnerText, so its XML travels escaped as the
                    // text of MTYOutQRequest, with the user and the message ID as attributes.
                    request.DocumentElement.InnerText = (string)row["cMessage"];
                    XmlDocument reply = new XmlDocument();
                    reply.LoadXml(PostData(QueueUrl("outq.php"), request.OuterXml));
                    XmlNode status = reply.SelectSingleNode("/MTYOutQRequest");
                    // The message counts as delivered only when the reply's root is MTYOutQRequest
                    // with the text OK; any other reply is thrown, logged, and leaves the row New.
                    if (status == null || status.InnerText != "OK")
                        throw new Exception("the message server did not take the message: " + reply.OuterXml);
                    UpdateQueueStatus("OutQ", (long)row["iMessageId"], "Sent");
                }
                catch (Exception ex)
                {
                    WriteErrorLog("SendOutQ: message " + row["iMessageId"] + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Removes handled messages and log entries older than 30 days.
        /// </summary>
        public void ProcessHouseKeeping()
        {
            DateTime before = DateTime.Now.AddDays(-30);
            // Every InQ status other than New and Paused is deleted (Processed, Failed and any
            // other text); OutQ loses only Sent rows, and Errorlog is aged by dtCreated rather
            // than dtUpdated.
            SQLiteCommand cmd = new SQLiteCommand("DELETE FROM InQ WHERE cStatus <> @new AND cStatus <> @paused AND dtUpdated < @before", mservConnection);
            cmd.Parameters.AddWithValue("@new", InboxItemStatus.New.ToString());
            cmd.Parameters.AddWithValue("@paused", InboxItemStatus.Paused.ToString());
            cmd.Parameters.AddWithValue("@before", before);
            cmd.ExecuteNonQuery();
            // The command is reused and keeps @before among its parameters, which is all the next
            // two statements need.
            cmd.CommandText = "DELETE FROM OutQ WHERE cStatus = 'Sent' AND dtUpdated < @before";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "DELETE FROM Errorlog WHERE dtCreated < @before";
            cmd.ExecuteNonQuery();
        }

        #endregion

        #region Message server

        /// <summary>
        /// Posts XML to the message server and returns its reply.
        /// </summary>
        private string PostData(string url, string data)
        {
            // Each call uses a new BrilaTix.Socket.
            return new BrilaTix.Socket().PostData(url, data);
        }

        /// <summary>
        /// Asks the licence server about this connector's licence: 10 valid, 5 revoked, null when it cannot be confirmed.
        /// </summary>
        public int? isLicenceValid()
        {
            try
            {
                XmlDocument request = new XmlDocument();
                request.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYLicenceRequest/>");
                request.DocumentElement.SetAttribute("LicenceKey", GetSystemParam("activationCode"));
                request.DocumentElement.SetAttribute("CompanyID", companyID);
                request.DocumentElement.SetAttribute("LocationID", locationID);
                XmlDocument reply = new XmlDocument();
                reply.LoadXml(PostData(messageServer + "/rallatia/xml/licencerequest.php", request.OuterXml));
                // The order of the checks matters: a reply without the root gives null, the text
                // REVOKED gives 5, and a root without a Token is logged and gives null before any
                // decryption is tried.
                XmlElement answer = (XmlElement)reply.SelectSingleNode("/MTYLicenceRequest");
                if (answer == null)
                    return null;
                if (answer.InnerText == "REVOKED")
                    return 5;
                if (answer.GetAttribute("Token") == "")
                {
                    WriteErrorLog("isLicenceValid: the licence server answered " + answer.InnerText);
                    return null;
                }
                // a valid licence comes as "CompanyID,LocationID,status" encrypted with the licence server's key
                string[] licence = Decrypt(answer.GetAttribute("Token"), LicenceModulus, LicenceExponent, 16).Split(',');
                // The token has to split into exactly three parts that name this connector's
                // company and location. For example, "C1,L1,10" with companyID C1 and locationID
                // L1 gives 10, a token for another location gives null, and a third part that is
                // not a number throws, which is logged and gives null.
                if (licence.Length == 3 && licence[0] == companyID && licence[1] == locationID)
                    return int.Parse(licence[2]);
            }
            catch (Exception ex)
            {
                WriteErrorLog("isLicenceValid: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Mails a failure to the errorEmail address through the SMTP server of the settings.
        /// </summary>
        public void SendErrorMail(string body)
        {
            try
            {
                // With the default empty errorEmail or emailAddress, MailAddress throws
                // ArgumentException, so the error is only logged and no mail is sent.
                MailMessage message = new MailMessage(new MailAddress(GetSystemParam("emailAddress"), GetSystemParam("SMTPsendname")), new MailAddress(GetSystemParam("errorEmail")));
                message.Subject = "LorraLorMobile connector error";
                message.Body = body;
                SmtpClient client = new SmtpClient(GetSystemParam("SMTPserver"));
                // Credentials are set only when a user name is configured; otherwise the
                // SmtpClient sends without them.
                if (GetSystemParam("SMTPusername") != "")
                    client.Credentials = new System.Net.NetworkCredential(GetSystemParam("SMTPusername"), GetSystemParam("SMTPpassword"));
                client.Send(message);
            }
            catch (Exception ex)
            {
                WriteErrorLog("SendErrorMail: " + ex.Message);
            }
        }

        #endregion

        #region Database upgrade

        public bool DBuptoDate()
        {
            int version;
            // A missing or non-numeric DBVersion counts as out of date, since TryParse fails on
            // null and on text.
            return int.TryParse(GetSystemParam("DBVersion"), out version) && version >= CurrentDBVersion;
        }

        /// <summary>
        /// Brings the SQLite database from its stored version to CurrentDBVersion: the additional forms and checklist
        /// tables, the settings editor's SystemParam columns, the device's minimum connector version, and the system parameters.
        /// </summary>
        public bool upgradeDB()
        {
            int oldVersion;
            // With no DBVersion row the version is 0, so every step below runs.
            int.TryParse(GetSystemParam("DBVersion"), out oldVersion);
            // Everything up to Commit runs in one transaction, so a failing step undoes the steps
            // before it and the database stays at its old version.
            SQLiteTransaction transaction = mservConnection.BeginTransaction();
            try
            {
                // The steps are cumulative by stored version: from 0 both blocks run, and from 1
                // only the ALTER TABLE block runs. The stored version has to match the schema,
                // because adding a column that already exists makes the ALTER fail and the whole
                // upgrade roll back.
                if (oldVersion < 1)
                {
                    AdditionalFormsTable.onCreate(mservConnection);
                    AdditionalSectionsTable.onCreate(mservConnection);
                    AdditionalPagesTable.onCreate(mservConnection);
                    AdditionalQuestionsTable.onCreate(mservConnection);
                    AdditionalDropdownsTable.onCreate(mservConnection);
                    AdditionalConditionalsTable.onCreate(mservConnection);
                    // the checklists sent to the devices
                    new SQLiteCommand("CREATE TABLE Survey (cSurvey TEXT PRIMARY KEY); " +
                        "CREATE TABLE SurveySection (cSurvey TEXT, cSection TEXT, iOrder INT); " +
                        "CREATE TABLE SurveyQuestion (cSurvey TEXT, cSection TEXT, cQuestion TEXT, cText TEXT, cType TEXT, iOrder INT); " +
                        "CREATE TABLE SurveyQuestionType (cSurvey TEXT, cType TEXT, cFormType TEXT); " +
                        "CREATE TABLE SurveyQuestionTypeValues (cSurvey TEXT, cType TEXT, cDesc TEXT)", mservConnection).ExecuteNonQuery();
                }
                if (oldVersion < 2)
                {
                    SQLiteCommand alter = new SQLiteCommand("ALTER TABLE Muser ADD COLUMN cMinConnectorVer TEXT", mservConnection);
                    alter.ExecuteNonQuery();
                    foreach (string column in new[] { "cCategory TEXT", "cType TEXT", "cAllowedValues TEXT", "cDescription TEXT", "lSystem TINYINT NOT NULL DEFAULT 0" })
                    {
                        alter.CommandText = "ALTER TABLE SystemParam ADD COLUMN " + column;
                        alter.ExecuteNonQuery();
                    }
                }
                // Each table's onUpgrade is called on every upgrade, whatever the old version, and
                // receives both numbers to decide its own steps.
                AdditionalFormsTable.onUpgrade(mservConnection, oldVersion, CurrentDBVersion);
                AdditionalSectionsTable.onUpgrade(mservConnection, oldVersion, CurrentDBVersion);
                AdditionalPagesTable.onUpgrade(mservConnection, oldVersion, CurrentDBVersion);
                AdditionalQuestionsTable.onUpgrade(mservConnection, oldVersion, CurrentDBVersion);
                AdditionalDropdownsTable.onUpgrade(mservConnection, oldVersion, CurrentDBVersion);
                AdditionalConditionalsTable.onUpgrade(mservConnection, oldVersion, CurrentDBVersion);

                // INSERT OR IGNORE keeps the value of a parameter that already exists, while the
                // UPDATE refreshes its category, type, allowed values and description; this needs
                // the columns added by the version 2 step.
                SQLiteCommand insert = new SQLiteCommand("INSERT OR IGNORE INTO SystemParam (cParam, cValue) VALUES (@cParam, @cValue); " +
                    "UPDATE SystemParam SET cCategory = @cCategory, cType = @cType, cAllowedValues = @cAllowedValues, cDescription = @cDescription WHERE cParam = @cParam", mservConnection);
                foreach (string[] definition in SystemParamDefinitions)
                {
                    // The command is reused for each definition, so its parameters are cleared
                    // first; otherwise AddWithValue would add a second set with the same names.
                    insert.Parameters.Clear();
                    insert.Parameters.AddWithValue("@cParam", definition[0]);
                    insert.Parameters.AddWithValue("@cValue", definition[1]);
                    insert.Parameters.AddWithValue("@cCategory", definition[2]);
                    insert.Parameters.AddWithValue("@cType", definition[3]);
                    insert.Parameters.AddWithValue("@cAllowedValues", definition[4]);
                    insert.Parameters.AddWithValue("@cDescription", definition[5]);
                    insert.ExecuteNonQuery();
                }
                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                WriteErrorLog("upgradeDB: " + ex.ToString());
                return false;
            }
        }

        public void updateDBVersion()
        {
            // Inserts the DBVersion row when it is missing, through SetSystemParam.
            SetSystemParam("DBVersion", CurrentDBVersion.ToString());
        }

        #endregion

        /// <summary>
        /// The engineers flagged in tblPersonnel: an added one becomes a user of the message server (its ID kept in
        /// M_iUserID) and gets the setup, a changed one has its user and password updated and gets the setup again,
        /// a deleted one loses its user and queues. Each flag is cleared once handled.
        /// </summary>
        private void ProcessPersonnelUpdates()
        {
            DataTable personnel = new DataTable();
            new OleDbDataAdapter(new OleDbCommand("SELECT * FROM tblPersonnel WHERE M_UpdateFlag IN ('Add', 'Update', 'Delete')", accessConnection)).Fill(personnel);
            foreach (DataRow row in personnel.Rows)
            {
                // A NULL M_iUserID counts as 0; only Update and Delete use it.
                int userID = row["M_iUserID"] == DBNull.Value ? 0 : (int)row["M_iUserID"];
                switch ((string)row["M_UpdateFlag"])
                {
                    case "Add":
                        userID = CreateMuser(row);
                        // When CreateMuser returns 0, continue skips the flag reset below, so the
                        // engineer stays flagged Add and is tried again on the next call.
                        if (userID == 0)
                            continue;
                        OleDbCommand cmd = new OleDbCommand("UPDATE tblPersonnel SET M_iUserID = @userid WHERE PersonnelKey = @key", accessConnection);
                        // OleDb parameters are matched by position, not by name, so they have to
                        // be added in the order of their markers in the command text.
                        cmd.Parameters.AddWithValue("@userid", userID);
                        cmd.Parameters.AddWithValue("@key", row["PersonnelKey"]);
                        cmd.ExecuteNonQuery();
                        SendSetup(userID);
                        break;
                    case "Update":
                        UpdateMuser(row);
                        SendSetup(userID);
                        break;
                    case "Delete":
                        DeleteMuser(userID);
                        break;
                }
                // The flag is reset to a single space, which the query above does not select, so a
                // handled row is not picked up again.
                SetUpdateFlag("tblPersonnel", new[] { "PersonnelKey" }, row, " ");
            }
        }

        #region Forms

        /// <summary>
        /// Records a form PDF saved for a job (path relative to PDFOutput) in LorraLor's tblJobForm.
        /// </summary>
        private void insertForm(string jobCode, string fileName, string title)
        {
            OleDbCommand cmd = new OleDbCommand("INSERT INTO tblJobForm (M_JobCode, M_FileName, M_Title, M_DateCreated) VALUES (@job, @file, @title, @created)", accessConnection);
            cmd.Parameters.AddWithValue("@job", jobCode);
            cmd.Parameters.AddWithValue("@file", fileName);
            cmd.Parameters.AddWithValue("@title", title);
            cmd.Parameters.AddWithValue("@created", DateTime.Now);
            // A failed insert is logged and not thrown, so the PDF stays saved without a row in
            // tblJobForm.
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                WriteErrorLog("insertForm: " + ex.Message);
            }
        }

        /// <summary>
        /// A completed job (COMPLFORM): the job is marked complete with the device's notes, the sign-off names and
        /// signatures become the connector's form answers, and the job's additional forms waiting in InQ are turned
        /// into PDFs from their PDFTemplates templates (a form that fails throws, and the message fails with it).
        /// </summary>
        private string ProcessJobForm(int iUserID, long iMessageID, XmlDocument doc)
        {
            // A missing jobno or value attribute makes SelectSingleNode return null and throws,
            // which fails the whole message in ProcessInQ.
            string jobNo = doc.SelectSingleNode("/action/@jobno").Value;
            DateTime completed = getDatetime(doc);
            XmlElement form = (XmlElement)doc.SelectSingleNode("/action/extra/form");
            string notes = doc.SelectSingleNode("/action/@value").Value;
            // The job is marked complete before the forms are built, so if a later step throws,
            // the job stays complete while its message is marked Failed.
            UpdateJobStatus(jobNo, (int)MobileJobStatusCodes.COMPLETE, notes, completed);

            formAnswers = new Dictionary<string, string>();
            foreach (XmlAttribute attribute in form.Attributes)
                formAnswers[attribute.Name] = attribute.Value;
            formAnswers["notes"] = notes;
            // CreateDirectory does nothing when the folder exists; it is called so that the
            // signature files can be written into it.
            Directory.CreateDirectory(jobPhotoDir);
            foreach (string signature in new[] { "engineersig", "customersig" })
            {
                // For job J12 the engineer's signature goes to jobPhotoDir\J12_engineersig.jpg,
                // taken from the signengineer attribute, and the customer's to
                // J12_customersig.jpg, taken from signcustomer.
                formAnswers[signature] = jobJobPhotoDir + jobNo + "_" + signature + ".jpg";
                ProcessNewSignature(formAnswers[signature], form.GetAttribute(signature == "engineersig" ? "signengineer" : "signcustomer"));
            }
            ProcessAdditionalForms(iUserID, jobNo, completed);
            return InboxItemStatus.Processed.ToString();
        }

        #endregion

        /// <summary>
        /// Adds "key = @key" for each key field, joined by AND, to a command whose text ends in "WHERE ", with the row's values as parameters.
        /// </summary>
        private T AddKeyFieldsWhereClauseWithParameters<T>(T cmd, string[] keyNames, DataRow row) where T : DbCommand
        {
            for (int i = 0; i < keyNames.Length; i++)
            {
                // For the keys A and B this appends "A = @key0 AND B = @key1" and adds @key0 and
                // @key1 in that order, which OleDb needs because it matches parameters by
                // position. With no keys nothing is appended, and the text still ends in "WHERE ".
                cmd.CommandText += (i > 0 ? " AND " : "") + keyNames[i] + " = @key" + i;
                DbParameter parameter = cmd.CreateParameter();
                parameter.ParameterName = "@key" + i;
                parameter.Value = row[keyNames[i]];
                cmd.Parameters.Add(parameter);
            }
            return cmd;
        }
    }
}
