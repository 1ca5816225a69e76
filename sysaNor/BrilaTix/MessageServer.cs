/*
 * Builds small XML requests to create a user, delete a user, reset a password or activate a
 * licence, posts each one to a messaging server over HTTP and checks the XML reply. Both
 * constructors fix the server host, company and location and build the two endpoint addresses
 * once. Every later call reuses them: the three user calls go to the user-request endpoint and
 * licence activation goes to the licence endpoint. Each request's root element is named after its
 * operation, and the reply must have a root element of the same name. In the four request calls, a
 * missing or mismatched reply raised inside the exchange surfaces as InvalidServerResponse.
 * TestConnection builds its own address from its arguments and ignores the stored fields.
 */
using System;
using System.Linq;
using System.Data;
using System.Xml;
using System.IO;
using System.Web.Security;

namespace BrilaTix
{
    public class MessageServer
    {
        String sMessageServer;
        String sCompanyID;
        String sLocationID;
        String strUserRequest;
        String strLicenceRequest;
        DataTable sysParam;

        /// <summary>
        /// Rows.Find looks rows up by primary key, so the table needs one; column 1 holds the
        /// value. A missing row leaves that field null, and C# string concatenation turns null into
        /// nothing, so the addresses are still built, with an empty part.
        /// </summary>
        public MessageServer(DataTable sysParam)
        {
            this.sysParam = sysParam;
            DataRow drSysParam;

            drSysParam = sysParam.Rows.Find("RallatiaMsgSvr");
            if (drSysParam != null) this.sMessageServer = drSysParam[1].ToString();
            drSysParam = sysParam.Rows.Find("CompanyID");
            if (drSysParam != null) this.sCompanyID = drSysParam[1].ToString();
            drSysParam = sysParam.Rows.Find("LocationID");
            if (drSysParam != null) this.sLocationID = drSysParam[1].ToString();

            // Company and location travel in the query string here and again as attributes in each
            // user request body.
            this.strUserRequest = "http://" + this.sMessageServer + "/rallatia/xml/userrequest.php?CompanyID=" + this.sCompanyID + "&LocationID=" + this.sLocationID;
            this.strLicenceRequest = "http://" + this.sMessageServer + "/rallatia/xml/licencerequest.php";
        }

        /// <summary>
        /// Does the same setup from explicit values; no parameter table is kept, so sysParam stays
        /// null.
        /// </summary>
        public MessageServer(String sMessageServer, String sCompanyID, String sLocationID)
        {
            this.sMessageServer = sMessageServer;
            this.sCompanyID = sCompanyID;
            this.sLocationID = sLocationID;
            this.strUserRequest = "http://" + this.sMessageServer + "/rallatia/xml/userrequest.php?CompanyID=" + this.sCompanyID + "&LocationID=" + this.sLocationID;
            this.strLicenceRequest = "http://" + this.sMessageServer + "/rallatia/xml/licencerequest.php";
        }

	    // Remove a user from the Messaging Server
        public bool RequestDeleteUserID(int iUserId)
        {
            // Returns true only when the reply names the same UserID that was sent; it never
            // returns false, because every failure inside the exchange is thrown instead.
            XmlDocument docSend = new XmlDocument();
            XmlDocument docRecv = new XmlDocument();
            XmlNode nodeRoot;

            String strResponse = "";

            // Create a request string
            docSend.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYDeleteUserRequest/>");

            XmlElement eleNode = docSend.DocumentElement;
            eleNode.SetAttribute("CompanyID", this.sCompanyID);
            eleNode.SetAttribute("LocationID", this.sLocationID);
            eleNode.SetAttribute("UserID", iUserId.ToString());

            // Keeps a copy of the outgoing request in the temp folder, overwritten on each call;
            // RequestUserID writes to the same file name.
            docSend.Save(Path.GetTempPath() + "\\testuser.xml");

            String strSendXml = docSend.OuterXml;
            Socket socket = new Socket();

            try
            {
                strResponse = socket.PostData(this.strUserRequest, strSendXml);

                docRecv.LoadXml(strResponse);
                docRecv.Save(Path.GetTempPath() + "\\response.xml");

                // Find the status sent back
                nodeRoot = docRecv.SelectSingleNode("/MTYDeleteUserRequest");
                if (nodeRoot == null) throw new ConnectorExceptions.InvalidServerResponse();

                // A missing UserID attribute gives a null reference and a non-numeric value gives
                // a format error. Even the mismatch exception thrown here is caught below and
                // rewrapped, so callers always see the generic message with the real cause as
                // InnerException.
                if (iUserId != Convert.ToInt32(nodeRoot.Attributes["UserID"].InnerXml))
                    throw new ConnectorExceptions.InvalidServerResponse("UserID does not match");
            }
            catch (Exception ex)
            {
                throw new ConnectorExceptions.InvalidServerResponse("Invalid Server Response", ex);
            }

            return true;
        }

