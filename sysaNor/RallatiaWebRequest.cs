/*
 * Builds a multipart/form-data body from three hashtables (text fields, XML documents and files on
 * disk) and POSTs it to url. The reply is either read as text into response or streamed into a
 * local file. GetPostData assembles the body, and the one-argument Send and DownloadFile call it
 * before sending; their byte-array overloads send a body the caller already built. Each send
 * stores its body in postData. Failures during the request are caught and reported only as a false
 * return.
 */
namespace sysaNor
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Xml;

    public class RallatiaWebRequest
    {
        public string url = string.Empty;
        public string response = string.Empty;
        /// <summary>
        /// Maps part names to string values. Each entry becomes a plain text part, and a non-string
        /// key or value fails the cast in GetPostData.
        /// </summary>
        public Hashtable postVars = null;
        /// <summary>
        /// Maps part names to XmlDocument instances. Each one is sent as a text/plain file part
        /// named after its key plus ".xml".
        /// </summary>
        public Hashtable xmlDocs = null;
        /// <summary>
        /// Maps part names to file paths. Each file is read whole into memory when the body is
        /// built.
        /// </summary>
        public Hashtable files = null;
        private byte[] postData = null;
        /// <summary>
        /// Used both in every delimiter written by GetPostData and in the Content-Type header set
        /// by Send and DownloadFile, so the server can split the parts. It is the same for every
        /// request.
        /// </summary>
        private string postBoundary = "ff0ed6c6-e9fa-4508-9daf-9293a28d5c9c";


        public RallatiaWebRequest(string newURL)
        {
            this.postVars = new Hashtable();
            this.xmlDocs = new Hashtable();
            this.files = new Hashtable();
            this.url = newURL;
        }

        /// <summary>
        /// Appends parts in fixed group order: fields, then XML documents, then files. Within a
        /// group the order follows Hashtable enumeration, which is not defined. Each part starts
        /// with CRLF, "--" and the boundary, then its headers and a blank line. For example,
        /// postVars {"a":"1"} alone gives CRLF--B CRLF, the name="a" header, CRLF CRLF, 1, then
        /// CRLF--B--. With all three tables empty, only the closing delimiter is returned.
        /// </summary>
        public byte[] GetPostData()
        {
            byte[] tb;
            string filename = string.Empty;
            List<byte> postDataStream = new List<byte>();
            int index = 0;
            int count = 0;
            int incount = 0;
            FileStream newFile;

            foreach (DictionaryEntry item in this.postVars)
            {
                postDataStream.AddRange(Encoding.UTF8.GetBytes("\r\n--" + this.postBoundary + "\r\n" +
                    "Content-Disposition: form-data; name=\"" + (string)item.Key + "\"\r\n\r\n" +
                    (string)item.Value));
            }

            foreach (DictionaryEntry item in this.xmlDocs)
            {
                // Like the other parts, this one ends where the next part's opening delimiter or
                // the closing delimiter begins. Only the outer XML is sent, without any
                // declaration.
                postDataStream.AddRange(Encoding.UTF8.GetBytes("\r\n--" + this.postBoundary + "\r\n" +
                    "Content-Disposition: form-data; name=\"" + (string)item.Key + "\"; filename=\"" + (string)item.Key + ".xml\";" +
                    "\r\n" +
                    "Content-Type: text/plain\r\n\r\n" + ((XmlDocument)item.Value).InnerXml));
            }

            foreach (DictionaryEntry item in this.files)
            {
                // FileMode.Open throws if the path does not exist, and that exception leaves
                // GetPostData uncaught.
                newFile = File.Open((string)item.Value, FileMode.Open);
                // Only the file-name portion of the path goes into the filename header.
                postDataStream.AddRange(Encoding.UTF8.GetBytes("\r\n--" + this.postBoundary + "\r\n" +
                    "Content-Disposition: form-data; name=\"" + (string)item.Key + "\"; filename=\"" + Path.GetFileName(newFile.Name) + "\";" +
                    "\r\n" +
                    "Content-Type: application/octet-stream\r\n\r\n"));
                // The buffer is sized to the whole file. The loop is needed because Read may
                // return fewer bytes than requested. A zero return before the buffer is full means
                // the file yielded fewer bytes than its reported length.
                tb = new byte[newFile.Length];
                incount = tb.Length;
                index = 0;
                while (incount > 0)
                {
                    count = newFile.Read(tb, index, incount);
                    if (count > 0)
                    {
                        incount -= count;
                        index += count;
                    }
                    else
                    {
                        throw new Exception("Failed reading file " + newFile.Name + " with " + incount.ToString() + " bytes to read.");
                    }
                }
                newFile.Close();
                // File bytes are appended raw, while headers and text parts are UTF-8 encoded.
                postDataStream.AddRange(tb);
            }

            // The closing delimiter has a trailing "--" and no final CRLF.
            postDataStream.AddRange(Encoding.UTF8.GetBytes("\r\n--" + this.postBoundary + "--"));
            return postDataStream.ToArray();
        }

        /// <summary>
        /// GetPostData runs outside the try in the overload, so errors from building the body, such
        /// as a missing file, propagate instead of returning false.
        /// </summary>
        public bool DownloadFile(string filename)
        {
            return this.DownloadFile(this.GetPostData(), filename);
        }

        /// <summary>
        /// Returns true only after the whole response stream has been copied into filename. Any
        /// exception returns false, including an invalid URL, a network error, an HTTP error status
        /// (GetResponse throws WebException for those) or a file I/O error. A partly written file
        /// can remain after a failure during the copy.
        /// </summary>
        public bool DownloadFile(byte[] newPostData, string filename)
        {
            bool ret = false;
            this.postData = newPostData;

            try
            {
                HttpWebRequest request = null;

                Uri newUri = new Uri(this.url);
                request = (HttpWebRequest)WebRequest.Create(newUri);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + this.postBoundary;
                // ContentLength must be set before GetRequestStream, and exactly that many bytes
                // are written.
                request.ContentLength = this.postData.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(this.postData, 0, this.postData.Length);
                }

                using (HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse())
                {
                    Stream newStream = webResponse.GetResponseStream();
                    // FileMode.Create truncates an existing file. The using block closes the
                    // stream if a read throws.
                    using (FileStream fileStream = new FileStream(filename, FileMode.Create))
                    {
                        byte[] buf = new byte[4096];
                        // Copies in 4096-byte chunks until Read returns 0 at the end of the
                        // response.
                        int readBytes = newStream.Read(buf, 0, buf.Length);

                        while (readBytes > 0)
                        {
                            fileStream.Write(buf, 0, readBytes);
                            readBytes = newStream.Read(buf, 0, buf.Length);
                        }

                        newStream.Close();
                        fileStream.Close();
                        ret = true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return ret;
        }

        public bool Send()
        {
            // As with DownloadFile, exceptions from GetPostData propagate rather than yielding
            // false.
            return this.Send(this.GetPostData());
        }

        public bool Send(byte[] newPostData)
        {
            bool ret = false;
            this.postData = newPostData;
            // Cleared first, so a failed call leaves an empty string instead of the previous
            // reply.
            this.response = string.Empty;

            try
            {
                HttpWebRequest request = null;

                Uri newUri = new Uri(this.url);
                request = (HttpWebRequest)WebRequest.Create(newUri);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + this.postBoundary;
                request.ContentLength = this.postData.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(this.postData, 0, this.postData.Length);
                }

                using (HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream newStream = webResponse.GetResponseStream())
                    {
                        // The reply is decoded as UTF-8 whatever charset the server declares.
                        using (StreamReader streamReader = new StreamReader(newStream, Encoding.UTF8))
                        {
                            this.response = streamReader.ReadToEnd();
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return ret;
        }
    }
}
