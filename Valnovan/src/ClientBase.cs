using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

using HttpUtility = System.Web.HttpUtility;

namespace Valnovan
{
public abstract class ClientBase<ConfigType> : IDisposable where ConfigType : ClientBaseConfiguration
{

    ~ClientBase() {
        // Clean up whatever Dispose() cleans up.

        Dispose(false);

        // The runtime called the destructor; there is no need to do so.

        GC.SuppressFinalize(this);
    }

    public virtual void Dispose() {
        Dispose(true);
    }

    protected virtual void Dispose(bool calledFromDispose) {
        // Free any unmanaged resources.  Free managed resources if calledFromDispose
        configuration = null;

        if (cancellationEvent != null) {
            cancellationEvent.Dispose();
            cancellationEvent = null;
        }
    }

    public ConfigType configuration { private set; get; }
    public bool lastCallCancelled { get; set; }
    public IPAddress clientIpAddress { private set; get; }

    /// <summary>
    /// Masks parameters that contain sensitive information but are not part of the request body
    /// proper.
    /// </summary>
    /// <param name="rawParams">The raw parameter string</param>
    /// <returns>The masked parameter string</returns>
    private string MaskSensitiveParams(string rawParams)
    {
        string[] paramArray = rawParams.Split('&');
        for (int i = 0; i < paramArray.Length; ++i)
        {
            string[] paramEntry = paramArray[i].Split('=');
            if (paramEntry.Length == 2 &&
                SensitiveParams.Contains(paramEntry[0]))
            {
                paramArray[i] = paramEntry[0] + "=****";
            }
        }
        return String.Join("&", paramArray);
    }

    // List of parameters that are not part of request body, but which also should be masked
    // before being written to any logfiles
    private static readonly List<string> SensitiveParams = new List<string> { "passcode" };

    /// <summary>
    /// Initialize a Client object.
    /// </summary>
    /// <param name="newConfig">Configuration (integration key, secret key, host and agent string) for communication with Valnovan authentication servers</param>
    protected void ClientBaseInitialize(ConfigType newConfig) {
        if (newConfig == null)
            throw new ArgumentNullException("newConfig");
        if (String.IsNullOrEmpty(newConfig.host))
            throw new ArgumentException("Invalid configuration parameter", "newConfig.host");
        if (String.IsNullOrEmpty(newConfig.agentString))
            throw new ArgumentException("Invalid configuration parameter", "newConfig.agentString");
        if (String.IsNullOrEmpty(newConfig.iKey))
            throw new ArgumentException("Invalid configuration parameter", "newConfig.iKey");
        if (String.IsNullOrEmpty(newConfig.sKey))
            throw new ArgumentException("Invalid configuration parameter", "newConfig.sKey");

        if (configuration != null)
            throw new InvalidOperationException("Initialize already called");

        configuration = (ConfigType)(newConfig.Clone());
        configuration.readOnly = true;
    }


    /// <summary>
    /// Call a Valnovan web API endpoint, parse the results, and return the response result type back to a caller
    /// of this method.
    /// </summary>
    /// <typeparam name="ResultType">The return type is the result type parsed from the endpoint's response.</typeparam>
    /// <param name="endpointPath">The request path the Valnovan service will serve the response from.</param>
    /// <param name="webMethod">GET or POST to the target endpoint</param>
    /// <param name="cancelled">An output variable indicating whether the endpoint was successfully
    /// called (only applies if ResultType is 'bool')</param>
    /// <param name="parameters">A Dictionary<string,string> containing the parameters to send to the
    /// server</param>
    /// <param name="secureCall">Whether the request will be signed.</param>
    /// <param name="timeoutOverride">If provided, the timeout (in milliseconds) for the request (overriding the ClientBase total timeout)</param>
    /// <returns>The return type is the result type parsed from the endpoint's response.</returns>
    protected ResultType CallValnovanEndpoint<ResultType>(string endpointPath, ValnovanWebMethod webMethod, out bool cancelled, Dictionary<string, string> parameters = null, bool secureCall = true, uint timeoutOverride=NoTimeoutOverride) {
        DataContractJsonSerializer responseParser;
        ValnovanResult<ResultType> methodResult = null;
        Stream responseStream = null;

        // assume no cancel for now
        lastCallCancelled = false;
        try {
            // now issue a request and wait for results
            using (CallValnovanEndpoint(endpointPath, webMethod, parameters, secureCall, timeoutOverride, out cancelled, out responseStream)) {
                using (responseStream) {
                    // see if the call completed with success (and we didn't cancel)
                    if (!cancelled) {
                        using (Stream unicodeResponseStream = ConvertUtf8ResponseStreamToUnicode(responseStream)) {
                            if (unicodeResponseStream.Length > 0) {
                                StreamReader reader = new StreamReader(unicodeResponseStream, Encoding.Unicode);
                                ValnovanUtil.Logger.globalLogger.WriteLine("Raw response received:  {0}", reader.ReadToEnd());
                                unicodeResponseStream.Seek(0, SeekOrigin.Begin);
                            } else
                                ValnovanUtil.Logger.globalLogger.WriteLine("No response data received");

                            string transport = (configuration.connectViaHttp) ? Uri.UriSchemeHttp : Uri.UriSchemeHttps;
                            responseParser = new DataContractJsonSerializer(typeof(ValnovanResult<ResultType>));

                            Exception deserializationFailed = ValnovanUtil.DoNothrow(() => {
                                methodResult = (ValnovanResult<ResultType>)responseParser.ReadObject(unicodeResponseStream);
                            });
                            // check the response to see if the method worked
                            if (methodResult != null && methodResult.methodSucceeded.Equals("ok", StringComparison.InvariantCultureIgnoreCase))
                                return methodResult.methodResult;
                            else if (methodResult != null && !methodResult.methodSucceeded.Equals("ok", StringComparison.InvariantCultureIgnoreCase)) {
                                UriBuilder endpointCalled = new UriBuilder(transport, configuration.host, configuration.connectViaPort, endpointPath);
                                throw new ValnovanMethodFailedException(methodResult.methodFailureCode, methodResult.methodFailureMessage, methodResult.methodFailureDetailString, endpointCalled.Uri);
                            }


                            // handle the case where the HTTP request did not return an OK, or we failed to parse the response data.
                            // this is a failure, but we may be able to figure out what error it was...
                            UriBuilder endpointUri = new UriBuilder(transport, configuration.host, configuration.connectViaPort, endpointPath);
                            ValnovanMethodFailedException valnovanException = TranslateResponseToValnovanException(unicodeResponseStream, endpointUri.Uri, true); // alreadyUnicode = true
                            if (valnovanException != null) {
                                ValnovanUtil.RethrowExceptionSameStackTrace(valnovanException);
                            } else if (deserializationFailed != null) {
                                ValnovanUtil.RethrowExceptionSameStackTrace(deserializationFailed);
                            } else {
                                throw new Exception(String.Format("Unexpected deserialization error processing endpoint {0} with response {1}", endpointUri, ConvertUtf8ResponseStreamToString(unicodeResponseStream)));
                            }
                        }
                    }
                }
            }
        } finally {
            // need to reset our cancel event, because EventWaitHandle objects can stay signaled even across a Reset() call
            cancellationEvent.Reset();
        }

        // cancelled, but they asked for a result type anyway
        return default(ResultType);
    }

