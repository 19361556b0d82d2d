/*
 * Reads a list of endpoint URLs from endpoints.txt in the working directory and sends a GET
 * request to each line that contains the winatp prefix, printing the certificate issuer and
 * response body, or detailed WebException data on failure. Before the loop, Main asks
 * GetMMAproxyUrl for a proxy through COM, and a non-empty result is applied to every request. TLS
 * 1.2 is forced before each request, and if it cannot be set, testing stops entirely. Failures in
 * one URL are reported and skipped, while errors outside the per-URL handlers end the process with
 * exit code 10.
 */
using System;
using System.Net;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using AgentConfigManagerLib;

namespace Webrequest.System.Net
{
    public class WebRequestGetExample
    {
        /// <summary>
        /// Handles three levels of failure: the per-request catches continue with the next line,
        /// the TLS catch leaves the loop, and the outer catch handles a missing file or other
        /// unexpected errors.
        /// </summary>
        public static void Main()
        {
            try
            {
                var lines = File.ReadAllLines("endpoints.txt");
                Console.WriteLine("###################### Validation of MDE GateWays #################");

                // A null or empty result means requests use the default proxy of WebRequest.
                string proxy = GetMMAproxyUrl();
                if (!String.IsNullOrEmpty(proxy))
                {
                    Console.WriteLine("Using OMS proxy " + proxy);
                }

                foreach (string line in lines)
                {
                    // Lines without this substring are skipped without output.
                    if (line.Contains("https://winatp"))
                    {
                        string test = "Test URL" + line + " : ";
                        try
                        {
                            // This is set once per tested line, before the request is created, so
                            // every request negotiates TLS 1.2.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        }
                        catch (Exception excep)
                        {
                            Console.WriteLine(excep.Message);
                            Console.WriteLine("Environment is not supported, MDE requires TLS 1.2 support in .NET framework 3.5.1." +
                                "You should install the following updates:" + Environment.NewLine +
                                "* KB3154518 - Support for TLS System Default Versions included in the.NET Framework 3.5.1 on Windows 7 SP1 and Server 2008 R2 SP1" + Environment.NewLine +
                                "* .NET framework 4.0 or later.");
                            // This leaves the foreach, so no further URLs are tested and only the
                            // closing banner follows.
                            break;
                        }

                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create( line);
                        // Passes the credentials of the current process user to the request.
                        request.Credentials = CredentialCache.DefaultCredentials;
                        if (!String.IsNullOrEmpty(proxy))
                        {
                            request.Proxy = new WebProxy(proxy);
                        }

                        try
                        {
                            // A non-success HTTP status throws WebException here and is handled by
                            // the first catch.
                            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                            // If the issuer has no "CN=" part, indexing [1] throws, and the
                            // general catch below prints the message and moves to the next line.
                            string issuer = request.ServicePoint.Certificate.Issuer.Split(new string[] { "CN=" }, StringSplitOptions.None)[1];
                            // Example: an issuer "CN=Some CA, O=Org" splits on "CN=" into "Some
                            // CA, O=Org", and splitting that on "," leaves "Some CA".
                            test = test + "Certificate Issuer is " + issuer.Split(new string[] { "," }, StringSplitOptions.None)[0] + " : ";

                            Stream dataStream = response.GetResponseStream();
                            StreamReader reader = new StreamReader(dataStream);
                            string responseFromServer = reader.ReadToEnd();

                            if (issuer.Split(new string[] { "," }, StringSplitOptions.None)[0].Contains("Microsoft"))
                            {
                                test = test + "Test result is " + responseFromServer + Environment.NewLine;
                                Console.WriteLine(test);
                            }
                            else
                            {
                                test = test + "Test result is " + responseFromServer + Environment.NewLine;
                                Console.WriteLine(test);
                            }
                            // The reader, stream and response are closed in this order only on the
                            // success path.
                            reader.Close();
                            dataStream.Close();
                            response.Close();

                        }
                        catch (WebException we)
                        {
                            Console.WriteLine("#################################################################");
                            Console.WriteLine("\n Test for URL " + line + " is failed ,Error Message : " + we.Message);

                            Console.WriteLine("Hresult: " + we.HResult.ToString());
                            Console.WriteLine("InnerException: " + we.InnerException?.ToString());
                            // Prints the type names of the Data collections rather than their
                            // contents.
                            Console.WriteLine("Data : " + we.Data.Values?.ToString());
                            Console.WriteLine("Data : " + we.Data?.ToString());
                            Console.WriteLine("Secure channel:" + WebExceptionStatus.SecureChannelFailure.ToString());
                            Console.WriteLine("status:" + we.Status.ToString());
                            // Response is present only when the server answered, for example with
                            // an error status; connection or TLS failures leave it null.
                            if (we.Response != null)
                            {
                                Console.WriteLine("Response:" + we.Response.Headers?.ToString());
                                if (we.Response.Headers.Count > 0)
                                {
                                    Console.WriteLine("  Extra details:");
                                    foreach (global::System.Collections.DictionaryEntry entry in we.Response.Headers.OfType<global::System.Collections.DictionaryEntry>())
                                        Console.WriteLine("    Key: {0,-20}      Value: {1}", "'" + entry.Key.ToString() + "'", entry.Value);

                                    // Prints every header entry that is not a DictionaryEntry with
                                    // its type name, so each entry is printed by exactly one of
                                    // these two loops.
                                    foreach (object entry in we.Response.Headers.Cast<object>().Where(el => !(el is global::System.Collections.DictionaryEntry)))
                                        Console.WriteLine(String.Format("not recognized {0} = {1}", entry.GetType().Name, entry));
                                }
                            }
                            // For a TLS handshake failure, the status description is printed only
                            // if the response is an HttpWebResponse; otherwise null is formatted.
                            if (we.Status == WebExceptionStatus.SecureChannelFailure)
                            {
                                Console.WriteLine(we.Status);
                                Console.WriteLine("Status Description SSL: {0}", (we.Response as HttpWebResponse)?.StatusDescription);
                            }
                            Console.WriteLine("\n#################################################################");
                            continue;
                        }
                        catch (Exception genex)
                        {
                            Console.WriteLine(genex.Message);
                            // Other exceptions, such as a parsing error in the issuer, are
                            // reported by message only.
                            continue;
                        }
                    }
                }
                Console.WriteLine("#################################################################");
            }
            catch (Exception e1)
            {
                Console.WriteLine(e1.Message);
                Console.WriteLine("Please validate that the file endpoints.txt exist in same folder");
                // Exit code 10 signals to callers that the run could not proceed.
                Environment.Exit(10);
            }
        }

        #region MMA Proxy Settings

        /// <summary>
        /// Read MMA (Operation Management Suite MMA agent) proxy url. It may be configured using cscript
        ///   cd /d "%ProgramFiles%\Microsoft Monitoring Agent\Agent"  || cd /d "%ProgramFiles(x86)%\Microsoft Monitoring Agent\Agent"
        ///   cscript AgentConfigManager.wsf  -setProxyUrl <urlstring>
        /// </summary>
        /// <returns>OMS proxy url</returns>
        private static string GetMMAproxyUrl()
        {
            try
            {
                // Resolves the COM class by its CLSID, then creates an instance and reads its
                // proxyUrl property.
                Type msConfigType = Type.GetTypeFromCLSID(new Guid("7B250F68-BA8C-4353-BC72-8D41A0D4C2C0"));
                ManagementServiceConfiguration msConfig = (ManagementServiceConfiguration)Activator.CreateInstance(msConfigType);
                return msConfig.proxyUrl;
            }
            catch (COMException)
            {
                // A COMException, for example when the class is not registered, yields null, which
                // Main treats as no proxy; other exceptions reach Main's outer catch.
                return null;
            }
        }
        #endregion
    }
}