        // Request a new User ID from the Messaging Server
        public int RequestUserID(DataRow muserRow)
        {
            // Returns the new ID parsed from the reply's UserID attribute, or 0 when the server
            // reports the email is already in use, so 0 signals that refusal rather than a real
            // ID.
            int iUserId = 0;
            XmlDocument docSend = new XmlDocument();
            XmlDocument docRecv = new XmlDocument();
            XmlNode nodeRoot;
            String strResponse = "";

            // Create a request string
            docSend.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYNewUserRequest/>");

            XmlElement eleNode = docSend.DocumentElement;
            eleNode.SetAttribute("CompanyID", this.sCompanyID);
            eleNode.SetAttribute("LocationID", this.sLocationID);
            // A column missing from the row makes the indexer throw before anything is sent. A
            // DBNull value becomes an empty attribute.
            eleNode.SetAttribute("Title", muserRow["cTitle"].ToString());
            eleNode.SetAttribute("Firstname", muserRow["cFirstName"].ToString());
            eleNode.SetAttribute("Surname", muserRow["cSurName"].ToString());
            eleNode.SetAttribute("Email", muserRow["cEmail"].ToString());
            eleNode.SetAttribute("Mobile", muserRow["cMobileNumber"].ToString());

            docSend.Save(Path.GetTempPath() + "\\testuser.xml");

            String strSendXml = docSend.OuterXml;
            Socket socket = new Socket();

            try
            {
                strResponse = socket.PostData(this.strUserRequest, strSendXml);

                docRecv.LoadXml(strResponse);
                docRecv.Save(Path.GetTempPath() + "\\response.xml");

                // Find the UserID sent back
                nodeRoot = docRecv.SelectSingleNode("/MTYNewUserRequest");
                if (nodeRoot == null) throw new ConnectorExceptions.InvalidServerResponse();

                try
                {
                    // The refusal is carried in the root element's text and is checked first, so a
                    // refused reply returns 0 without reading the UserID attribute.
                    if (nodeRoot.InnerXml == "FAIL-Email in use")
                        return 0;

                    iUserId = Convert.ToInt32(nodeRoot.Attributes["UserID"].InnerXml);
                }
                catch (Exception ex)
                {
                    // A parse failure is wrapped here and then wrapped again by the outer catch,
                    // so the cause sits two InnerException levels down.
                    throw new ConnectorExceptions.InvalidServerResponse("UserID not found", ex);
                }
            }
            catch (Exception ex)
            {
                throw new ConnectorExceptions.InvalidServerResponse("Invalid Server Response", ex);
            }

            return iUserId;
        }

