/*
 * Builds SOAP 1.2 request envelopes by hand, posts them over HTTP to the stored service address
 * and namespace, and returns the text of the response's result element. The overloads all funnel
 * into the one taking key/value pairs. AuthRequest puts the stored user id and password in front
 * of the caller's fields, the array overload pairs names with values by index, and the method-only
 * overload sends an empty body. Failures are returned as strings beginning with "ERROR: " instead
 * of being thrown, so callers must inspect the returned text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using MemoryGuardian;

namespace EducateMeCommon
{
    public class DynaSoap
    {
        /// <summary>
        /// Holds the full envelope of the latest request. It is set only after the request stream
        /// has opened, so a connection failure leaves the previous message in place.
        /// </summary>
        public string lastReq = "";
        public IntGuardian UID = new IntGuardian(-1);
        public StringGuardian Pass = new StringGuardian("N/A");
        private string url;
        private string ns;

        private WebClient wc = new WebClient();

        public string URL
        {
            get { return url; }
            set { url = value; }
        }
        public string Namespace
        {
            get { return ns; }
            set { ns = value; }
        }

        public DynaSoap(string Url, string wsNamespace)
        {
            url = Url;
            ns = wsNamespace;
        }
        public DynaSoap()
        {
            ns = "http://tempuri.org/";
            url = "http://localhost/Service.asmx";
        }

        /// <summary>
        /// The uid and pass values always come first, ahead of the caller's fields. values must
        /// have at least as many entries as fields, because Request pairs them by index.
        /// </summary>
        public string AuthRequest(string method, string[] fields, string[] values)
        {
            List<string> f = new List<string>();
            List<string> v = new List<string>();
            f.Add("uid");
            f.Add("pass");
            v.Add(UID.ToString());
            v.Add(Pass);
            if (fields.Length > 0)
            {
                f.AddRange(fields);
                v.AddRange(values);
            }
            return Request(method, f.ToArray(), v.ToArray());
        }

        public string Request(string method)
        {
            return Request(method, new KeyValuePair<string, string>[0]);
        }
        /// <summary>
        /// Pairs fields[i] with values[i]; any entries of values beyond fields.Length are ignored.
        /// </summary>
        public string Request(string method, string[] fields, string[] values)
        {
            List<KeyValuePair<string, string>> strdic = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < fields.Length; i++)
            {
                strdic.Add(new KeyValuePair<string, string>(fields[i], values[i]));
            }
            return Request(method, strdic.ToArray());
        }
        /// <summary>
        /// Parameter values are escaped with SecurityElement.Escape, but the method name and
        /// parameter names are inserted as they are, so they must already be valid XML element
        /// names. For method "Login" with the pair (uid, 5), the body holds &lt;Login
        /// xmlns=namespace&gt;&lt;uid&gt;5&lt;/uid&gt;&lt;/Login&gt;.
        /// </summary>
        public string Request(string method, KeyValuePair<string, string>[] parameters)
        {
            string XmlMsg = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<soap12:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\">" +
                "<soap12:Body>" +
                  "<" + method + " xmlns=\"" + ns + "\">";
            foreach (KeyValuePair<string, string> kvp in parameters)
            {
                XmlMsg += "<" + kvp.Key + ">" + SecurityElement.Escape(kvp.Value) + "</" + kvp.Key + ">";
            }
            XmlMsg += "</" + method + ">" +
                "</soap12:Body>" +
                "</soap12:Envelope>";

            HttpWebRequest req = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url));
            req.ContentType = "text/xml; charset=utf-8";
            req.Method = "POST";
            req.Accept = "text/xml";
            req.Headers.Add(method, url);
            req.SendChunked = true;
            req.MaximumResponseHeadersLength = int.MaxValue;
            StreamWriter writ;
            try
            {
                writ = new StreamWriter(req.GetRequestStream(), Encoding.UTF8);
                lastReq = XmlMsg;
                writ.Write(XmlMsg);
                writ.Flush();
                writ.Close();
            }
            catch
            {
                // Any failure opening or writing the request stream is reported as a connection
                // failure; the request is dropped with its connection.
                req.Abort();
                return "ERROR: Unable to connect";
            }
            string xmlresult;
            XmlTextReader xmlr = null;
            // Only WebException and XmlException are turned into error strings here; any other
            // exception raised while reading the response reaches the caller.
            try
            {
                xmlr = new XmlTextReader(req.GetResponse().GetResponseStream());
                // With no resolver, the reader does not fetch external resources referenced by the
                // response.
                xmlr.XmlResolver = null;
                // Reads only the first element named after the method plus "Result" (for "Login",
                // LoginResult) and returns its text content; the rest of the response is not read.
                xmlr.ReadToFollowing(method + "Result");
                xmlresult = xmlr.ReadString();
                xmlr.Close();
            }
            catch (WebException e)
            {
                // An HTTP error status can still carry a response body, and that body is appended
                // to the message. If reading it fails too, only the two exception messages are
                // returned.
                try
                {
                    using (StreamReader sr = new StreamReader(e.Response.GetResponseStream()))
                        return "ERROR: " + e.Message + "\r\n" + sr.ReadToEnd();

                }
                catch (Exception ex)
                {
                    return "ERROR: " + e.Message + " (" + ex.Message + ")";
                }
            }
            catch (XmlException e)
            {
                xmlr.Close();
                return "ERROR: " + e.Message;
            }
            return xmlresult;
        }
    }
}
