/*
 * Sends XML requests over HTTP to a message server and checks the XML it answers with. Socket
 * performs the raw GET and POST calls and reads each response as UTF-8 text. MessageServer builds
 * its two target URLs once in a constructor, from either a system-parameter table or explicit
 * values. Each request method then builds a single-element XML document whose attributes carry the
 * data, posts it through a new Socket, and looks for a reply root element with the same name.
 * Failures in the user and licence requests are rethrown as InvalidServerResponse.
 */
using System;

using System.Text;
using System.Net;
using System.IO;
using System.Data;
using System.Xml;
using System.Web.Security;
using ConnectorExceptions;

namespace BrilaTix
{
    /// <summary>
    /// Each call creates its own request and disposes the response, so an instance holds no state
    /// and can serve any number of calls.
    /// </summary>
    public
    class Socket
    {
        /// <summary>
        /// Fetches strUrl with GET and returns the whole body decoded as UTF-8; GetResponse throws
        /// a WebException for failing HTTP statuses, so an empty string comes back only when the
        /// body itself is empty.
        /// </summary>
        public string GetRequest(string strUrl)
        {
            HttpWebRequest lRequest = null;

            lRequest = (HttpWebRequest)WebRequest.Create(strUrl);
            lRequest.Method = "GET";
            lRequest.ContentType = "text/xml";
            string reply = string.Empty;

            try
            {
                using (HttpWebResponse lResponse = (HttpWebResponse)lRequest.GetResponse())
                {
                    // Writes the status description, such as OK, to the console before the body is
                    // read.
                    Console.WriteLine(lResponse.StatusDescription);
                    using (Stream dataStream = lResponse.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(dataStream, System.Text.Encoding.UTF8))
                        {
                            reply = reader.ReadToEnd();
                            reader.Close();
                        }
                        dataStream.Close();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return reply;
        }

        /// <summary>
        /// Performs a GET only to report the server's status description and never reads the body;
        /// because non-success statuses raise a WebException, a description is returned only for a
        /// successful reply.
        /// </summary>
        public string GetRequestStatus(string strUrl)
        {
            HttpWebRequest lRequest = null;

            try
            {
                lRequest = (HttpWebRequest)WebRequest.Create(strUrl);
                lRequest.Method = "GET";
                lRequest.ContentType = "text/xml";
                using (HttpWebResponse lResponse = (HttpWebResponse)lRequest.GetResponse())
                {
                    return lResponse.StatusDescription;
                   
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Posts strPostData as a UTF-8 text/xml body and returns the reply body decoded as UTF-8.
        /// </summary>
        public string PostData(string strURL, string strPostData)
        {
            HttpWebRequest lRequest = null;

            lRequest = (HttpWebRequest)WebRequest.Create(strURL);
            lRequest.Method = "POST";
            lRequest.ContentType = "text/xml";
            // ContentLength must be set before GetRequestStream and must equal the bytes written,
            // so it counts UTF-8 bytes rather than characters: a body containing é is one
            // character but two bytes.
            lRequest.ContentLength = new UTF8Encoding().GetByteCount(strPostData);
            
            string reply = "";
            
            try
            {
                // Closing the request stream completes the upload, and only after that is
                // GetResponse called to read the reply.
                using (Stream lPostStream = lRequest.GetRequestStream())
                {
                    //write request...
                    UTF8Encoding encoding = new UTF8Encoding();
                    Byte[] byte1 = encoding.GetBytes(strPostData);
                    lPostStream.Write(byte1, 0, byte1.Length);
                    lPostStream.Close();
                }
                using (HttpWebResponse lResponse = (HttpWebResponse)lRequest.GetResponse())
                {

                    using (Stream dataStream = lResponse.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(dataStream, System.Text.Encoding.UTF8))
                        {
                            reply = reader.ReadToEnd();
                            reader.Close();
                        }
                        dataStream.Close();
                    }

                }
            }
            catch (Exception e)
            {
                throw e;
            }
            return reply;
        }
   }


    //Handels requests sents to Messageserver
    public class MessageServer
    {
        /// <summary>
        /// Host part of both request URLs; it is used only while the constructors build those URLs.
        /// </summary>
        private String sMessageServer;
        private String sCompanyID;
        private String sLocationID;
        /// <summary>
        /// Endpoint for user requests, with CompanyID and LocationID already in its query string;
        /// the delete, new-user and password requests all post here.
        /// </summary>
        private string strUserRequest;
        /// <summary>
        /// Endpoint for licence activation; unlike the user URL it carries no query parameters.
        /// </summary>
        private string strLicenceRequest;
        private DataTable sysParam;


        /// <summary>
        /// Looks up each key with Rows.Find, which needs the table to have a primary key, and takes
        /// the value from the row's second column. A key with no row leaves its field null, which
        /// string concatenation turns into empty text in the URLs.
        /// </summary>
        public MessageServer(System.Data.DataTable sysParam)
        {
            this.sysParam = sysParam;
            DataRow r;

            //Get detailsfrom the device system parameter table
            r = sysParam.Rows.Find("RallatiaMsgSvr");
            if (r != null) this.sMessageServer = r[1].ToString();
               
            r = sysParam.Rows.Find("CompanyID");
            if (r != null) this.sCompanyID = r[1].ToString();

            r = sysParam.Rows.Find("LocationID");
            if (r != null) this.sLocationID = r[1].ToString();

            // The URLs are built once here, so later changes to the parameter table do not affect
            // this instance.
            this.strUserRequest = "http://" + this.sMessageServer + "/rallatia/xml/userrequest.php?CompanyID=" + this.sCompanyID + "&LocationID=" + this.sLocationID;
            this.strLicenceRequest = "http://" + this.sMessageServer + "/rallatia/xml/licencerequest.php";
        }


        /// <summary>
        /// Takes the three values directly and builds the same two URLs as the table-based
        /// constructor.
        /// </summary>
        public MessageServer(String sMessageServer, String sCompanyID, String sLocationID)
        {
        this.sMessageServer =  sMessageServer;
        this.sCompanyID = sCompanyID; 
        this.sLocationID =  sLocationID;
        this.strUserRequest = "http://" + this.sMessageServer + "/rallatia/xml/userrequest.php?CompanyID=" + this.sCompanyID + "&LocationID=" + this.sLocationID;
        this.strLicenceRequest = "http://" + this.sMessageServer + "/rallatia/xml/licencerequest.php";
        }


        //Request to delete UserID from the server
        public bool RequestDeleteUserID(int iUserId)
        {
            XmlDocument doc = new XmlDocument();
            XmlDocument docReply = new XmlDocument();
            XmlNode nReply;
            string reply="";

            // The request is a bare MTYDeleteUserRequest element, and the three attributes below
            // carry all of its data.
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYDeleteUserRequest/>");
            XmlElement root = doc.DocumentElement;

            root.SetAttribute("CompanyID", this.sCompanyID);
            root.SetAttribute("LocationID", this.sLocationID);
            root.SetAttribute("UserID", iUserId.ToString());
            // Saves a copy of the request as testuser.xml under the temp folder, replacing
            // whatever this method or RequestUserID wrote last.
            doc.Save(Path.GetTempPath() + @"\testuser.xml");
            string strPostData = doc.OuterXml;
    
            BrilaTix.Socket lSocket = new BrilaTix.Socket();
    
            try
            {
                // The reply must have the root MTYDeleteUserRequest with a UserID attribute equal
                // to iUserId; for example, sending 42 and getting UserID="42" back returns true.
                reply = lSocket.PostData(this.strUserRequest, strPostData);
                docReply.LoadXml(reply);
                docReply.Save(Path.GetTempPath() + @"\response.xml");
                nReply = docReply.SelectSingleNode("/MTYDeleteUserRequest");
                if (nReply == null) throw new InvalidServerResponse();
                // A missing UserID attribute or a non-numeric value also throws here. Every
                // failure in this block, including a mismatch, is caught below and rethrown as
                // InvalidServerResponse with the original exception attached as inner.
                if ( (iUserId != Convert.ToInt32(nReply.Attributes["UserID"].InnerXml)  )) throw new InvalidServerResponse("UserID does not match");
                   
             }
            catch (Exception ex)
            {
                 throw new InvalidServerResponse("Invalid Server Response", ex);
            }
            // Every path that reaches here returns true, so failure is reported only by exception.
            return true;
        }


        //Request UserID from the server
        public int RequestUserID(System.Data.DataRow muserRow)
        {
            int iReturn = 0;
            XmlDocument doc = new XmlDocument();
            XmlDocument docReply = new XmlDocument();
            XmlNode nReply;
            string reply = "";


            // Built from the muserRow columns cTitle, cFirstName, cSurName, cEmail and
            // cMobileNumber; ToString turns a DBNull cell into an empty attribute.
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYNewUserRequest/>");
            XmlElement root = doc.DocumentElement;
            root.SetAttribute("CompanyID", this.sCompanyID);
            root.SetAttribute("LocationID", this.sLocationID);
            root.SetAttribute("Title", muserRow["cTitle"].ToString());
            root.SetAttribute("Firstname", muserRow["cFirstName"].ToString());
            root.SetAttribute("Surname", muserRow["cSurName"].ToString());
            root.SetAttribute("Email", muserRow["cEmail"].ToString());
            root.SetAttribute("Mobile", muserRow["cMobileNumber"].ToString());
            doc.Save(Path.GetTempPath() + @"\testuser.xml");
            string strPostData = doc.OuterXml;

            BrilaTix.Socket lSocket = new BrilaTix.Socket();

            try
            {
                reply = lSocket.PostData(this.strUserRequest, strPostData);
                docReply.LoadXml(reply);
                docReply.Save(Path.GetTempPath() + @"\response.xml");
                nReply = docReply.SelectSingleNode("/MTYNewUserRequest");
                if (nReply == null) throw new InvalidServerResponse();
                try
                {
                    // The exact inner text FAIL-Email in use means no user was created, and the
                    // method returns 0 instead of throwing; any other text is ignored and the
                    // UserID attribute is read.
                    if(nReply.InnerXml == "FAIL-Email in use") return 0;
                    iReturn = Convert.ToInt32(nReply.Attributes["UserID"].InnerXml);
                   }
                catch (Exception e2)
                {
                    // This exception is itself caught by the outer handler, so a caller sees
                    // Invalid Server Response with UserID not found as its inner exception.
                    throw new InvalidServerResponse("UserID not found", e2);
                }
            }
            catch(Exception e1)
            {
                throw new InvalidServerResponse("Invalid Server Response", e1);
            }
            return iReturn;
        }


        //Sets a new password for a user on the server
        public bool ResetUserPassword(int iUserID, string sPassword)
        {   
            XmlDocument doc = new XmlDocument();
            XmlDocument docReply = new XmlDocument();
            XmlNode nReply;
            // FormsAuthentication's MD5 option turns the password into a hexadecimal digest, and
            // only that digest is sent to the server.
            string sHashPassword = FormsAuthentication.HashPasswordForStoringInConfigFile(sPassword, "MD5");
            string reply = "";
            
            
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYPasswdUserRequest/>");
            XmlElement root = doc.DocumentElement;
            root.SetAttribute("CompanyID", this.sCompanyID);
            root.SetAttribute("LocationID", this.sLocationID);
            root.SetAttribute("Password", sHashPassword);
            root.SetAttribute("UserID", iUserID.ToString());
            string strPostData = doc.OuterXml;
                        
            BrilaTix.Socket lSocket = new BrilaTix.Socket();

            try
            {
                reply = lSocket.PostData(this.strUserRequest, strPostData);
                docReply.LoadXml(reply);
                // Success requires the root MTYPasswdUserRequest with inner text of exactly OK;
                // anything else, including a missing root, reports Password not reset.
                nReply = docReply.SelectSingleNode("/MTYPasswdUserRequest");
                if (nReply == null) throw new InvalidServerResponse("Password not reset");
                if (nReply.InnerXml != "OK") throw new InvalidServerResponse("Password not reset");
                 }
            catch (Exception e1)
            {
                // Only the message is carried over, so the original exception is not attached as
                // inner.
                throw new InvalidServerResponse(e1.Message);
            }
            return true;
        }


        //Uses the licence to register a new CompanyID and LocationID
        public string ActivateLicence(string sLicenceKey)
        {
            XmlDocument doc = new XmlDocument();
            XmlDocument docReply = new XmlDocument();
            XmlNode nReply;
            string reply="";
            
            // Licence requests go to the separate licence URL and carry only the key, without a
            // company or location.
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYLicenceRequest/>");
            XmlElement root = doc.DocumentElement;
            root.SetAttribute("LicenceKey", sLicenceKey);
            doc.Save(Path.GetTempPath() + @"\sendlicence.xml");
            string strPostData = doc.OuterXml;

            string sCompanyID = "";
            string sLocationID = "";
            BrilaTix.Socket lSocket = new BrilaTix.Socket();

            try
            {
                reply = lSocket.PostData(this.strLicenceRequest, strPostData);
                docReply.LoadXml(reply);
                docReply.Save(Path.GetTempPath() + @"\replylicence.xml");
                nReply = docReply.SelectSingleNode("/MTYLicenceRequest");
                if (nReply == null) throw new InvalidServerResponse("Licence not accepted");
                // A missing CompanyID or LocationID attribute raises a NullReferenceException,
                // which the catch turns into InvalidServerResponse carrying that exception's
                // message.
                sCompanyID = nReply.Attributes["CompanyID"].InnerText;
                // An empty CompanyID counts as a rejected licence, but an empty LocationID is
                // accepted.
                if (sCompanyID == "") throw new InvalidServerResponse("Licence not accepted");
                sLocationID =  nReply.Attributes["LocationID"].InnerText;
                }
            catch (Exception e)
            {
                 throw new InvalidServerResponse(e.Message);
            }
            // Joins the two IDs with a comma; for example, CompanyID 12 and LocationID 3 give
            // 12,3.
            return sCompanyID + "," + sLocationID;
         }


    /// <summary>
    /// Reports the status description of a GET to the clientconnect page on strHost, using https
    /// when UseSSL is set; any failure is passed on to the caller.
    /// </summary>
    public string TestConnection(string strHost, bool UseSSL)
    {
        string sURL = (UseSSL ?  "https://" : "http://") + strHost + ":/rallatia/clientconnect.php";

        //Protocol can be over TLS

        BrilaTix.Socket lSocket = new BrilaTix.Socket();
        try
        {
            return lSocket.GetRequestStatus(sURL);
        }
        catch (Exception e)
        {
            throw e;
        }
   }

   

 }
  
}
