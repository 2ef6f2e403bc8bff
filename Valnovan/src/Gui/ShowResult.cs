using System;
using static Valnovan.Authentication;

namespace Valnovan.Gui
{
    public class ShowResult
    {
        public ShowResult()
        {
            authenticationResult = new AuthenticateResult();
        }

        /// <param name="newNonresultFailure">
        /// Non-authentication result exceptions are exceptions thrown by the code
        /// that wrapper code doesn't know how to handle.  They represent the
        /// inability to use the authentication proxy to authenticate the username
        /// not some authentication result such as the user denying the authentication.
        /// </param>
        public ShowResult(AuthenticationDataModel newWizardDataModel, Exception newNonresultFailure)
        {
            authenticationResult = newWizardDataModel.transaction.authenticationResult;
            canAuthenticate = newWizardDataModel.transaction.canAuthenticate;
            canBypass = newWizardDataModel.transaction.canBypass;
            knownUser = newWizardDataModel.transaction.knownUser;
            cancelled = newWizardDataModel.transaction.cancelled;

            nonresultFailure = newNonresultFailure;

            storeTrustToken = newWizardDataModel.rememberAuthentication;
            valnovanUsername = newWizardDataModel.valnovanUserName;
        }

        public AuthenticateResult authenticationResult { get; set; }
        public Exception nonresultFailure { get; set; }

        public bool knownUser { get; set; }
        public bool canAuthenticate { get; set; }
        public bool canBypass { get; set; }

        public bool storeTrustToken { get; set; }

        /// <summary>
        /// True iff the user closed the post-Login window and cancelled the login process.
        /// </summary>
        public bool cancelled { get; set; }

        /// <summary>
        /// Valnovan *name* value, not the user's actual chosen login username (the string they
        /// type to log in).
        /// </summary>
        public string valnovanUsername { get; set; }
    }
}
