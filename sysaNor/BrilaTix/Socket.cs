/*
 * Sends HTTP requests and returns the response as text, either the body or the status description.
 * Each method builds its own request, so the methods share no state and can be called in any
 * order. Bodies are read to the end as UTF-8, and any exception reaches the caller.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

namespace BrilaTix
{
	public  class Socket
	{
		public string GetRequest(string strUrl)
		{
			HttpWebRequest objRequest = null;
			string strResponse = string.Empty;

			objRequest = (HttpWebRequest)WebRequest.Create(strUrl);
			objRequest.Method = "GET";
			objRequest.ContentType = "text/xml";

			try
			{
				using (HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse())
				{
					// Prints the status text to the console as a side effect before the body is
					// read.
					Console.WriteLine(objResponse.StatusDescription);
					using (Stream objReceiveStream = objResponse.GetResponseStream())
					{
						using (StreamReader objReader = new StreamReader(objReceiveStream, Encoding.UTF8))
						{
							strResponse = objReader.ReadToEnd();
							objReader.Close();
						}

						objReceiveStream.Close();
					}
				}
			}
			catch (Exception objEx)
			{
				throw objEx;
			}

			return strResponse;
		}

		/// <summary>
		/// Returns only the status description, such as "OK". The body is never read. GetResponse
		/// throws WebException for error statuses, so those never return here.
		/// </summary>
		public string GetRequestStatus(string strUrl)
		{
		    string strResponse;
    
			HttpWebRequest objRequest = null;
			try
			{
    			objRequest = (HttpWebRequest)WebRequest.Create(strUrl);
                
                objRequest.Method = "GET";
                objRequest.ContentType = "text/xml";

                using (HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse())
                {
                    strResponse = objResponse.StatusDescription;
                }
			}
			catch (Exception objEx)
			{
				throw objEx;
			}

			return strResponse;
		}


		public string PostData(String strURL, String strPostData)
		{
			HttpWebRequest objRequest = null;

			objRequest = (HttpWebRequest)WebRequest.Create(strURL);
			objRequest.Method = "POST";
			objRequest.ContentType = @"text/xml";
			// Length is counted in UTF-8 bytes, not characters. For example, "é" is one character
			// but two bytes. It must match the bytes written below, which use the same encoding.
			objRequest.ContentLength = Encoding.UTF8.GetByteCount(strPostData);

			string strReturn = "";

			try
			{
				// The body has to be fully written to the request stream before GetResponse sends
				// the request and waits for the reply.
				using (Stream objPostStream = objRequest.GetRequestStream())
				{
					UTF8Encoding objEncoding = new UTF8Encoding();
					byte[] byte1 = objEncoding.GetBytes(strPostData);
					objPostStream.Write(byte1, 0, byte1.Length);
					objPostStream.Close();
				}

				using (HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse())
				{
					using (Stream objReceiveStream = objResponse.GetResponseStream())
					{
						using (StreamReader objReader = new StreamReader(objReceiveStream, Encoding.UTF8))
						{
							strReturn = objReader.ReadToEnd();
							objReader.Close();
						}

						objReceiveStream.Close();
					}

				}
			}
			catch (Exception objEx)
			{
				throw objEx;
			}


			return strReturn;
		}
	}
}