        // Reset a user's password
        public bool ResetUserPassword(int iUserID, String sPassword)
        {
            XmlDocument docSend = new XmlDocument();
            XmlDocument docRecv = new XmlDocument();
            XmlNode nodeRoot;
            // Hash the password
            String strPasswordHash = FormsAuthentication.HashPasswordForStoringInConfigFile(sPassword, "MD5");
            String strResponse = "";

            // Create a request string
            docSend.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYPasswdUserRequest/>");

            XmlElement eleNode = docSend.DocumentElement;
            eleNode.SetAttribute("CompanyID", this.sCompanyID);
            eleNode.SetAttribute("LocationID", this.sLocationID);
            eleNode.SetAttribute("Password", strPasswordHash);
            eleNode.SetAttribute("UserID", iUserID.ToString());

            String strSendXml = docSend.OuterXml;
            Socket socket = new Socket();

            try
            {
                strResponse = socket.PostData(this.strUserRequest, strSendXml);

                docRecv.LoadXml(strResponse);

                // Find the status sent back
                nodeRoot = docRecv.SelectSingleNode("/MTYPasswdUserRequest");
                if (nodeRoot == null) throw new ConnectorExceptions.InvalidServerResponse("Password not reset");
                // Success requires the root text to be exactly OK; any other text, including an
                // empty one, counts as failure.
                if (nodeRoot.InnerXml!="OK") throw new ConnectorExceptions.InvalidServerResponse("Password not reset");
            }
            catch (Exception ex)
            {
                // Only the message is carried over, and the original exception is dropped. A parse
                // error therefore reaches the caller with its own message, not with Password not
                // reset.
                throw new ConnectorExceptions.InvalidServerResponse(ex.Message);
            }

            return true;
        }

        // Send a licence activation request to the Messaging Server
        public String ActivateLicence(String sLicenceKey)
        {
            // Returns the company and location the server assigns to the key, joined with a comma,
            // for example 12 and 3 give 12,3. The instance's own company and location are left
            // unchanged.
            XmlDocument docSend = new XmlDocument();
            XmlDocument docRecv = new XmlDocument();
            XmlNode nodeRoot;
            String strResponse = "";

            // Create a request string
            docSend.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYLicenceRequest/>");

            XmlElement eleNode = docSend.DocumentElement;
            eleNode.SetAttribute("LicenceKey", sLicenceKey);

            docSend.Save(Path.GetTempPath() + "\\sendlicence.xml");

            String strSendXml = docSend.OuterXml;
            String sReturnCompanyID = "";
            String sReturnLocationID = "";
            Socket postData = new Socket();

            try
            {
                strResponse = postData.PostData(this.strLicenceRequest, strSendXml);

                docRecv.LoadXml(strResponse);
                docRecv.Save(Path.GetTempPath() + "\\replylicence.xml");

                // Find the status sent back
                nodeRoot = docRecv.SelectSingleNode("/MTYLicenceRequest");
                if (nodeRoot == null) throw new ConnectorExceptions.InvalidServerResponse("Licence not accepted");
                sReturnCompanyID = nodeRoot.Attributes["CompanyID"].InnerText;
                // An empty CompanyID counts as rejection. A missing attribute throws a null
                // reference instead, and the catch passes that exception's message on.
                if (sReturnCompanyID == "") throw new ConnectorExceptions.InvalidServerResponse("Licence not accepted");
                // An empty LocationID is accepted, so a reply of 12 with no location gives 12,
                // with nothing after the comma.
                sReturnLocationID = nodeRoot.Attributes["LocationID"].InnerText;
            }
            catch (Exception ex)
            {
                throw new ConnectorExceptions.InvalidServerResponse(ex.Message);
            }

            return sReturnCompanyID + "," + sReturnLocationID;
        }


        // Send a connection test request to the Messaging Server
        public String TestConnection(String strHost, Boolean UseSSL)
        {
            // Test the connection and return the result
            String strURL = (UseSSL ? "https://" : "http://") + strHost + ":/rallatia/clientconnect.php";

            // The result string comes from the socket helper's status check and is returned
            // unchanged.
            Socket socket = new Socket();

            try
            {
                return socket.GetRequestStatus(strURL);
            }
            catch (Exception e)
            {
                // Unlike the other calls, errors here are passed on as they come and are not
                // converted to InvalidServerResponse.
                throw e;
            }
        }
    }
}
