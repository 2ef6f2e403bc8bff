using System;
using System.Runtime.Serialization;

namespace Valnovan
{
    /// <summary>
    /// Serializable value holding the contents of a generic Valnovan result giving a status and result information in the case of either success or failure.
    /// </summary>
    [DataContract]
    public class ValnovanResult<ResultType>
    {
        /// <summary>
        /// Values are "OK", presumably meaning everything's OK?
        /// Should ensure that application reports success, but errors elsewhere.
        /// </summary>
        [DataMember(IsRequired = true, Name = "stat")]
        public string methodSucceeded;

        /// <summary>
        /// An ID value, non-zero when the service returns a failure.  Not used otherwise.
        /// Used only when the service returns a failure.  Not used otherwise.
        /// </summary>
        [DataMember(Name = "code", EmitDefaultValue = false)]
        public ulong methodFailureCode;

        /// <summary>
        /// Service-provided, English-language failure message.
        /// Used only when the service returns a failure.  Not used otherwise.
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string methodFailureMessage;

        /// <summary>
        /// Service-provided, English-language failure message, usually an exception message.
        /// Used only when the service returns a failure.  Not used otherwise.
        /// </summary>
        [DataMember(Name = "message_detail", EmitDefaultValue = false)]
        public string methodFailureDetailString;

        /// <summary>
        /// When the service status is OK, this member holds the serialized object returned from the service.
        /// Ignored on parse when the service stat value was an error.
        /// </summary>
        [DataMember(IsRequired = true, Name = "response")]
        public ResultType methodResult;

    }

    
    /// <summary>
    /// MS DataContractJson is picky about default constructors and will not parse Json strings
    /// to conversion to null.  This class provides a non-payload version since one can not
    /// expediently be mapped directly to a nullable field in the base class.
    /// </summary>
    [DataContract]
    internal class ValnovanResult
    {

        /// <summary>
        /// Values are "OK", presumably meaning everything's OK?
        /// Should ensure that application reports success, but errors elsewhere.
        /// </summary>
        [DataMember(IsRequired = true, Name = "stat")]
        public string methodSucceeded;

        /// <summary>
        /// An ID value, non-zero when the service returns a failure.  Not used otherwise.
        /// Used only when the service returns a failure.  Not used otherwise.
        /// </summary>
        [DataMember(Name = "code", EmitDefaultValue = false)]
        public ulong methodFailureCode;

        /// <summary>
        /// Service-provided, English-language failure message.
        /// Used only when the service returns a failure.  Not used otherwise.
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string methodFailureMessage;

        /// <summary>
        /// Service-provided, English-language failure message, usually an exception message.
        /// Used only when the service returns a failure.  Not used otherwise.
        /// </summary>
        [DataMember(Name = "message_detail", EmitDefaultValue = false)]
        public string methodFailureDetailString;
    }
}