    // The default raw type of the ValnovanResult response type is generic, and the HttpWebResponseStream from the request
    // is still live and must be kept live during the parsing, so this is a nongeneric version of the parser that takes a raw serializer and
    // response stream
    protected void ThrowErrorResponse(HttpWebResponse errorResponse, string endpointPath, System.Exception secondBestException = null) {
        // needed for the URI to include as part of the exception
        Uri endpointUri = new Uri(String.Format("https://{0}{1}", configuration.host, endpointPath));
        ValnovanMethodFailedException translatedDelegateException = TranslateResponseToValnovanException(errorResponse.GetResponseStream(), endpointUri, false); // alreadyUnicode = false

        if (translatedDelegateException != null) {
            ValnovanUtil.RethrowExceptionSameStackTrace(translatedDelegateException);
        } else if (secondBestException != null) {
            ValnovanUtil.RethrowExceptionSameStackTrace(secondBestException);
        } else {
            throw new Exception(String.Format("Unexpected deserialization error processing endpoint {0} with response {1}", endpointUri, ConvertUtf8ResponseStreamToString(errorResponse.GetResponseStream())));
        }
    }


    /// <summary>
    /// Similar to CallValnovanEndpoint<> above, but in cases where the caller does not care about cancellation behaviour
    /// </summary>
    /// <typeparam name="ResultType">The type returned from the endpoint</typeparam>
    /// <param name="endpointPath">The path to the endpoint request</param>
    /// <param name="webMethod">The request method</param>
    /// <param name="parameters">Any parameters to pass to the request</param>
    /// <param name="secureCall">Whether this is a secure call</param>
    /// <returns>The deserialized return data of type ResultType</returns>
    protected ResultType CallValnovanEndpoint<ResultType>(string endpointPath, ValnovanWebMethod webMethod, Dictionary<string, string> parameters = null, bool secureCall = true) {
        // no cancel
        bool cancelled = false;
        return CallValnovanEndpoint<ResultType>(endpointPath, webMethod, out cancelled, parameters, secureCall, NoTimeoutOverride);
    }


    protected ResultType CallValnovanEndpoint<ResultType>(string endpointPath, ValnovanWebMethod webMethod, Dictionary<string, string> parameters, bool secureCall,
                                                     uint timeoutOverride) {
        // no cancel
        bool cancelled = false;
        return CallValnovanEndpoint<ResultType>(endpointPath, webMethod, out cancelled, parameters, secureCall, timeoutOverride);
    }


