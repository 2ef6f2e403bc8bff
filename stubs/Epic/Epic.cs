// Stand-in for the Epic Hyperdrive host's authentication interfaces and enums: declarations only, so that
// the MileZo authentication device builds and can be driven by a program playing the host's part.
using System.Collections.Generic;

namespace Epic.Core.Authentication.AuthenticationCommon
{
    /// <summary>The kind of object the host asks to authenticate.</summary>
    public enum AuthenticationObject
    {
        User,
        Workstation
    }

    /// <summary>The action the host asks the device to perform.</summary>
    public enum AuthenticationAction
    {
        LOGIN_Direct,
        LOGIN_Indirect
    }

    /// <summary>Whether the device needs a piece of information from the host.</summary>
    public enum AuthDataRequirement
    {
        Required,
        Optional
    }
}

namespace Epic.Core.Authentication.AuthenticationInterfaces
{
    using Epic.Core.Authentication.AuthenticationCommon;

    /// <summary>The host's side, handed to the device on Initialize.</summary>
    public interface IAuthenticationHostNET
    {
    }

    /// <summary>An authentication device loaded by the host.</summary>
    public interface IAuthenticationNET
    {
        bool Initialize(IAuthenticationHostNET authHostReference, Dictionary<string, string> contextInfo, out string errorMessage, out bool persistent);
        bool PrepareAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> contextInfo, out Dictionary<string, AuthDataRequirement> neededInfo, out string errorMessage);
        Dictionary<string, string> PerformAction(AuthenticationObject authObject, AuthenticationAction action, Dictionary<string, string> requestedInfo, out bool failed, out string errorMessage);
        void StopAction();
        void Destroy();
    }

    /// <summary>Told the outcome of the login once the host has it.</summary>
    public interface IAuthenticationNETLoginResult
    {
        void LoginResult(bool result, int resultCode, out bool tryAgain);
    }
}
