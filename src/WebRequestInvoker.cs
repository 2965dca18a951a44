using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Torritix.Services.Ph.Ome.ConnectorManager;
using Torritix.Services.PHome.Connectors.RestCustomExceptions;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.Connectors
{
    public class WebRequestInvoker : IWebRequestInvoker
    {
        private static Logger logger = Logger.GetInstance();
        private static readonly string RestErrorFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"SupportAssist_RestError.xml");
        private static object RestErrorFileLock = new object();

        private static WebRequestInvoker _instance;

        public static WebRequestInvoker GetInstance()
        {
            // All state is static, so which instance a caller holds makes no difference.
            return _instance ?? (_instance = new WebRequestInvoker());
        }

        private WebRequestInvoker()
        {
        }


        /// <summary>
        /// Invokes the REST resource with the given system credentials and returns the xml response.
        /// A repeated call after an unauthorised attempt within 24 hours is refused so the account is not locked.
        /// </summary>
        public string MakeWebRequest(string webRequestEndPoint, string webRequestResource, NetworkCredential systemCredential, bool byPassUnauthorisedError = false)
        {
            string response = null;
            try
            {
                // A null systemCredential fails here with NullReferenceException, which reaches
                // the general catch instead of the credentials one.
                if (string.IsNullOrEmpty(systemCredential.UserName))
                {
                    throw new CredentialsNotProvidedException();
                }

                // The refusal below is a plain Exception, so it lands in the general catch and is
                // logged and rethrown without touching the 401 fields.
                if (!byPassUnauthorisedError && CheckUserExceededIncorrectAttemptsCount())
                {
                    if (File.Exists(RestErrorFile))
                    {
                        string unauthErrorValue = GetRestErrorFileNodeValue("UnauthorisedError");
                        string unauthErrorNotifTs = GetRestErrorFileNodeValue("UnauthorisedErrorNotificationTimestamp");
                        DateTime lastUnauthTs;
                        // UnauthorisedError is set again when it or its notification timestamp is
                        // empty, or when the notification is more than 24 hours old. An
                        // unparseable notification timestamp leaves it as is. The call is refused
                        // either way.
                        if (string.IsNullOrEmpty(unauthErrorValue) || string.IsNullOrEmpty(unauthErrorNotifTs) || (DateTime.TryParse(unauthErrorNotifTs, out lastUnauthTs)
                            && (DateTime.Now - lastUnauthTs).TotalHours > 24))
                        {
                            AddToRestErrorNode("UnauthorisedError", "RestUserUnauthorised");
                        }
                    }
                    throw new Exception(
                        "User has already tried invoking Rest with incorrect system credentials." +
                        "Invoking Rest again with wrong credentials might lock the account. Hence, Rest is not called");
                }
                
                // ServicePointManager holds this callback for the whole process. Setting it here
                // changes certificate checks for every later HTTPS request in the process, not
                // just this one.
                ServicePointManager.ServerCertificateValidationCallback = CertificateHandler;
                response = MakeRestRequest(webRequestEndPoint + "/" + webRequestResource, HttpVerb.GET, ContentType.xml, systemCredential);

                //if the Rest call succeeded then we delete the RestError.xml
                if (File.Exists(RestErrorFile))
                {
                    // The file is deleted before the well-formed check. So any response that
                    // arrives, even one that then fails to parse, clears both the 401 block and
                    // the other-error record.
                    File.Delete(RestErrorFile);
                }

                if (!IsRestResponseWellFormed(response))
                {
                    throw new RestResponseNotWellFormedException();
                }
            }
            catch (CredentialsNotProvidedException credsException)
            {
                logger.LogEvent(typeof(WebRequestInvoker).Name, LogLevel.ERROR, "System Credentials are not provided. Hence not calling Rest");
                throw credsException;
            }
            catch (RestResponseNotWellFormedException restException)
            {
                logger.LogEvent(typeof(WebRequestInvoker).Name, LogLevel.ERROR, string.Format("Rest Response received for URI {0} is not a well formed xml", webRequestEndPoint + "/" + webRequestResource));
                throw restException;
            }
            catch (Exception ex)
            {
                logger.LogEvent(typeof(WebRequestInvoker).Name, LogLevel.ERROR, string.Format("REST API  {0} threw an exception {1}", webRequestEndPoint + "/" + webRequestResource, ex.Message));
                // Only failures that carried an HTTP response are recorded. Timeouts, connection
                // failures, the refusal thrown above and the ApplicationException from
                // MakeRestRequest leave the file untouched.
                if (ex is WebException && ((WebException)ex).Response is HttpWebResponse)
                {
                    WebException webEx = ex as WebException;
                    string webExceptionInfo = string.Format("WebException : {0} : {1}",
                        ((HttpWebResponse)webEx.Response).StatusCode,
                        ((HttpWebResponse)webEx.Response).StatusDescription);

                    logger.LogEvent(typeof(WebRequestInvoker).Name, LogLevel.ERROR, webExceptionInfo);


                    //valid RestError file content is a xml file formatated like <RestErrors><UnauthorsiedAttempts>no. of attempts</UnauthorsiedAttempts>
                    //<LastUnauthorisedTimestamp></LastUnauthorisedTimestamp><UnauthorisedError></UnauthorisedError>
                    //<UnauthorisedErrorNotificationTimestamp></UnauthorisedErrorNotificationTimestamp><OtherRestError></OtherRestError>
                    //<OtherRestErrorTimestamp></OtherRestErrorTimestamp><OtherRestErrorNotificationTimestamp></OtherRestErrorNotificationTimestamp></RestErrors>
                    HttpStatusCode statusCode = ((HttpWebResponse)webEx.Response).StatusCode;
                    switch (statusCode)
                    {
                        //case for unauthorised access exception.
                        case HttpStatusCode.Unauthorized:                            
                            {
                                // With the bypass flag a 401 records nothing, so it neither starts
                                // nor extends the 24-hour block.
                                if (!byPassUnauthorisedError)
                                {
                                    if (!File.Exists(RestErrorFile))
                                    {
                                        CreateRestErrorFile();
                                    }
                                    AddToRestErrorNode("UnauthorisedError", "RestUserUnauthorised");

                                    int noOfunauthorsiedTries = 0;
                                    string unauthorsiedAttempts = GetRestErrorFileNodeValue("UnauthorsiedAttempts");
                                    if (!string.IsNullOrEmpty(unauthorsiedAttempts))
                                    {
                                        noOfunauthorsiedTries = Convert.ToInt32(unauthorsiedAttempts);
                                    }
                                    //when user tries to invoke rest for first time,
                                    if (noOfunauthorsiedTries <= 0)
                                    {
                                        // Only a count of zero or less is raised, and only to 1.
                                        // The count never goes above 1 here, and the timestamp
                                        // stays that of the first 401 since the last reset.
                                        noOfunauthorsiedTries++;
                                        AddToRestErrorNode("UnauthorsiedAttempts", Convert.ToString(noOfunauthorsiedTries));
                                        // This local-time value starts the 24-hour window checked
                                        // by CheckUserExceededIncorrectAttemptsCount.
                                        AddToRestErrorNode("LastUnauthorisedTimestamp", DateTime.Now.ToString());
                                    }                                    
                                }
                                break;
                            }
                        //case for cases where either network/rest going to "WIP" mode
                        case HttpStatusCode.BadRequest:
                        // 400 and 404 are logged but leave the error file unchanged.
                        case HttpStatusCode.NotFound:
                            {
                                break;
                            }
                        default:
                            {
                                // Any other status, such as 500 or 503, marks OtherRestError with
                                // the current time and leaves the 401 fields as they were.
                                if (!File.Exists(RestErrorFile))
                                {
                                    CreateRestErrorFile();
                                }
                                AddToRestErrorNode("OtherRestError", "RestError");
                                AddToRestErrorNode("OtherRestErrorTimestamp", DateTime.Now.ToString());
                                break;
                            }
                    }
                }
                throw ex;
            }
            return response;
        }

        private static string MakeRestRequest(string endpoint, HttpVerb method, string contentType, NetworkCredential systemCredential)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = method.ToString();
            // A GET carries no body, so the length is zero.
            request.ContentLength = 0;
            request.ContentType = contentType;
            //Contoso\user
            int indexOfSlash = systemCredential.UserName.IndexOf('\\');
            // The passed NetworkCredential is changed in place. "CORP\bob" leaves Domain "CORP"
            // and UserName "bob", while ".\bob" keeps the existing Domain and sets UserName "bob".
            // Later calls with the same object see only the bare name.
            if (indexOfSlash >= 0)
            {
                string ntDomainName = systemCredential.UserName;               
                string ntDomain = ntDomainName.Substring(0, indexOfSlash);
                if (ntDomain != ".")
                {
                    systemCredential.Domain = ntDomain;
                }
                systemCredential.UserName = ntDomainName.Substring(indexOfSlash + 1);
            }
            request.Credentials = systemCredential;

            // Proxy is bypassed for local addresses so the Rest call does not hang
            request.Proxy = new WebProxy { BypassProxyOnLocal = true };


            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    string responseValue;
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.OK:
                        case HttpStatusCode.Created:
                            {
                                responseValue = string.Empty;
                                using (Stream stream = response.GetResponseStream())
                                {
                                    // With no stream the result stays empty. That empty result
                                    // then fails the well-formed check in MakeWebRequest, after
                                    // the error file has already been deleted.
                                    if(stream != null)
                                    using (StreamReader streamReader = new StreamReader(stream))
                                    {
                                        responseValue = streamReader.ReadToEnd();
                                    }
                                }
                                break;
                            }
                        // GetResponse already throws WebException for error statuses, so this
                        // branch sees other codes such as 202 or 204. Its ApplicationException is
                        // not a WebException, so nothing is written to the error file.
                        default:
                            {
                                string message = string.Format("Request failed. Received HTTP {0}: {1}",
                                    response.StatusCode, response.StatusDescription);
                                throw new ApplicationException(message);
                            }
                    }
                    
                    return RemoveInvalidXmlChars(responseValue);

                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Returns true only when the file holds a parseable 401 timestamp under 24 hours old and
        /// an attempt count of 1 or more. A missing file, an empty or unparseable timestamp, or an
        /// empty count lets the call through.
        /// </summary>
        private static bool CheckUserExceededIncorrectAttemptsCount()
        {
            //Check if RestErrorFile file exists or not,retry and fetch if a second attempt is required.
            if (!File.Exists(RestErrorFile))
            {
                return false;
            }
            //ok , now the file exists,but we won't be writing into it if the last incorrect attempt was done more than 24 hours ago, so check that
            string lastUnauthTs = GetRestErrorFileNodeValue("LastUnauthorisedTimestamp");
            //the file exists, but valid LastUnauthorisedTimestamp is not present, so lets try again and get invokeProtocol.
            if (string.IsNullOrEmpty(lastUnauthTs))
            {
                return false;
            }
            //the file exits , and the LastUnauthorisedTimestamp is present, so, lets check if its valid, and last 401 was recorded more than 24 hrs ago.
            DateTime parsedTimestamp;
            // Timestamps are written with DateTime.Now.ToString() in the current culture and read
            // back with DateTime.TryParse. A value the current culture cannot parse lets the call
            // through.
            if (DateTime.TryParse(lastUnauthTs, out parsedTimestamp))
            {
                // If more than 24 hours have passed, the count and timestamp are cleared and the
                // call goes ahead; exactly 24 hours still refuses. A 401 at 09:00 blocks calls
                // until just after 09:00 the next day.
                if ((DateTime.Now - parsedTimestamp).TotalHours > 24)
                {
                    //UnauthorisedAttempts node in SupportAssist_RestError.xml is reset after 24 hrs
                    AddToRestErrorNode("UnauthorsiedAttempts", string.Empty);
                    AddToRestErrorNode("LastUnauthorisedTimestamp", string.Empty);
                    return false;
                }
            }
            //LastUnauthorisedTimestamp is present ,but isn't parseable, so lets get protocol and invoke rest
            else
            {
                return false;
            }
            //ok,here the last 401 was recorded less than 24 hrs ago, now check if the user has already attempted again after previous 401
            string attempts = GetRestErrorFileNodeValue("UnauthorsiedAttempts");
            //attempts node is empty , so user hasn't tried more than once after 401, so,lets get the protocol and invoke rest
            if (string.IsNullOrEmpty(attempts))
            {
                return false;
            }
            // A non-numeric count throws FormatException, which MakeWebRequest logs and rethrows.
            int attemptsCount = Convert.ToInt32(attempts);
            //attempts count is less than 1, so the user hasn't tried after previous 401, so,lets get the protocol and invoke rest
            if (attemptsCount <= 0)
            {
                return false;
            }//here lies the case where there was a 401, and user has already reinvoked again with wrong credentials, so, we don't get protocol
            return true;
        }

        /// <summary>
        /// Creates a sample format of RestError.xml file
        /// </summary>
        private static void CreateRestErrorFile()
        {
            // Close ends the open RestErrors element, leaving an empty root that is reloaded and
            // given all seven child nodes, each empty. Failures are swallowed, and the following
            // AddToRestErrorNode then fails on the file. An existing file with missing nodes is
            // never rebuilt, because callers check File.Exists first.
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlTextWriter writer = new XmlTextWriter(RestErrorFile, Encoding.UTF8);
                writer.Formatting = Formatting.Indented;
                writer.WriteProcessingInstruction("xml", "version='1.0' encoding='UTF-8'");
                writer.WriteStartElement("RestErrors");
                writer.Close();
                doc.Load(RestErrorFile);
                XmlNode root = doc.DocumentElement;

                XmlElement UnauthorsiedAttempts = doc.CreateElement("UnauthorsiedAttempts");
                XmlElement LastUnauthorisedTimestamp = doc.CreateElement("LastUnauthorisedTimestamp");
                XmlElement UnauthorisedError = doc.CreateElement("UnauthorisedError");
                XmlElement UnauthorisedErrorNotificationTimestamp = doc.CreateElement("UnauthorisedErrorNotificationTimestamp");
                XmlElement OtherRestError = doc.CreateElement("OtherRestError");
                XmlElement OtherRestErrorTimestamp = doc.CreateElement("OtherRestErrorTimestamp");
                XmlElement OtherRestErrorNotificationTimestamp = doc.CreateElement("OtherRestErrorNotificationTimestamp");

                root.AppendChild(UnauthorsiedAttempts);
                UnauthorsiedAttempts.InnerText = string.Empty;
                root.AppendChild(LastUnauthorisedTimestamp);
                LastUnauthorisedTimestamp.InnerText = string.Empty;
                root.AppendChild(UnauthorisedError);
                UnauthorisedError.InnerText = string.Empty;
                root.AppendChild(UnauthorisedErrorNotificationTimestamp);
                UnauthorisedErrorNotificationTimestamp.InnerText = string.Empty;
                root.AppendChild(OtherRestError);
                OtherRestError.InnerText = string.Empty;
                root.AppendChild(OtherRestErrorTimestamp);
                OtherRestErrorTimestamp.InnerText = string.Empty;
                root.AppendChild(OtherRestErrorNotificationTimestamp);
                OtherRestErrorNotificationTimestamp.InnerText = string.Empty;
                doc.Save(RestErrorFile);
            }
            catch (Exception)
            {
                //do nothing.
            }
        }

        /// <summary>
        /// The file must exist and contain the node, or this throws. Empty text gives null;
        /// otherwise trailing newlines and surrounding whitespace are trimmed.
        /// </summary>
        private static string GetRestErrorFileNodeValue(string node)
        {
            XmlDocument doc = new XmlDocument();
            // Reads here take no lock, unlike writes in AddToRestErrorNode.
            doc.Load(RestErrorFile);

            XmlNode nodeValue = doc.SelectSingleNode("/RestErrors/" + node);

            if (string.IsNullOrEmpty(nodeValue.InnerText))
            {
                return null;
            }

            return nodeValue.InnerText.TrimEnd(Environment.NewLine.ToCharArray()).Trim();
        }

        /// <summary>
        /// Writes the value into the given node of the RestError file under a lock.
        /// </summary>
        /// <param name="nodeName"></param>
        /// <param name="nodeValue"></param>
        private static void AddToRestErrorNode(string nodeName, string nodeValue)
        {
            /* a dedicated RestErrorFileLock object is used for the lock so that unrelated threads do not share it */

            lock (RestErrorFileLock)
            {
                // Each write reloads and saves the whole file. The node must already exist, so a
                // fresh file needs CreateRestErrorFile first.
                var doc = new XmlDocument();
                doc.Load(RestErrorFile);
                XmlNode node = doc.SelectSingleNode("/RestErrors/" + nodeName);
                node.InnerText = nodeValue;
                doc.Save(RestErrorFile);
            }
        }

        private static bool CertificateHandler(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // There're no errors with the certificate.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            // A chain error is accepted only where every chain status is NoError; a self-signed
            // certificate whose root the machine does not trust is refused.

            bool isCertificateTrusted = true;
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (var status in chain.ChainStatus)
                    {
                        if (status.Status != X509ChainStatusFlags.NoError)
                        {
                            isCertificateTrusted = false;
                            break;
                        }
                    }
                }
                return isCertificateTrusted;
            }
            else
            {
                // A name mismatch or missing certificate without a chain error is refused.
                return false;
            }
        }

        /// <summary>
        /// Remove invalid characters from XML code - REGEX removes character references that are not valid in XML
        /// </summary>
        /// <param name="xmlString">The REST response XML</param>
        /// <returns>Formated XML string</returns>
        private static string RemoveInvalidXmlChars(string xmlString)
        {
            // Only hexadecimal references of the form "&#x...;" are removed, in any letter case,
            // for example "&#xB;" or "&#xb;". Decimal forms like "&#11;" and raw control
            // characters stay and can still fail the parse.
            string invalidChars = "&#x((10?|[2-F])FFF[EF]|FDD[0-9A-F]|7F|8[0-46-9A-F]9[0-9A-F]);";

            Regex rex = new Regex(invalidChars, RegexOptions.IgnoreCase);

            if (rex.IsMatch(xmlString))
                xmlString = rex.Replace(xmlString, string.Empty);

            invalidChars = "&#x((10?|[2-F])FFF[EF]|FDD[0-9A-F]|[19][0-9A-F]|7F|8[0-46-9A-F]|0?[1-8BCEF]);";
            rex = new Regex(invalidChars, RegexOptions.IgnoreCase);

            if (rex.IsMatch(xmlString))
                xmlString = rex.Replace(xmlString, string.Empty);
            return xmlString;           
        }

        private static bool IsRestResponseWellFormed(string response)
        {
            try
            {
                // Any parse failure, including an empty response, returns false instead of
                // throwing.
                XDocument.Parse(response);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