    /// <summary>
    /// Lowest-level method for initiating call to Valnovan endpoint
    /// </summary>
    /// <param name="endpointPath">The request path the Valnovan service will serve the response from.</param>
    /// <param name="webMethod">GET or POST to target endpoint</param>
    /// <param name="parameters">A Dictionary<string,string> containing the parameters to send to the
    /// server.</param>
    /// <param name="secureCall">Whether the request will be signed.</param>
    /// <param name="timeoutOverride">If provided, the timeout (in milliseconds) for the request (overriding the ClientBase total timeout)</param>
    /// <param name="cancelled">Output variable indicating whether request was cancelled or not</param>
    /// <param name="responseStream">The HttpWebRequest response stream.</param>
    /// <returns>The response for the request, if available</returns>
    protected HttpWebResponse CallValnovanEndpoint(string endpointPath, ValnovanWebMethod webMethod, Dictionary<string, string> parameters, bool secureCall,
                                              uint timeoutOverride, out bool cancelled, out Stream responseStream) {
        string webMethodString = null;
        string transport = Uri.UriSchemeHttps;  // default to "https"
        Uri endpointUri = null;

        string dateString = null;
        string parameterString = "";
        string paramListString = null;
        string authstring = null;
        byte[] parameterBytes = null;

        HttpWebRequest serverRequest = null;
        AsynchronousRequestReader requestReader = null;

        uint responseTimeout = configuration.totalTimeout;
        ValnovanMethodFailedException ourEx = null;
        AsynchronousRequestReader.WaitCompleteReason waitReason = AsynchronousRequestReader.WaitCompleteReason.Cancelled;

        if (String.IsNullOrEmpty(endpointPath))
            throw new ArgumentNullException("endpointName");

        // assume no stream back and no cancels
        responseStream = null;
        cancelled = false;

        // now is the time to sign our request
        DateTime utcNow = DateTime.UtcNow;
        utcNow = utcNow.Subtract(valnovanTimeOffset);
        dateString = DateToRFC822(utcNow);

        // if we have parameters, take a pass and encode them correctly into our request string
        if (parameters != null) {
            parameterString = SerializeParameters(parameters);
            paramListString = "?" + parameterString;
        }

        // only https is supported
        if (configuration.connectViaHttp)
            throw new NotSupportedException("Connecting via HTTP is not supported");

        // build our web request
        switch (webMethod) {
        case ValnovanWebMethod.Get:
            webMethodString = "GET";
            endpointUri = new UriBuilder(transport, configuration.host, configuration.connectViaPort, endpointPath, paramListString).Uri;
            break;
        case ValnovanWebMethod.Post:
            webMethodString = "POST";
            endpointUri = new UriBuilder(transport, configuration.host, configuration.connectViaPort, endpointPath).Uri;
            parameterBytes = Encoding.UTF8.GetBytes(parameterString);
            break;
        }

        // calculate the signature needed for the request
        if (secureCall)
            authstring = GetValnovanMethodInvocationSecuritySignature(webMethodString, endpointPath, parameterString, utcNow);

        // Logging time
        if (parameters != null && parameters.Count > 0) {
            ValnovanUtil.Logger.globalLogger.WriteLine("Calling {0} {1} with {2} parameters", endpointUri, webMethodString, parameters.Count);
            string rawParamString = MaskSensitiveParams(parameterString);
            foreach (var pair in parameters) {
                if (SensitiveParams.Contains(pair.Key)) {
                    ValnovanUtil.Logger.globalLogger.WriteLine("    {0}=****", pair.Key);
                } else {
                    ValnovanUtil.Logger.globalLogger.WriteLine("    {0}={1}", pair.Key, pair.Value);
                }
            }
            ValnovanUtil.Logger.globalLogger.WriteLine("    Raw parameter payload:  {0}", rawParamString);
            if (secureCall) {
                ValnovanUtil.Logger.globalLogger.WriteLine("    Signature {0}", "****");
            } else {
                ValnovanUtil.Logger.globalLogger.WriteLine("    (No signature)");
            }
        } else if (secureCall) {
            ValnovanUtil.Logger.globalLogger.WriteLine("Calling {0} {1} with no parameters, signature {2}", endpointUri, webMethodString, "****");
        } else {
            ValnovanUtil.Logger.globalLogger.WriteLine("Calling {0} {1} with no parameters (no signature)", endpointUri, webMethodString);
        }


        // send request
        serverRequest = (HttpWebRequest)WebRequest.Create(endpointUri);
        serverRequest.Accept = ContentTypeJson;
        serverRequest.Method = webMethodString;
        if (webMethod != ValnovanWebMethod.Get)
            serverRequest.ContentType = ContentTypeFormUrlEncoded;
        
        serverRequest.Date = utcNow;
        serverRequest.ImpersonationLevel = System.Security.Principal.TokenImpersonationLevel.None; // this removes ms named pipe buffer overflow vulnerability
        // clamp our timeout, readwritetimeout, agent string
        if (timeoutOverride == NoTimeoutOverride) {
            serverRequest.Timeout = (int)(configuration.totalTimeout);
        } else {
            serverRequest.Timeout = (int)(timeoutOverride);
        }
        serverRequest.ProtocolVersion = HttpVersion.Version11;
        if (timeoutOverride == NoTimeoutOverride) {
            serverRequest.ReadWriteTimeout = (int)(configuration.readWriteTimeout);
        } else {
            serverRequest.ReadWriteTimeout = (int)(timeoutOverride);
        }
        serverRequest.UserAgent = configuration.agentString;
        serverRequest.CookieContainer = new CookieContainer();
        serverRequest.Headers.Add(ValnovanDateHeaderName, dateString);

        if ((configuration.httpProxyHost != null) && (configuration.httpProxyHost != "")) {
            serverRequest.Proxy = new WebProxy(configuration.httpProxyHost, configuration.httpProxyPort);
        } else if (ValnovanUtil.Net.HasProxyServer(serverRequest) == false) {
            serverRequest.Proxy = ValnovanUtil.Net.GetWinhttpProxy();
        }

        ValnovanUtil.Logger.globalLogger.LogProxyInfo(serverRequest.Proxy, null);

        if (secureCall) {
            serverRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + authstring);
        } else {
            serverRequest.AuthenticationLevel = AuthenticationLevel.None;
        }
        if (serverRequest.ServicePoint.ConnectionLimit < configuration.connectionLimit)
            serverRequest.ServicePoint.ConnectionLimit = (int)configuration.connectionLimit;
        serverRequest.ServicePoint.UseNagleAlgorithm = configuration.useNagle;


