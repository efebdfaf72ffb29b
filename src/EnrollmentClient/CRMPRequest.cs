/*
 * Sends enrollment requests to a PKI web endpoint. Each request is an HTTPS form POST to the
 * PkiUrl setting, authenticated with a client certificate from the current user's personal store,
 * and the JSON reply must carry status "OK". Initialize must run first, because only it sets
 * clientCert, which _makeRequest attaches to every request. enroll submits an existing PKCS#10
 * request, enroll_p12 has the server create key and certificate as a password-protected PKCS#12,
 * and profile and fallback mail address come from app settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Configuration;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

using CERTENROLLLib;

namespace EnrollmentClient
{
    class CRMPRequest
    {
        /// <summary>
        /// Authenticates every _makeRequest call; stays null until Initialize finds a certificate
        /// whose subject matches the configured DN.
        /// </summary>
        private X509Certificate2 clientCert;

        public CRMPRequest()
        {
            clientCert = null;
        }

        /// <summary>
        /// Shows a Windows dialog listing currently valid certificates with the Client
        /// Authentication usage and returns the one picked, or null. The choice is not stored in
        /// clientCert.
        /// </summary>
        public X509Certificate2 selectClientCert()
        {
            X509Certificate2 selectedCert = null;
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                // Filter certificates that are only valid for CMC enrollments and select one.
                X509Certificate2Collection col = X509Certificate2UI.SelectFromCollection(
                    store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false)
                    .Find(X509FindType.FindByApplicationPolicy, "1.3.6.1.5.5.7.3.2", false), // Find Client Authentication
                    "Select Certificate", "Select Operator Certificate form the List below.", X509SelectionFlag.SingleSelection
                );
                if (col.Count < 1)
                {
                    return null;
                }
                // SingleSelection allows at most one entry, so the first element is the chosen
                // certificate.
                var certenum = col.GetEnumerator();
                certenum.MoveNext();
                selectedCert = certenum.Current;
            } catch (Exception e)
            {
                throw new Exception("Could not select certificate", e);
            }
            return selectedCert;
        }

        /// <summary>
        /// Picks the certificate whose subject equals the ClientCertificateDN setting, ignoring
        /// case, then returns the server's description from a version request.
        /// </summary>
        public string Initialize()
        {
            string dn = ConfigurationManager.AppSettings.Get("ClientCertificateDN");
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            var enumerator = store.Certificates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 cert = enumerator.Current;
                // The scan does not stop at a match, so when several certificates share the DN the
                // last one enumerated is kept.
                if (cert.SubjectName.Name.ToLower().Equals(dn.ToLower()))
                {
                    clientCert = cert;
                }
            }
            if (clientCert == null)
            {
                throw new ApplicationException("Could not find certificate of DN: " + dn);
            }
            return (string)_makeRequest("action=version")["description"];
        }

        /// <summary>
        /// Wraps the bare base64 request in PEM armor, takes its CN as the default cn, posts it and
        /// rebuilds the returned certificate. A null mail falls back to DefaultMailAddress.
        /// </summary>
        public X509Certificate2 enroll(string csr, string cn = null, string mail = null)
        {
            string profile = ConfigurationManager.AppSettings.Get("DefaultCertificateProfile");
            string defaultMail = ConfigurationManager.AppSettings.Get("DefaultMailAddress");
            if (mail == null)
            {
                mail = defaultMail;
            }
            StringBuilder sb_csr = new StringBuilder();
            sb_csr.AppendLine("-----BEGIN CERTIFICATE REQUEST-----");
            // Decoding and re-encoding turns the input into line-wrapped base64 and rejects
            // non-base64 text with a FormatException.
            sb_csr.AppendLine(Convert.ToBase64String(Convert.FromBase64String(csr), Base64FormattingOptions.InsertLineBreaks));
            sb_csr.AppendLine("-----END CERTIFICATE REQUEST-----");

            var pk10req = (IX509CertificateRequestPkcs10V2)new CX509CertificateRequestPkcs10();
            pk10req.InitializeDecode(
                sb_csr.ToString(),
                EncodingType.XCN_CRYPT_STRING_BASE64REQUESTHEADER
            );

            // The appended ",dummy" guarantees a comma after the CN value, so the pattern also
            // matches when CN is last: "CN=host01" becomes "CN=host01,dummy", and the replace
            // leaves "host01".
            string dn = pk10req.Subject.Name + ",dummy";
            dn = Regex.Replace(dn, @"cn=([^,]*),.*", "$1", RegexOptions.IgnoreCase);
            if (cn == null)
            {
                cn = dn;
            }

            string cert = (string)_makeRequest(
                "action=enroll" +
                "&cn=" + Uri.EscapeDataString(cn) +
                "&email=" + Uri.EscapeDataString(mail) +
                "&profile=" + profile +
                "&pkcs10=" + Uri.EscapeDataString(sb_csr.ToString())
            )["certificate"];
            // Strips the PEM armor and all line breaks, leaving one line of base64 whose ASCII
            // bytes are handed to the certificate constructor.
            cert = Regex.Replace(cert, "-----BEGIN CERTIFICATE-----\r\n", "");
            cert = Regex.Replace(cert, "-----END CERTIFICATE-----\r\n", "");
            cert = Regex.Replace(cert, "\r\n", "", RegexOptions.Multiline);
            cert = Regex.Replace(cert, "\n", "", RegexOptions.Multiline);
            var certBytes = Encoding.ASCII.GetBytes(cert);
            return new X509Certificate2(certBytes);
        }
        public X509Certificate2 enroll_p12(string cn, string mail = null)
        {
            string profile = ConfigurationManager.AppSettings.Get("DefaultCertificateProfile");
            string defaultMail = ConfigurationManager.AppSettings.Get("DefaultMailAddress");
            if (mail == null)
            {
                mail = defaultMail;
            }

            var response = _makeRequest(
                "action=enroll" +
                "&cn=" + Uri.EscapeDataString(cn) +
                "&email=" + Uri.EscapeDataString(mail) +
                "&profile=" + profile
            );
            string p12 = (string)response["pkcs12"];
            string p12pw = (string)response["password"];

            // Exportable lets ExportCspBlob in ManageKeyCert read the private key later for import
            // onto a smart card.
            return new X509Certificate2(
                Convert.FromBase64String(p12),
                p12pw,
                X509KeyStorageFlags.Exportable
            );
        }

        public string getAdminSecret()
        {
            return (string)_makeRequest("action=scsecret")["secret"];
        }

        /// <summary>
        /// Posts data, which must already be URL-encoded form fields, to PkiUrl with clientCert
        /// attached and parses the reply as JSON. Callers index their own fields in the returned
        /// dictionary; a non-OK status becomes an ApplicationException carrying the server's msg.
        /// </summary>
        private Dictionary<string, object> _makeRequest(string data)
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);

            var wbRequest = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings.Get("PkiUrl"));
            wbRequest.ClientCertificates.Add(clientCert);

            wbRequest.Method = "POST";
            wbRequest.ContentType = "application/x-www-form-urlencoded";
            wbRequest.ContentLength = dataBytes.Length;
            using (var stream = wbRequest.GetRequestStream()) { stream.Write(dataBytes, 0, dataBytes.Length); }

            string responseData;
            using (var response = (HttpWebResponse)wbRequest.GetResponse())
            {
                var streamResponse = response.GetResponseStream();
                responseData = (new StreamReader(streamResponse)).ReadToEnd();
            }

            JavaScriptSerializer json_serializer = new JavaScriptSerializer();
            Dictionary<string, object> json_data = json_serializer.DeserializeObject(responseData) as Dictionary<string, object>;

            // A reply without a status key throws KeyNotFoundException here instead.
            if ((string)json_data["status"] != "OK")
            {
                throw new ApplicationException("Error performing CRMP Request: " + json_data["msg"]);
            }

            return json_data;
        }
    }
}
