using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Valnovan
{
    /// <summary>
    /// Braletec failed when trying to perform an HTTP method against the Valnovan service.
    /// <para>
    /// See the property members for specific details.
    /// </para>
    /// </summary>
    [Serializable]
    public class ValnovanMethodFailedException : Exception, ISerializable
    {

        private const string
            FieldName_MethodErrorCode = "ValnovanMethodErrorCode",
            FieldName_MethodErrorMessage = "ValnovanMethodErrorMessage",
            FieldName_MethodErrorDetail = "ValnovanMethodErrorDetail",
            FieldName_Endpoint = "ValnovanEndpoint"
        ;

        /// <summary>
        /// Provides any error code retrieved from Valnovan, or (ulong) (-1) if one was not known.
        /// </summary>
        public ulong methodErrorCode { get; private set; }

        /// <summary>
        /// Provides locally known error message, if one is obtained.
        /// </summary>
        public string methodErrorMessage { get; private set; }

        /// <summary>
        /// Provides service and local information about error message details.
        /// </summary>
        public string methodErrorDetail { get; private set; }

        /// <summary>
        /// The endpoint we were trying to access.
        /// </summary>
        public Uri endpoint { get; private set; }

        /// <summary>
        /// From endpoint.Segments[endpoint.Segments.Length - 1].Trim('/'), the name of the Valnovan API method being accessed.
        /// </summary>
        public string methodName
        {
            get
            {
                string name = endpoint.Segments[endpoint.Segments.Length - 1];
                name = name.Trim('/');
                return name;
            }
        }

        /// <summary>
        /// Outputs all the relevant failure information in the message.
        /// </summary>
        override public string Message
        {
            get
            {
                if (string.IsNullOrWhiteSpace(methodErrorDetail))
                    return string.Format("Error {0} occurred calling endpoint {1}:  {2}", methodErrorCode, endpoint, methodErrorMessage);
                else
                    return string.Format("Error {0} occurred calling endpoint {1}:  {2}.  Detail:  {3}", methodErrorCode, endpoint, methodErrorMessage, methodErrorDetail);
            }
        }

        /// <summary>
        /// Most informative constructor.
        /// </summary>
        public ValnovanMethodFailedException(ulong newMethodErrorCode, string newMethodErrorMessage, string newMethodErrorDetail, Uri newEndpoint) : base()
        {
            methodErrorCode = newMethodErrorCode;
            methodErrorMessage = newMethodErrorMessage;
            methodErrorDetail = newMethodErrorDetail;
            endpoint = newEndpoint;
        }

        /// <summary>
        /// Construct a subclass from the superclass.
        /// </summary>
        /// <param name="sourceException"></param>
        public ValnovanMethodFailedException(ValnovanMethodFailedException sourceException)
        {
            methodErrorCode = sourceException.methodErrorCode;
            methodErrorMessage = sourceException.methodErrorMessage;
            methodErrorDetail = sourceException.methodErrorDetail;
            endpoint = sourceException.endpoint;
        }

        /// <summary>
        /// Constructs an empty instance.
        /// </summary>
        public ValnovanMethodFailedException()
        { }

        /// <summary>
        /// ACtually read the object we came from.
        /// </summary>
        /// <param name="sourceInfo">Who gives this to us?</param>
        public ValnovanMethodFailedException(SerializationInfo sourceInfo, StreamingContext context)
        {
            methodErrorCode = sourceInfo.GetUInt64(FieldName_MethodErrorCode);
            methodErrorMessage = sourceInfo.GetString(FieldName_MethodErrorMessage);
            methodErrorDetail = sourceInfo.GetString(FieldName_MethodErrorDetail);
            endpoint = new Uri(sourceInfo.GetString(FieldName_Endpoint));
        }

        void ISerializable.GetObjectData(SerializationInfo targetInfo, StreamingContext context)
        {
            targetInfo.AddValue(FieldName_MethodErrorCode, methodErrorCode);
            targetInfo.AddValue(FieldName_MethodErrorMessage, methodErrorMessage);
            targetInfo.AddValue(FieldName_MethodErrorDetail, methodErrorDetail);
            targetInfo.AddValue(FieldName_Endpoint, endpoint);
        }

    }

    /// <summary>
    /// Braletec's clients we know about reported an error on a simple call to GetTime.
    /// This is usually handled by the Braletec framework as quickly and broadly as possible.
    /// </summary>
    [Serializable]
    public class TimeSynchronizationException : Exception, ISerializable
    {

        private const string
            FieldName_Differential = "ValnovanTimeSynchronizationException_Differential",
            FieldName_ClientUtcTime = "ValnovanTimeSynchronizationException_ClientUtcTime",
            FieldName_ServiceTimeAtClientTime = "ValnovanTimeSynchronizationException_ServiceTimeAtSend",
            FieldName_ServiceTimeInResponse = "ValnovanTimeSynchronizationException_ServiceTimeInResponse"
        ;

        /// <summary>
        /// Client UTC time we recognized locally, and passed to the Valnovan service.
        /// This value is suitable for presentation and comparison use if the client utilizes all time API members.
        /// </summary>
        public DateTime clientTime { get; private set; }

        /// <summary>
        /// Based on a signed integer result from Valnovan, the actual time that time coordinated through the service would map to on the client.
        /// </summary>
        public DateTime serviceTimeAtClientTime { get; private set; }

        /// <summary>
        /// Actual time Valnovan reported, relative to its time service, at the time it returned the internal exception.  This should occur a mere milli or micro second before clientTimeCoordinated,
        /// reflecting the milli / micro second delay of the Valnovan method to disambiguate time based on the latency of the request.
        /// This value can be compared against clientTimeCoordinated to determine if the client is usable.
        /// </summary>
        public DateTime serviceTimeInResponse { get; private set; }

        /// <summary>
        /// clientTime.Subtract(serviceTimeAtClientTime), a human-readable synopsis of the error.
        /// </summary>
        public TimeSpan differential { get; private set; }

        /// <summary>
        /// Outputs a slightly less meaningless message than TimeSpan's ToString method.
        /// </summary>
        public override string Message
        {
            get
            {
                // By the size of the difference, whichever clock is ahead.
                TimeSpan differential = this.differential.Duration();
                string diffString = string.Format("Local time is too different from Valnovan time to use Valnovan services.  The time differential is {0}.", differential);
                if (differential.TotalSeconds < 60)
                    diffString = string.Format("Local time is too different from Valnovan time to use Valnovan services.  The time differential is {0}.{1:000} seconds.", differential.Seconds, differential.Milliseconds);
                else if (differential.TotalMinutes < 60)
                    diffString = string.Format("Local time is too different from Valnovan time to use Valnovan services.  The time differential is {0} minutes, {1}.{2:000} seconds.", differential.Minutes, differential.Seconds, differential.Milliseconds);
                else if (differential.TotalDays < 1)
                    diffString = string.Format("Local time is too different from Valnovan time to use Valnovan services.  The time differential is {0} hours, {1} minutes, {2}.{3:000} seconds.", differential.Hours, differential.Minutes, differential.Seconds, differential.Milliseconds);
                return string.Format("{0}  Client UTC time was {1}, service UTC time at client time was {2}, and service time in response was {3}.", diffString, clientTime, serviceTimeAtClientTime, serviceTimeInResponse);

            }
        }

        /// <summary>
        /// Most useful constructor.
        /// </summary>
        /// <param name="newClientTime">Client DateTime that these timestamps correspond to.</param>
        /// <param name="newServiceTimeAtClientTime">Valnovan's purportedly UTC time at the time the client sent its payload to the service calculated from success response payload.</param>
        /// <param name="newServiceTimeInResponse">Valnovan's purportedly UTC time at the time clientTime (received from the client) was calculated from the failure response payload.</param>
        public TimeSynchronizationException(DateTime newClientTime, DateTime newServiceTimeAtClientTime, DateTime newServiceTimeInResponse) : base()
        {
            clientTime = newClientTime;
            serviceTimeAtClientTime = newServiceTimeAtClientTime;
            serviceTimeInResponse = newServiceTimeInResponse;
            differential = clientTime.Subtract(newServiceTimeAtClientTime);
        }

        /// <summary>
        /// Constructs a default instance
        /// </summary>
        public TimeSynchronizationException()
        { }

        /// <summary>
        /// ACtually read the object we came from.
        /// </summary>
        /// <param name="sourceInfo">Who gives this to us?</param>
        public TimeSynchronizationException(SerializationInfo sourceInfo, StreamingContext context)
        {
            clientTime = sourceInfo.GetDateTime(FieldName_ClientUtcTime);
            serviceTimeAtClientTime = sourceInfo.GetDateTime(FieldName_ServiceTimeAtClientTime);
            serviceTimeInResponse = sourceInfo.GetDateTime(FieldName_ServiceTimeInResponse);
            differential = (TimeSpan)sourceInfo.GetValue(FieldName_Differential, typeof(TimeSpan));
        }

        void ISerializable.GetObjectData(SerializationInfo targetInfo, StreamingContext context)
        {
            targetInfo.AddValue(FieldName_ClientUtcTime, clientTime);
            targetInfo.AddValue(FieldName_ServiceTimeAtClientTime, serviceTimeAtClientTime);
            targetInfo.AddValue(FieldName_ServiceTimeInResponse, serviceTimeInResponse);
            targetInfo.AddValue(FieldName_Differential, differential);
        }

    }

    #region Unimplemented In 3.0
    /// <summary>
    /// Braletec failed when trying to perform an HTTP method against the Valnovan service.
    /// <para>
    /// See the property members for specific details.
    /// </para>
    /// </summary>
    public class WebMethodFailure : Exception, ISerializable
    {
        
        //
        // Web request failure information
        //

        private const string
            FieldName_requestUrl = "requestUrl",
            FieldName_requestMethod = "requestMethod",
            FieldName_requestPayload = "requestPayload",
            FieldName_requestTextEncoding = "requestTextEncoding",
            FieldName_requestText = "requestText",
            FieldName_responseServerStatusCode = "responseServerStatusCode",
            FieldName_responseServerStatusCodeDescription = "responseServerStatusCodeDescription",
            FieldName_responsePayload = "responsePayload",
            FieldName_responseTextEncoding = "responseTextEncoding",
            FieldName_responseText = "responseText"
        ;

        public Uri requestUrl { get; private set; }
        public string requestMethod { get; private set; }
        public byte[] requestPayload { get; private set; }
        public Encoding requestTextEncoding { get; private set; }
        public string requestText { get; private set; }

                public HttpStatusCode responseServerStatusCode { get; private set; }
        public string responseServerStatusCodeDescription { get; private set; }
        public byte[] responsePayload { get; private set; }
        public Encoding responseTextEncoding { get; private set; }
        public string responseText { get; private set; }


        /// <summary>
        /// Constructs an empty instance from a hopeless server or malformed request (e.g. if wrong HTTP method was issued).
        /// </summary>
        public WebMethodFailure()
        { }

        /// <summary>
        /// Dumps a WebResponse instance to its pieces for inspection.
        ///  From:  http://stackoverflow.com/a/8625123
        /// </summary>
        /// <remarks>
        /// Apparently the stream is consumed by the response, so I had to reset it to position 
        /// 0, then read the contents of it as a string directly..
        /// </remarks>
        /// <param name="requestSent">The request that was sent.</param>
        /// <param name="requestEncoding">Encoding of the request text, if any.</param>
        public WebMethodFailure(HttpWebRequest requestSent, Encoding requestEncoding) : base()
        {
            this.requestUrl = requestSent.RequestUri;
            this.requestMethod = requestSent.Method;
            var stream = requestSent.GetRequestStream();
            if (stream.Length > 0)
            {
                stream.Seek(0, SeekOrigin.Begin); // Reset the position to start of the stream (from:  http://stackoverflow.com/questions/1359948/why-does-request-getrequeststream-functions-return-empty-stream-but-not-null)
                requestPayload = new byte[stream.Length];
                stream.Read(requestPayload, 0, requestPayload.Length);
                if ((requestEncoding != null) && (stream.Length > 0))
                    requestText = requestEncoding.GetString(requestPayload);
            }

            HttpWebResponse response = (HttpWebResponse)requestSent.GetResponse();
            this.responseServerStatusCode = response.StatusCode;
            this.responseServerStatusCodeDescription = response.StatusDescription;
            this.responseTextEncoding = Encoding.GetEncoding(response.CharacterSet);

            stream = new MemoryStream(); // a network stream has no Length and cannot Seek
            response.GetResponseStream().CopyTo(stream);
            if (stream.Length > 0)
            {
                stream.Seek(0, SeekOrigin.Begin); // Reset the position to start of the stream (from:  http://stackoverflow.com/questions/1359948/why-does-request-getrequeststream-functions-return-empty-stream-but-not-null)
                responsePayload = new byte[stream.Length];
                stream.Read(responsePayload, 0, responsePayload.Length);
                if ((response.CharacterSet != null) && (stream.Length > 0))
                {
                    this.responseTextEncoding = Encoding.GetEncoding(response.CharacterSet);
                    responseText = responseTextEncoding.GetString(responsePayload);
                }
            }
        }

        /// <summary>
        /// ACtually read the object we came from.
        /// </summary>
        /// <param name="sourceInfo">Who gives this to us?</param>
        public WebMethodFailure(SerializationInfo sourceInfo, StreamingContext context)
        {
            requestUrl = new Uri(sourceInfo.GetString(FieldName_requestUrl));
            requestMethod = sourceInfo.GetString(FieldName_requestMethod); 
            requestPayload = (byte[])sourceInfo.GetValue(FieldName_requestPayload, typeof(byte[]));
            requestTextEncoding = Encoding.GetEncoding(sourceInfo.GetString(FieldName_requestTextEncoding));
            requestText = sourceInfo.GetString(FieldName_requestText);
            responseServerStatusCode = (HttpStatusCode)sourceInfo.GetInt32(FieldName_responseServerStatusCode);
            responseServerStatusCodeDescription = sourceInfo.GetString(FieldName_responseServerStatusCodeDescription);
            responsePayload = (byte[])sourceInfo.GetValue(FieldName_responsePayload, typeof(byte[]));
            responseTextEncoding = Encoding.GetEncoding(sourceInfo.GetString(FieldName_responseTextEncoding));
            responseText = sourceInfo.GetString(FieldName_responseText);
        }

        void ISerializable.GetObjectData(SerializationInfo targetInfo, StreamingContext context)
        {
            targetInfo.AddValue(FieldName_requestUrl, requestUrl);
            targetInfo.AddValue(FieldName_requestMethod, requestMethod);
            targetInfo.AddValue(FieldName_requestPayload, requestPayload);
            targetInfo.AddValue(FieldName_requestTextEncoding, requestTextEncoding.EncodingName);
            targetInfo.AddValue(FieldName_requestText, requestText);
            targetInfo.AddValue(FieldName_responseServerStatusCode, responseServerStatusCode);
            targetInfo.AddValue(FieldName_responseServerStatusCodeDescription, responseServerStatusCodeDescription);
            targetInfo.AddValue(FieldName_responsePayload, responsePayload);
            targetInfo.AddValue(FieldName_responseTextEncoding, responseTextEncoding.EncodingName);
            targetInfo.AddValue(FieldName_responseText, responseText);
        }

    }
    #endregion
}