        // Gymnastics here to make sure our protocol security level is what we want when the request works its way
        // into HttpWebRequest.ConnectCallback (code kept here for readability) to finalize the request.  In a
        // multithreaded environment, if the "correct" (according to company policy) security protocols don't make it
        // there (it's a static setting, belonging to classwide, not specific to a single request), the security level
        // would otherwise revert to "the second best we can do", which is likely SSL3.
        SecurityProtocolType originalProtocol = ServicePointManager.SecurityProtocol;
        if (configuration.permitSsl3) {
            if (!ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3))
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3;
        } else if (ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3)) {
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
        }
        if (configuration.permitTls10) {
            if (!ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls))
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls;
        } else if (ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls)) {
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Tls;
        }
        if (ValnovanUtil.Net.supportsTls11) {
            if (configuration.permitTls11) {
                if (!ServicePointManager.SecurityProtocol.HasFlag(ValnovanUtil.Net.tls11Flag))
                    ServicePointManager.SecurityProtocol |= ValnovanUtil.Net.tls11Flag;
            } else if (ServicePointManager.SecurityProtocol.HasFlag(ValnovanUtil.Net.tls11Flag)) {
                ServicePointManager.SecurityProtocol &= ~ValnovanUtil.Net.tls11Flag;
            }
        }
        if (ValnovanUtil.Net.supportsTls12) {
            if (configuration.permitTls12) {
                if (!ServicePointManager.SecurityProtocol.HasFlag(ValnovanUtil.Net.tls12Flag))
                    ServicePointManager.SecurityProtocol |= ValnovanUtil.Net.tls12Flag;
            } else if (ServicePointManager.SecurityProtocol.HasFlag(ValnovanUtil.Net.tls12Flag)) {
                ServicePointManager.SecurityProtocol &= ~ValnovanUtil.Net.tls12Flag;
            }
        }

        cancelled = cancellationEvent.WaitOne(0);
        // start reading it back from the stream
        if (!cancelled) {
            requestReader = new AsynchronousRequestReader(
                serverRequest,
                4096,
                parameterBytes,
                cancellationEvent,
                originalProtocol,
                clientIpAddress == null
            );
            // Mono's HttpWebRequest resumes its own awaits on the caller's SynchronizationContext, which a UI thread
            // waiting below never runs: start the request without one.
            SynchronizationContext callerContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            requestReader.StartRequest();
            SynchronizationContext.SetSynchronizationContext(callerContext);

            if (timeoutOverride != NoTimeoutOverride) {
                responseTimeout = timeoutOverride;
            }
            waitReason = requestReader.WaitForCompletion((int)responseTimeout);
            // Mono, unlike .NET Framework, also applies serverRequest.Timeout to this asynchronous request: the same timeout.
            if (requestReader.failureException is WebException && ((WebException)requestReader.failureException).Status == WebExceptionStatus.Timeout) {
                waitReason = AsynchronousRequestReader.WaitCompleteReason.TimeOut;
            }
        }

        if (waitReason == AsynchronousRequestReader.WaitCompleteReason.RequestDone) {
            if (clientIpAddress == null) {
                clientIpAddress = requestReader.clientIpAddress;
            }

            if (requestReader.serverResponse != null)
                requestReader.serverResponse.Close();

            if (requestReader.failureException == null) {  // Request was fulfilled
                if (requestReader.responseAccumulator.Position != 0)
                    requestReader.responseAccumulator.Seek(0, SeekOrigin.Begin);

                responseStream = requestReader.responseAccumulator;
                return requestReader.serverResponse;
            }

            Stream curResponseStream = requestReader.responseAccumulator;
            if (requestReader.responseAccumulator.Length == 0 && requestReader.failureException is WebException) {
                WebException webEx = requestReader.failureException as WebException;
                if (webEx.Response != null) {
                    responseStream = webEx.Response.GetResponseStream();
                    return (HttpWebResponse)webEx.Response;
                }
            }

            ourEx = TranslateResponseToValnovanException(curResponseStream, endpointUri);
            if (ourEx != null) {
                throw new ValnovanMethodFailedException(ourEx);
            } else {
                ValnovanUtil.RethrowExceptionSameStackTrace(requestReader.failureException);
                return null;
            }
        } else if (waitReason == AsynchronousRequestReader.WaitCompleteReason.Cancelled) {
            lastCallCancelled = true;
            serverRequest.Abort();
            if (requestReader != null && requestReader.serverResponse != null)
                requestReader.serverResponse.Close();

            cancelled = true;
            return null;
        } else if (requestReader.serverResponse != null) {
            requestReader.serverResponse.Close();
        }
        serverRequest.Abort();

        throw new TimeoutException("Timeout waiting for HttpWebRequest to complete");
    }


    protected Stream ConvertUtf8ResponseStreamToUnicode(Stream serverResponseStream) {
        string responseBodyString = null;
        Encoding utf8Encoder = Encoding.GetEncoding(Encoding.UTF8.WebName);

        if (serverResponseStream.CanSeek && serverResponseStream.Position != 0)
            serverResponseStream.Seek(0, SeekOrigin.Begin);

        using (var responseReader = new StreamReader(serverResponseStream, utf8Encoder)) {
            responseBodyString = responseReader.ReadToEnd(); // first, read the stream into a string so that we can dump it to the log if needed

        }
        MemoryStream responseStream = new MemoryStream();

        // now, re-encode the byte stream as Unicode by _writing_ it ...
        byte[] buffer = Encoding.Unicode.GetBytes(responseBodyString);
        responseStream.Write(buffer, 0, buffer.Length);


        // ...and then moving the stream cursor back to the beginning (so that the data can be read again,
        // but this time it will be read as unicode, which is used for the majority of our codebase)
        responseStream.Position = 0;

        return responseStream;
    }


    protected string ConvertUtf8ResponseStreamToString(Stream serverResponseStream) {
        string responseBodyString = null;
        Encoding utf8Encoder = Encoding.GetEncoding(Encoding.UTF8.WebName);

        if (serverResponseStream.CanSeek && serverResponseStream.Position != 0)
            serverResponseStream.Seek(0, SeekOrigin.Begin);

        using (var responseReader = new StreamReader(serverResponseStream, utf8Encoder)) {
            responseBodyString = responseReader.ReadToEnd(); // first, read the stream into a string so that we can dump it to the log if needed

        }
        return responseBodyString;
    }


    /// <summary>
    /// Returns the security signature (when base64 encoded) for the supplied parameters
    /// </summary>
    /// <param name="webMethod">The web method (typically GET or POST) for the request</param>
    /// <param name="endpointPath">The item_path (e.g. /auth/v2/...)</param>
    /// <param name="serializedParameters">The serialized parameters to the request</param>
    /// <param name="requestDateTime">The date (UTC) of the request</param>
    /// <returns>String containing the hashed, base64-encoded security signature</returns>
    protected string GetValnovanMethodInvocationSecuritySignature(String webMethod, string endpointPath, string serializedParameters, DateTime requestDateTime) {
        string formattedDate = DateToRFC822(requestDateTime);

        string message = formattedDate + "\n" +
                         webMethod.ToUpperInvariant() + "\n" +
                         configuration.host.ToLower() + "\n" +
                         endpointPath + "\n" +
                         serializedParameters;
        string hashedResult = ComputeHash(message);

        return Encode64(configuration.iKey + ":" + hashedResult);
    }

    /// <summary>
    /// Serializes an enumeration of paramName/paramValue tuples into a single string containing all the parameter keys and values, appropriately encoded as UTF-8.
    /// </summary>
    /// <param name="parameters">The parameters to be serialized</param>
    /// <returns>A <code>String</code> containing the original parameters, 
    /// encoded as UTF-8 string values suitable for conversion to a byte array and injection into an <code>HttpWebRequest</code> object</returns>
    protected static string SerializeParameters(Dictionary<string, string> parameters) {
        List<string> encodedPairs = new List<string>();

        if (parameters == null)
            return "";

        foreach (var parameter in parameters) {
            string encodedString = String.Format("{0}={1}", HttpUtility.UrlEncode(parameter.Key), HttpUtility.UrlEncode(parameter.Value));

            // For signature generation.  Some of these will be doubly-escaped,
            // but we will compute the signature against the same string that we post, and Valnovan will do their
            // unique decode/canonicalization of the post data to the same result.  However, we can't include
            // the +'s that Python's urlencode() also escapes (otherwise we will be doubly-escaped), and we can't
            // escape tildes (otherwise they will later be URL-decoded to ~, which evades signature checking
            // because Valnovan's service receives a valid signature but not equal to the text of the actual request).
            encodedString = Regex.Replace(encodedString, "(%[0-9A-Fa-f][0-9A-Fa-f])", (match) => {
                return match.Value.ToUpperInvariant();
            });
            encodedString = Regex.Replace(encodedString, "([!'()*])", (match) => {
                return "%" + Convert.ToByte(match.Value[0]).ToString("X");
            });
            encodedString = encodedString.Replace("%7E", "~");
            encodedString = encodedString.Replace("+", "%20");

            encodedPairs.Add(encodedString);
        }

        // not sure why the request needs be sorted.
        encodedPairs.Sort(StringComparer.Ordinal);

        return string.Join("&", encodedPairs.ToArray());
    }


    /// <summary>
    /// Converts a DateTime object to RFC822 format.
    /// </summary>
    /// <param name="sourceDate">The System.DateTime value that will be converted to RFC822.</param>
    /// <returns>A string containing sourceDate converted to RFC822 format.</returns>
    protected static string DateToRFC822(DateTime sourceDate) {
        // we must 
        // - Explicitly set month to english (current month is dependent on the locale of the computer, which may
        //   produce a month that Valnovan considers to be a different string)
        // - Explicitly calculate our timezone (just the offset) so that our timezone never references our
        //   locale (i.e. we are always +00:00, even if we run in timezone Egypt time)
        string formattedDate = sourceDate.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        int tzOffset = TimeZone.CurrentTimeZone.GetUtcOffset(sourceDate).Hours;
        string tzOffsetSign;
        if (tzOffset < 0) {
            tzOffset *= -1;
            tzOffsetSign = "-";
        } else {
            tzOffsetSign = "+";
        }
        tzOffsetSign += tzOffset.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0');

        return formattedDate + " " + tzOffsetSign.PadRight(5, '0');
    }

    /// <summary>
    /// Determine if enough time has passed to warrant a time synchronization,
    /// and if it has, perform the synchronization by checing the Valnovan service
    /// </summary>
    protected void CheckUpdateServerTime(uint timeoutOverride = NoTimeoutOverride) {
        DateTime localTimeBefore = DateTime.UtcNow;

        DateTime serviceTime = DateTime.MinValue;
        TimeSpan timeDifference;
        Stopwatch sw = new Stopwatch();
        string serviceTimeOffsetSign = "+"; // just for logging
        
        lock (valnovanTimeOffsetLock) {
            // if our time offset update performed within our valid interval, then bail out (we can rely on our existing measurement)
            if (configuration.valnovanTimeOffsetUpdateInterval == TimeSpan.MaxValue)  // means never do checking
                return;

            if (valnovanTimeOffsetInitialized) {
                timeDifference = localTimeBefore.Subtract(valnovanTimeOffsetWhenCalculated);
                if (timeDifference.CompareTo(configuration.valnovanTimeOffsetUpdateInterval) < 0) {
                    // We rely on our existing measurement, but still log a large differential
                    if (valnovanTimeOffsetInitialized && valnovanTimeOffset.TotalSeconds > 30) {
                        ValnovanUtil.Logger.globalLogger.WriteLine("Warning:  client/service time differential of {0} seconds", valnovanTimeOffset.TotalSeconds);
                    }
                    return;
                }
            }

            localTimeBefore = DateTime.UtcNow;

            // Measure the Valnovan service call
            sw.Start();
            serviceTime = GetServiceTimeUtc(timeoutOverride);
            sw.Stop();

            // Compute the service time relative to the local time for logging (i.e. approximately what the local time was at the time of the service request).  Example:
            //    localTimeBefore = 2014-05-05 17:49:25 +00:00
            //    The call to the Valnovan service takes 4715 milliseconds (564 milliseconds to the mid way point)
            //    serviceTime = 2014-05-05 17:18:59 +00:00
            //    localTimeBefore + 564 milliseconds would be approximately 17:18:59 +00:00
            DateTime localTimeBeforePlusValnovanWebRequestTime = serviceTime.Subtract(TimeSpan.FromMilliseconds(sw.ElapsedMilliseconds / 2));
            timeDifference = localTimeBefore.Subtract(localTimeBeforePlusValnovanWebRequestTime);

            if (Math.Abs(timeDifference.TotalHours) <= 12) {
                valnovanTimeOffset = timeDifference;
                valnovanTimeOffsetWhenCalculated = localTimeBefore;
                valnovanTimeOffsetInitialized = true;

                if (valnovanTimeOffset.TotalMilliseconds < 0) {
                    serviceTimeOffsetSign = "-";
                }
                ValnovanUtil.Logger.globalLogger.WriteLine("Client:valnovan time differential is {0}{1} hours {2} minutes {3}.{4:000} seconds", serviceTimeOffsetSign, valnovanTimeOffset.Hours, valnovanTimeOffset.Minutes, valnovanTimeOffset.Seconds, Math.Abs(valnovanTimeOffset.Milliseconds));
                return;
            } else {
                throw new TimeSynchronizationException(localTimeBefore, localTimeBeforePlusValnovanWebRequestTime, serviceTime);
            }
        }
    }

    /// <summary>
    /// Call the Valnovan service's time check method, and determine what time Valnovan considers to be
    /// its correct time when we made our request.
    /// </summary>
    /// <returns>Timestamp of Valnovan's time, when the service was called</returns>
    public DateTime GetServiceTimeUtc(uint timeoutOverride = NoTimeoutOverride) {
        if (configuration == null)
            throw new InvalidOperationException("Object not initialized");

        var methodResult = CallValnovanEndpoint<Authentication.ResultTime>(Authentication.EndpointPath_Ping, ValnovanWebMethod.Get, null, false, timeoutOverride);

        // Preconditions:  We fulfilled the CallValnovanMethod() contract, and we weren't cancelled
        if (methodResult != null)
            return methodResult.utcTime;
        else {
            return DateTime.MinValue;
        }
    }

    // Valnovan returns time readings in both localtime and UTC, using weird weird .NET JSON /Date(...+-xxxx) format
    // so we need the local time to make sure we are operating properly from differently-configured environments
    // (e.g. mine believes it is UTC, but really I'm using UTC-0400)
    protected DateTime GetServiceTime(uint timeoutOverride) {
        if (configuration == null)
            throw new InvalidOperationException("Object not initialized");

        var methodResult = CallValnovanEndpoint<Authentication.ResultTime>(Authentication.EndpointPath_Ping, ValnovanWebMethod.Get, null, false, timeoutOverride);

        // Preconditions:  We fulfilled the CallValnovanMethod() contract, and we weren't cancelled
        if (methodResult != null)
            return methodResult.localTime;
        else {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Invokes Client functions, catches any exception that the code passed to us could throw,
    /// and stores it together with the result and the cancellation state into a single result block
    /// (which allows the caller to rethrow the exception or ignore it, whether or not it was the
    /// work of ClientBase itself or some other library, with the same code).
    /// </summary>
    /// <typeparam name="ApiReturnType">The type returned from valnovanApiCall</typeparam>
    /// <param name="valnovanApiCall">The function to invoke; its exception (if any) or result (if it
    /// returned) is stored in the returned result block.
    /// </param>
    /// <returns>Any result passed back from the valnovanApiCall function</returns>
    internal Result<ApiReturnType> CallValnovanMethodNoThrow<ApiReturnType>(Func<ApiReturnType> valnovanApiCall) {
        Result<ApiReturnType> methodResult = new Result<ApiReturnType>();

        methodResult.error = ValnovanUtil.DoNothrow(() => {
            methodResult.result = valnovanApiCall();
        });
        if (methodResult.error != null)
            ValnovanUtil.Logger.globalLogger.WriteException(methodResult.error);
        methodResult.cancelled = lastCallCancelled;

        return methodResult;
    }

    // Cancel the current call (if any) and don't invoke any callbacks from a currently ongoing
    // CallValnovanMethod call.  Harmless no-op if nothing is in progress.
    public void Cancel() {
        // Signal to anyone currently in the Valnovan callback to cancel gracefully
        cancellationEvent.Set();
    }


    public string GetValnovanUsername(string specifiedUsername, string specifiedDomain) {
        string exactUsername;
        string exactDomain = null;
        string valnovanUsername;
        string valnovanDomain = null;

        ParseExactUsernameDomain(specifiedUsername, specifiedDomain, out exactUsername, out exactDomain);
        if (String.IsNullOrEmpty(exactDomain)) {
            if (configuration.valnovanTranslateMissingDomainToComputerDomain) {
                // In case we didn't get it from the the LOGONUSER parameters, try getting the domain from the machine now
                valnovanDomain = ValnovanUtil.ActiveDirectory.GetMachineDomain();
                ValnovanUtil.Logger.globalLogger.WriteLine("Info:  No domain in logonuser parameters; translating to computer domain {0}", valnovanDomain);
            } else {
                ValnovanUtil.Logger.globalLogger.WriteLine("Info:  No domain in logonuser parameters");
            }
        } else {
            valnovanDomain = exactDomain;
        }

        if (!String.IsNullOrEmpty(valnovanDomain)) {
            if (ValnovanUtil.ActiveDirectory.IsInDomain()) {
                if (configuration.valnovanDomainNameType == ClientBaseConfiguration.ValnovanUsernameDomainNameType.NetBIOS) {
                    string sourceDomain = valnovanDomain;
                    string targetDomain = ValnovanUtil.ActiveDirectory.GetDomainName_Netbios(valnovanDomain);
                    if (!sourceDomain.EqualsNoCase(targetDomain)) {
                        valnovanDomain = targetDomain;
                        ValnovanUtil.Logger.globalLogger.WriteLine("Info:  Translated input domain name {0} to NetBIOS name {1}", sourceDomain, targetDomain);
                    }
                } else if (configuration.valnovanDomainNameType == ClientBaseConfiguration.ValnovanUsernameDomainNameType.DNS) {
                    string sourceDomain = valnovanDomain;
                    string targetDomain = ValnovanUtil.ActiveDirectory.GetDomainName_Dns(valnovanDomain);
                    if (!sourceDomain.EqualsNoCase(targetDomain)) {
                        valnovanDomain = targetDomain;
                        ValnovanUtil.Logger.globalLogger.WriteLine("Info:  Translated input domain name {0} to DNS name {1}", sourceDomain, targetDomain);
                    }
                }
            }
        }

        if (configuration.valnovanUserNameFormat == ClientBaseConfiguration.ValnovanUsernameFormat.UsernameOnly) {
            valnovanUsername = exactUsername;
        } else if (configuration.valnovanUserNameFormat == ClientBaseConfiguration.ValnovanUsernameFormat.SAM) {
            if (valnovanDomain != null && valnovanDomain.Length > 0) {
                valnovanUsername = String.Format("{0}\\{1}", valnovanDomain, exactUsername);
            } else {
                valnovanUsername = exactUsername;
            }
        } else {
            // Format pattern:
            // user_name@netbios_domain
            if (valnovanDomain != null && valnovanDomain.Length > 0) {
                valnovanUsername = String.Format("{0}@{1}", exactUsername, valnovanDomain);
            } else {
                valnovanUsername = exactUsername;
            }
        }

        return valnovanUsername;
    }

    /************
    *  Private *
    ************/

    private object valnovanTimeOffsetLock = new object();

    /// <summary>
    /// Computes the hash of a string using the client's secret key.
    /// Refactored using http://msdn.microsoft.com/en-us/library/system.security.cryptography.hmacsha1.aspx as a guide
    /// </summary>
    /// <param name="data">The data to be hashed</param>
    /// <returns>The hash of data</returns>
    private string ComputeHash(string data) {
        HMACSHA1 myhmacsha1 = new HMACSHA1(Encoding.UTF8.GetBytes(configuration.sKey));
        byte[] byteArray = Encoding.UTF8.GetBytes(data);
        byte[] hash = myhmacsha1.ComputeHash(byteArray);
        return BitConverter.ToString(hash).Replace("-", "").ToLower();
    }

    /// <summary>
    /// Encodes a given string into base64 using UTF8 encodings
    /// </summary>
    /// <param name="plaintext">The string to be encoded</param>
    /// <returns>A base64-encoded version of plaintext; use System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64encoded)) to decode, where base64encoded is the
    /// return value of this method</returns>
    private static string Encode64(string plaintext) {
        byte[] plaintextBytes = System.Text.Encoding.UTF8.GetBytes(plaintext);
        string base64encoded = Convert.ToBase64String(plaintextBytes);
        return base64encoded;
    }

    /// <summary>
    /// Parse a username/domain into a username and domain, where the domain is determined in the following order:
    /// 1) If an explicit domain was supplied, use the explicitly-entered domain
    /// 2) If the username is in the form domainName\userName or userName@domainName (as filled in by Windows when the
    ///    user has typed such a string), use the domain from the username
    /// 3) No domain could be identified; the domain is left empty
    /// </summary>
    /// <param name="logonuserUsername"></param>
    /// <param name="logonuserDomain"></param>
    /// <param name="exactUsername"></param>
    /// <param name="exactDomain"></param>
    public static void ParseExactUsernameDomain(string logonuserUsername, string logonuserDomain, out string exactUsername, out string exactDomain) {
        var backslashIndex = -1;
        var atIndex = -1;
        string domainPart = "";
        exactUsername = "";
        exactDomain = "";

        if (logonuserDomain != null) {
            exactDomain = logonuserDomain;
        }

        if (logonuserUsername != null) {
            backslashIndex = logonuserUsername.IndexOf('\\');
            atIndex = logonuserUsername.IndexOf('@');

            if (atIndex == -1 && backslashIndex != -1) {
                exactUsername = logonuserUsername.Substring(backslashIndex + 1);         // Take text after backslash
                domainPart = logonuserUsername.Substring(0, backslashIndex);             // Take text before backslash
            } else if (atIndex != -1 && backslashIndex == -1) {
                exactUsername = logonuserUsername.Substring(0, atIndex);                 // Take text before @
                domainPart = logonuserUsername.Substring(atIndex + 1);                   // Take text after @
            } else if (atIndex != -1 && backslashIndex != -1) {
                // Handle situation where we have both an @ and a backslash - pick the one that comes first
                if (backslashIndex < atIndex) {
                    exactUsername = logonuserUsername.Substring(backslashIndex + 1);         // Take text after backslash
                    domainPart = logonuserUsername.Substring(0, backslashIndex);             // Take text before backslash
                } else {
                    exactUsername = logonuserUsername.Substring(0, atIndex);                 // Take text before @
                    domainPart = logonuserUsername.Substring(atIndex + 1);                   // Take text after @
                }
            } else {
                // we got a raw username, nothing special
                exactUsername = logonuserUsername;
            }
        }

        // If no domain was supplied, take the one found in the username
        if (exactDomain.Length == 0)
            exactDomain = domainPart;
    }

    private ValnovanMethodFailedException TranslateResponseToValnovanException(Stream serverResponse, Uri endpointCalled, bool alreadyUnicode = false) {
        ValnovanMethodFailedException specificMethodResult = null;
        ValnovanResult tempMethodResult = null;

        // shotgun blast: just catch and continue if we can't parse the JSON from the service.
        try {
            if (serverResponse != null) {
                if (!alreadyUnicode) {
                    // use DataContractJsonSerializer in _raw_ (nongeneric) form to parse our service's status information
                    using (Stream unicodeResponseStream = ConvertUtf8ResponseStreamToUnicode(serverResponse)) {
                        tempMethodResult = (ValnovanResult)(new DataContractJsonSerializer(typeof(ValnovanResult))).ReadObject(unicodeResponseStream);
                    }
                } else {
                    // JSON will always be UTF-8; the preceeding module may translate it to Unicode which trips us up
                    if (serverResponse.CanSeek)
                        serverResponse.Seek(0, SeekOrigin.Begin);

                    // use DataContractJsonSerializer in _raw_ (nongeneric) form to parse our service's status information
                    // (because we can't use the aforementioned generic version until we know what the type is, catch!)
                    tempMethodResult = (ValnovanResult)(new DataContractJsonSerializer(typeof(ValnovanResult))).ReadObject(serverResponse);
                }
            }
        } catch {
        }  // don't care of we can't parse out a JSON response from the server

        // If we parsed out the server's JSON, translate the failure message into our own ValnovanException;
        // we have enough information to go on
        if (tempMethodResult != null) {
            specificMethodResult = new ValnovanMethodFailedException(
                tempMethodResult.methodFailureCode,
                tempMethodResult.methodFailureMessage,
                tempMethodResult.methodFailureDetailString,
                endpointCalled
            );
        }
        return specificMethodResult;
    }


    // Not accessible to any inheriting object
    private static object staticInternalLock = new object();

    internal ClientBase() {
        cancellationEvent = new AutoResetEvent(false);
    }

    /// <summary>
    /// Private class (hidden from all outer classes) to contain everything we need to manage our
    /// asynchronous request.
    /// </summary>
    private class AsynchronousRequestReader
    {
        private ManualResetEvent responseDone { get; set; }

        // some upper-level code wants to see our response and functions (i.e. to
        // recover error code messages)
        public HttpWebRequest serverRequest { get; private set; }
        public HttpWebResponse serverResponse { get; set; }
        public Stream responseAccumulator { get; private set; }
        public Exception failureException { get; set; }

        private byte[] serializedParametersUtf8 { get; set; }
        private byte[] blockReadBuffer { get; set; }
        private SecurityProtocolType originalSecurityProtocols { get; set; }
        private WaitHandle cancellationEvent { get; set; }

        public IPAddress clientIpAddress { get; private set; }
        public bool getClientIpAddress { get; private set; }

        public void StartRequest() {
            try {
                // For POST's, get the request buffer and send it to Valnovan's servers to get the result
                // (At some point maybe we will use a chunked encoding approach; it's supported by Valnovan's
                // servers)
                if (serverRequest.Method.Equals("POST", StringComparison.CurrentCultureIgnoreCase)) {
                    serverRequest.ContentLength = serializedParametersUtf8.Length;
                    serverRequest.BeginGetRequestStream(RequestHandler, null);
                } else if (serverRequest.Method.Equals("GET", StringComparison.CurrentCultureIgnoreCase)) {
                    // GET: No body, so we simply signal our stream (which will then start reading from
                    // ResponseHandler()
                    serverRequest.BeginGetResponse(ResponseHandler, null);
                } else {
                    throw new InvalidOperationException("AsynchronousRequestReader supports only GET or POST requests");
                }
            } catch (Exception e) {
                ValnovanUtil.Logger.globalLogger.WriteException(e);
                failureException = e;
                responseDone.Set();
            }
        }

        public enum WaitCompleteReason { RequestDone, Cancelled, TimeOut }
        public WaitCompleteReason WaitForCompletion(int timeout) {
            List<WaitHandle> waitHandles = new List<WaitHandle>();
            waitHandles.Add(responseDone);
            if (cancellationEvent != null) {
                waitHandles.Add(cancellationEvent);
            }
            var waitResult = WaitHandle.WaitAny(waitHandles.ToArray(), timeout);
            if (waitResult == 0) {
                return WaitCompleteReason.RequestDone;
            } else if (cancellationEvent != null && waitResult == 1) {
                return WaitCompleteReason.Cancelled;
            } else {
                return WaitCompleteReason.TimeOut;
            }
        }


        public AsynchronousRequestReader(HttpWebRequest newServerRequest, int newReadBufferSize, byte[] newSerializedParametersUtf8, WaitHandle newCancellationEvent,
                                         SecurityProtocolType newOriginalSecurityProtocols, bool newGetClientIpAddress) {
            serverRequest = newServerRequest;
            serializedParametersUtf8 = newSerializedParametersUtf8;
            blockReadBuffer = new byte[newReadBufferSize];
            responseAccumulator = new MemoryStream();
            responseDone = new ManualResetEvent(false);
            cancellationEvent = newCancellationEvent;
            originalSecurityProtocols = newOriginalSecurityProtocols;
            getClientIpAddress = newGetClientIpAddress;
        }

        private void RequestHandler(IAsyncResult requestResult) {
            try {
                // stream it back
                serverRequest.EndGetRequestStream(requestResult);

                // restore desired security protocols
                ServicePointManager.SecurityProtocol = originalSecurityProtocols;

                // if our post data is null, ContentLength will be 0
                if (serializedParametersUtf8 != null) {
                    // write our UTF-8 encoded data into the request
                    serverRequest.GetRequestStream().Write(serializedParametersUtf8, 0, serializedParametersUtf8.Length);
                }

                serverRequest.GetRequestStream().Close();

                if (!IsCancelled()) {
                    // now it's time to read the result back.
                    serverRequest.BeginGetResponse(ResponseHandler, null);
                }

            } catch (Exception e) {
                StoreExceptionIfNotCancellation(e);
            }
        }

        private void ResponseHandler(IAsyncResult currResultResponse) {
            try {
                serverResponse = (HttpWebResponse)serverRequest.EndGetResponse(currResultResponse);

                if (getClientIpAddress) {
                    clientIpAddress = serverResponse.GetLocalIpAddress();
                }

                if (ValnovanUtil.Logger.globalLogger.LogLevel <= LogLevel.Information) {
                    if (clientIpAddress == null) {
                        clientIpAddress = serverResponse.GetLocalIpAddress();
                    }
                    string tlsVersionString = "";
                    try {
                        var protocol = serverResponse.GetConnectionProtocol();
                        tlsVersionString = String.Format("{0}", protocol);
                        if (protocol == SecurityProtocolType.Tls)
                            tlsVersionString = "TLS 1.0";
                        if (ValnovanUtil.Net.supportsTls11 && protocol == ValnovanUtil.Net.tls11Flag)
                            tlsVersionString = "TLS 1.1";
                        if (ValnovanUtil.Net.supportsTls12 && protocol == ValnovanUtil.Net.tls12Flag)
                            tlsVersionString = "TLS 1.2";
                    } catch (NullReferenceException) { // Thrown for non-HTTPS connections
                        throw;
                    }
                    ValnovanUtil.Logger.globalLogger.WriteLine("Connected using {0} from {1}", tlsVersionString, clientIpAddress);
                }

                // see if the client wants to stick around
                if (!IsCancelled()) {
                    // and read back the return data right away (with our starting call to BeginRead())
                    Stream receiveStream = serverResponse.GetResponseStream();
                    receiveStream.BeginRead(blockReadBuffer, 0, blockReadBuffer.Length, ResponseDataReadHandler, null);
                }

            } catch (Exception e) {
                StoreExceptionIfNotCancellation(e);
            }
        }

        private void ResponseDataReadHandler(IAsyncResult currRequestResult) {
            try {
                // keep eating the response until we are done receiving it from the server
                Stream receiveStream = serverResponse.GetResponseStream();
                int bytesRead = receiveStream.EndRead(currRequestResult);

                if (bytesRead > 0) {
                    // write to our buffer
                    responseAccumulator.Write(blockReadBuffer, 0, bytesRead);

                    if (!IsCancelled()) {
                        // loop for a few more asynchronous reads
                        receiveStream.BeginRead(blockReadBuffer, 0, blockReadBuffer.Length, ResponseDataReadHandler, null);
                    }
                } else {
                    // we're done; decide if it's success or failure
                    receiveStream.Close();

                    // set our handle so the client knows all the data has been received, it has a chance to finish doing whatever it
                    // added to the request's result object, and the data stream is ready for processing
                    responseDone.Set();
                }
            } catch (Exception e) {
                StoreExceptionIfNotCancellation(e);
            }
        }

        private bool IsCancelled() {
            bool cancelled = false;
            if (cancellationEvent != null) {
                cancelled = cancellationEvent.WaitOne(0);
            }
            return cancelled;
        }

        private void StoreExceptionIfNotCancellation(Exception errorException) {
            WebException actualException = errorException as WebException;
            bool notCancellation = true;
            if (actualException != null) {
                notCancellation = actualException.Status != WebExceptionStatus.RequestCanceled;
            }
            if (notCancellation) {
                failureException = errorException;
            }

            ValnovanUtil.Logger.globalLogger.WriteException(errorException);
            responseDone.Set();
        }
    }

    // Private callback attribute flags to separate out the two external request methods that we support
    [DataContract]
    protected internal enum ValnovanWebMethod {
        [EnumMember]
        Get,
        [EnumMember]
        Post
    }

    // Don't override the connection timeout, just the "total volume" timeout
    protected const string ContentTypeJson = "application/json";
    protected const string ContentTypeJsonUtf8 = "application/json; charset=utf-8";
    protected const string ContentTypeFormUrlEncoded = "application/x-www-form-urlencoded";
    protected const string ValnovanDateHeaderName = "X-Valnovan-Date";
    protected const uint NoTimeoutOverride = UInt32.MaxValue;

    // data we use twice in the calling convention; set it once a we attempt our first connection
    private bool valnovanTimeOffsetInitialized = false;       
    private TimeSpan valnovanTimeOffset = new TimeSpan();       // > 0 if our clock is ahead of Valnovan's, < 0 if our clock is behind Valnovan's
    private DateTime valnovanTimeOffsetWhenCalculated = new DateTime();

    protected EventWaitHandle cancellationEvent = new AutoResetEvent(false);
}


} // namespace Valnovan
