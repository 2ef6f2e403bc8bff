// The hosts' part, and no more: a program using the library (wizard), the Windows logon credential
// provider (logon) and the Epic Hyperdrive host (epic), each calling the code the way its host does.
using System;
using System.Collections.Generic;
using Epic.Core.Authentication.AuthenticationCommon;
using Valnovan;
using Valnovan.Gui;

/// <summary>
/// Main picks one of three ways of driving the library from its first argument and prints what
/// comes back: the wizard shown directly with a Configuration built from the arguments, the logon
/// GUI's ShowAuthenticationWizard, or the MileZo device taken through Initialize, PrepareAction,
/// PerformAction, LoginResult and finally Destroy. A command that runs returns 0 whatever its
/// outcome; a missing or unknown command, or too few arguments for it, prints the usage line and
/// returns 2.
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // With no arguments command is null, so no branch matches and the usage line is printed.
        string command = args.Length > 0 ? args[0] : null;
        if (command == "wizard" && args.Length >= 5)
        {
            var configuration = new Configuration { host = args[2], iKey = args[3], sKey = args[4], agentString = ClientBaseConfiguration.CreateAgentStringProductVersion("example"), displayMode = GuiDisplayMode.Always };
            if (args.Length > 5)
            {
                configuration.connectViaPort = int.Parse(args[5]);
            }
            ShowResult result = AuthenticationWizard.Show(IntPtr.Zero, configuration, args[1], Authentication.ClientIpSource.Automatic);
            Console.WriteLine("allow={0} status={1} cancelled={2} knownUser={3} valnovanUsername={4} trustToken={5} failure={6}",
                result.authenticationResult.allow, result.authenticationResult.statusType, result.cancelled, result.knownUser,
                result.valnovanUsername, result.authenticationResult.serviceTrustToken, result.nonresultFailure?.Message);
            return 0;
        }
        if (command == "logon" && args.Length >= 3)
        {
            bool permitAccess;
            new Valnovan.WindowsLogon.LogonGui().ShowAuthenticationWizard(IntPtr.Zero, args[1], args[2], out permitAccess);
            Console.WriteLine("permitAccess={0}", permitAccess);
            return 0;
        }
        if (command == "epic" && args.Length >= 2)
        {
            var device = new MileZo.AuthenticationDevice();
            string errorMessage;
            bool persistent, failed, tryAgain;
            Dictionary<string, AuthDataRequirement> neededInfo;
            // Because of the &&, PrepareAction runs only after Initialize succeeds, so
            // errorMessage below holds the message of the first call that failed, or that of
            // PerformAction when both succeed.
            if (device.Initialize(null, new Dictionary<string, string>(), out errorMessage, out persistent)
                && device.PrepareAction(AuthenticationObject.User, AuthenticationAction.LOGIN_Direct, new Dictionary<string, string>(), out neededInfo, out errorMessage))
            {
                var requestedInfo = new Dictionary<string, string> { { "UserID", args[1] }, { "ParentWindowHandle", "0" }, { "SAMLAudience", args.Length > 2 ? args[2] : "" } };
                Dictionary<string, string> resultInfo = device.PerformAction(AuthenticationObject.User, AuthenticationAction.LOGIN_Direct, requestedInfo, out failed, out errorMessage);
                device.LoginResult(!failed, 0, out tryAgain);
                Console.WriteLine("failed={0}", failed);
                foreach (KeyValuePair<string, string> entry in resultInfo)
                {
                    Console.WriteLine("{0}={1}", entry.Key, entry.Value);
                }
            }
            // Messages separated by the BEL character print on one line, so "a\x07b" becomes "a |
            // b"; a null message prints as empty.
            Console.WriteLine("error={0}", errorMessage == null ? "" : string.Join(" | ", errorMessage.Split('\x07')));
            // Destroy runs even when Initialize or PrepareAction failed.
            device.Destroy();
            return 0;
        }
        Console.Error.WriteLine("usage: example wizard USER HOST IKEY SKEY [PORT] | logon USER DOMAIN | epic USER [AUDIENCE]");
        return 2;
    }
}
