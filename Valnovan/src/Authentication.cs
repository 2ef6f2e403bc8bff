/*
 * Runs two-factor logins against a remote HTTP service. RawClient turns each call into form
 * parameters for a fixed endpoint and maps the JSON reply into a result class. Client wraps every
 * RawClient call in a retry loop and, through the configured CommunicationFailurePolicy, turns
 * communication failures into allow, deny or keep-trying decisions. AuthenticateTransaction runs
 * one login on a background worker: it fetches the user's capabilities, waits for the caller to
 * signal StartAuthentication, starts an asynchronous attempt and polls its status, passing through
 * Ready, GettingCapabilities, WaitingForAuthenticationRequest, Authenticating and Done and
 * publishing each change under one internal lock. Client.Initialize must run before any other
 * Client call, and policies whose flags match FailOpen or FailSecure are swapped back to those
 * shared instances when read from the registry or deserialized.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using Microsoft.Win32;
using static ValnovanUtil;
using static ValnovanUtil.Serialization;
using static ValnovanUtil.Serialization.Registry;
using OnDeserializedAttribute = System.Runtime.Serialization.OnDeserializedAttribute;
using static ValnovanUtil.Gui;



namespace Valnovan
{
    /// <summary>
    /// Contains classes for 2-factor user authentication via Valnovan.
    /// </summary>
    public static class Authentication
    {
        /// <summary>
        /// Relative endpoint paths passed to CallValnovanEndpoint. Ping backs GetServiceTime and
        /// GetServiceTimeUtc, and through them IsServiceAvailable. It is the only path declared
        /// internal, so other code in the assembly can use it.
        /// </summary>
        internal const string EndpointPath_Ping = "/auth/v2/ping";
        /// <summary>
        /// Used only by IsServiceLicensed, which counts any reply that deserializes to a non-null
        /// object as licensed.
        /// </summary>
        const string EndpointPath_Check = "/auth/v2/check";
        /// <summary>
        /// Used only by GetLogo. The reply body is read as a PNG stream rather than JSON.
        /// </summary>
        const string EndpointPath_Logo = "/auth/v2/logo";
        /// <summary>
        /// Shared by EnrollUser and EnrollRandomUser; the second sends the same request without a
        /// username parameter.
        /// </summary>
        const string EndpointPath_Enroll = "/auth/v2/enroll";
        /// <summary>
        /// Polled by GetEnrollmentStatus with the user ID and the activation URL text that an
        /// enroll reply returned.
        /// </summary>
        const string EndpointPath_EnrollStatus = "/auth/v2/enroll_status";
        /// <summary>
        /// The preauth call behind GetAuthenticationCapabilities, which is the only call made with
        /// the configured capabilities timeout.
        /// </summary>
        const string EndpointPath_Preauth = "/auth/v2/preauth";
        /// <summary>
        /// Shared by three requests: the synchronous Authenticate, Authenticate_Start (which adds
        /// async=1) and RequestSmsPasscodes (which sends factor=sms).
        /// </summary>
        const string EndpointPath_Auth = "/auth/v2/auth";
        /// <summary>
        /// Polled by Authenticate_WaitForStatusChange with the transaction ID returned by
        /// Authenticate_Start.
        /// </summary>
        const string EndpointPath_AuthStatus = "/auth/v2/auth_status";

        /// <summary>
        /// Provides a failure policy that always permits the authentication attempt on connection failure to Valnovan.
        /// </summary>
        /// <remarks>This is a singleton instance that is set as the default policy of new configuration objects.
        /// CommunicationFailurePolicy_ByType.Equals compares the policy flags, so any policy with the same flags compares
        /// equal to this instance, including deserialized copies.</remarks>
        public static readonly Authentication.CommunicationFailurePolicy FailOpen = new Authentication.CommunicationFailurePolicy_ByType(Authentication.CommunicationFailurePolicy_ByType.DefaultPolicy.Open);

        /// <summary>
        /// Provides a failure policy that always denies the authentication attempt on connection failure to Valnovan.
        /// </summary>
        /// <remarks>This is a singleton instance that may be used to reduce the need for duplicate policy objects.
        /// CommunicationFailurePolicy_ByType.Equals compares the policy flags, so any policy with the same flags compares
        /// equal to this instance, including deserialized copies.</remarks>
        public static readonly Authentication.CommunicationFailurePolicy FailSecure = new Authentication.CommunicationFailurePolicy_ByType(Authentication.CommunicationFailurePolicy_ByType.DefaultPolicy.Secure);

        /// <summary>
        /// This client implementation wraps RawClient with retry etc functionality.
        /// </summary>
        /// <remarks>This object may be shared between callers where it makes sense, to avoid
        /// creating additional clients for each AuthenticateTransaction.</remarks>
        public class Client : IDisposable
        {
            /// <summary>
            /// The single RawClient that every forwarding member uses. Initialize creates it and
            /// Dispose releases it and sets it to null, and the forwarding members dereference it
            /// without a null check, so they can only be used between those two calls.
            /// </summary>
            RawClient actualClient;

            /// <summary>
            /// A second call is refused because the RawClient already exists. The same
            /// configuration object is kept here as well, because RetryableMethod reads the retry
            /// settings from it and the failure translators read failPolicy and host from it.
            /// </summary>
            public void Initialize(Authentication.Configuration newConfiguration)
            {
                if (this.actualClient != null)
                {
                    throw new InvalidOperationException("Initialize already called");
                }

                this.actualClient = new RawClient();

                this.actualClient.Initialize(newConfiguration);

                this.configuration = newConfiguration;
            }
            

            
            /// <summary>
            /// Forwards to the RawClient, which is expected to raise lastCallCancelled.
            /// RetryableMethod checks that flag before each attempt, so a cancel also stops any
            /// retries still pending.
            /// </summary>
            public void Cancel()
            {
                this.actualClient.Cancel();
            }

            /// <summary>
            /// A pass-through with no retry. Unlike the wrappers below it does not go through
            /// RetryableMethod.
            /// </summary>
            public string GetValnovanUsername(string specifiedUsername, string specifiedDomain)
            {
                return (this.actualClient.GetValnovanUsername(specifiedUsername, specifiedDomain));
            }

            /// <summary>
            /// Matches FailureToResultTranslator, so RetryableMethod calls it after each failed
            /// attempt. A TimeoutException ends the loop at once with a Timeout result that is not
            /// flagged as set by the policy, and retryMethod is set false. Any other exception is
            /// passed to the policy overload below and retryMethod stays true. Permit or Deny
            /// returns true, which makes that result the return value. KeepTrying leaves newResult
            /// null and returns false, so RetryableMethod moves on to its next attempt.
            /// </summary>
            public bool TranslateWaitforstatusFailureToAuthenticateResult(Exception failureException, ref Authentication.AuthenticateResult newResult, out bool retryMethod)
            {
                if (failureException is TimeoutException)
                {
                    newResult = new Authentication.AuthenticateResult();
                    newResult.allow = false;
                    newResult.inProgress = false;
                    newResult.failureException = failureException;
                    newResult.setByRemotingFailurePolicy = false;
                    newResult.statusDescription = "Login timed out.";
                    newResult.statusType = AuthenticationStatus.Timeout;
                    retryMethod = false;
                    return true;
                }

                newResult = this.TranslateWaitforstatusFailureToAuthenticateResult(failureException);
                retryMethod = true;
                return (newResult != null);
            }

            /// <summary>
            /// Starts from a finished, denied result and then chooses the outcome. A timeout
            /// becomes a Timeout status without asking the policy. Any other failure is passed to
            /// the authentication side of the fail policy, with the configured host and true for
            /// the interactive flag. Permit gives allow with Allow status, Deny gives Deny, and
            /// KeepTrying returns null. Callers read null as "no result yet, keep going".
            /// </summary>
            public Authentication.AuthenticateResult TranslateWaitforstatusFailureToAuthenticateResult(Exception failureException)
            {
                var newResult = new Authentication.AuthenticateResult();

                newResult.allow = false;
                newResult.inProgress = false;
                newResult.failureException = failureException;

                if (failureException is TimeoutException)
                {
                    newResult.statusDescription = "Login timed out.";
                    newResult.statusType = AuthenticationStatus.Timeout;
                }
                else
                {
                    // Example: with FailSecure, a WebException with ConnectFailure maps to the
                    // Connect point, which is in the deny set (Any), so the result is Deny. With
                    // FailOpen the same failure is in the permit set, so the result is Permit.
                    // Neither standard policy returns KeepTrying, because Any contains every
                    // single point that GetFailurePoint can return.
                    var failResult = this.configuration.failPolicy.AuthenticationFailureAuthenticationResult(failureException, this.configuration.host, true);

                    newResult.inProgress = false;
                    newResult.failureException = failureException;
                    newResult.setByRemotingFailurePolicy = true;

                    if (failResult == AuthenticationFailureAction.Permit)
                    {
                        newResult.allow = true;
                        newResult.statusType = AuthenticationStatus.Allow;
                    }
                    else if (failResult == AuthenticationFailureAction.Deny)
                    {
                        newResult.allow = false;
                        newResult.statusType = AuthenticationStatus.Deny;
                    }
                    else
                    {
                        newResult = null;
                    }
                }

                return newResult;
            }

            /// <summary>
            /// Used by the worker when the preauth call fails. The capabilities side of the policy
            /// answers only yes or no, so no keep-trying outcome exists here. Yes allows the login
            /// with a fixed message. No denies it, and reports a Timeout status instead of Deny
            /// when the failure was a TimeoutException. Every result from this method is flagged as
            /// set by the policy.
            /// </summary>
            public Authentication.AuthenticateResult TranslateGetcapabilitiesFailureToAuthenticateResult(Exception failureException)
            {
                var newResult = new Authentication.AuthenticateResult();

                newResult.inProgress = false;
                newResult.failureException = failureException;
                newResult.setByRemotingFailurePolicy = true;

                // Example: FailOpen permits a DNS resolution failure, so the user is logged in.
                // FailSecure denies it, and so does a custom policy whose capabilities permit set
                // lacks DnsResolution or whose deny set contains it.
                if (this.configuration.failPolicy.GetCapabilitiesFailureAuthenticationResult(failureException, this.configuration.host, true))
                {
                    newResult.allow = true;
                    newResult.statusType = AuthenticationStatus.Allow;
                    newResult.statusDescription = "Error contacting Valnovan; logging you in...";
                }
                else
                {
                    newResult.allow = false;

                    if (failureException is TimeoutException)
                    {
                        newResult.statusType = AuthenticationStatus.Timeout;
                    }
                    else
                    {
                        newResult.statusType = AuthenticationStatus.Deny;
                    }

                    newResult.statusDescription = "Error contacting Valnovan";
                }

                return newResult;
            }

           

            /// <summary>
            /// Can be called more than once: the RawClient is disposed only while it exists, and
            /// the configuration is then dropped. Any forwarding call made after this point fails
            /// on the null client.
            /// </summary>
            public void Dispose()
            {
                if (this.actualClient != null)
                {
                    this.actualClient.Dispose();
                    this.actualClient = null;
                }

                this.configuration = null;
            }

            /// <summary>
            /// Declared as its own delegate because a ref and out parameter pair cannot be
            /// expressed with Func. The first TranslateWaitforstatusFailureToAuthenticateResult
            /// overload matches it.
            /// </summary>
            delegate bool FailureToResultTranslator<T>(Exception failureException, ref T newResult, out bool retryMethod);

            /// <summary>
            /// int.MaxValue as the retry count means "use the configuration". RetryableMethod then
            /// makes automaticRetryOnFailure_Count + 1 attempts, or a single attempt when automatic
            /// retry is off. Every wrapper below uses this value except
            /// GetAuthenticationCapabilities.
            /// </summary>
            public bool IsServiceAvailable()
            {
                return (RetryableMethod<bool>(
                    delegate() { return (this.actualClient.IsServiceAvailable()); },
                    int.MaxValue,
                    null));
            }

            public DateTime GetServiceTime()
            {
                return (RetryableMethod<DateTime>(
                    delegate() { return (this.actualClient.GetServiceTime()); },
                    int.MaxValue,
                    null));
            }

            public DateTime GetServiceTimeUtc()
            {
                return (RetryableMethod<DateTime>(
                    delegate() { return (this.actualClient.GetServiceTimeUtc()); },
                    int.MaxValue,
                    null));
            }

            public bool IsServiceLicensed()
            {
                return (RetryableMethod<bool>(
                    delegate() { return (this.actualClient.IsServiceLicensed()); },
                    int.MaxValue,
                    null));
            }

            /// <summary>
            /// RawClient.GetLogo returns null instead of throwing for one method error code. A
            /// missing logo therefore completes on the first attempt and is not retried.
            /// </summary>
            public Image GetLogo()
            {
                return (RetryableMethod<Image>(
                    delegate() { return (this.actualClient.GetLogo()); },
                    int.MaxValue,
                    null));
            }

            /// <summary>
            /// The WPF conversion happens inside the retried call, so a conversion failure is
            /// retried like a network failure.
            /// </summary>
            public System.Windows.Controls.Image GetLogoWpf()
            {
                return (RetryableMethod<System.Windows.Controls.Image>(
                    delegate() { return (this.actualClient.GetLogoWpf()); },
                    int.MaxValue,
                    null));
            }

            /// <summary>
            /// Enrollment gets no failure translator, so once the attempts are used up the last
            /// exception is rethrown to the caller.
            /// </summary>
            public Authentication.ResultEnroll EnrollUser(string username, TimeSpan enrollmentValidityPeriod)
            {
                return (RetryableMethod<Authentication.ResultEnroll>(
                    delegate() { return (this.actualClient.EnrollUser(username, enrollmentValidityPeriod)); },
                    int.MaxValue,
                    null));
            }

            public Authentication.ResultEnroll EnrollRandomUser(TimeSpan enrollmentValidityPeriod)
            {
                return (RetryableMethod<Authentication.ResultEnroll>(
                    delegate() { return (this.actualClient.EnrollRandomUser(enrollmentValidityPeriod)); },
                    int.MaxValue,
                    null));
            }

            public Authentication.EnrollmentStatus GetEnrollmentStatus(string userID, Uri activationCode)
            {
                return (RetryableMethod<Authentication.EnrollmentStatus>(
                    delegate() { return (this.actualClient.GetEnrollmentStatus(userID, activationCode)); },
                    int.MaxValue,
                    null));
            }

            /// <summary>
            /// The only wrapper with its own attempt budget: getCapabilitiesRetryCount extra
            /// attempts, independent of automaticRetryOnFailure. With the default of 2 this makes
            /// three tries, and with 0 it makes one.
            /// </summary>
            public Authentication.ResultAuthenticationCapabilities GetAuthenticationCapabilities(Authentication.UserIdentity userIdentity, Authentication.ClientIpSource sourceIP, string serviceTrustToken)
            {
                return (RetryableMethod<Authentication.ResultAuthenticationCapabilities>(
                    delegate() { return (this.actualClient.GetAuthenticationCapabilities(userIdentity, sourceIP, serviceTrustToken)); },
                    this.configuration.getCapabilitiesRetryCount,
                    null));
            }

            /// <summary>
            /// Has no value to return, so it goes through the Action overload of RetryableMethod,
            /// with the default attempt count and no translator.
            /// </summary>
            public void RequestSmsPasscodes(UserIdentity userIdentity, ClientIpSource sourceIP, string targetDeviceId)
            {
                this.RetryableMethod(delegate() { this.actualClient.RequestSmsPasscodes(userIdentity, sourceIP, targetDeviceId); });
            }

            /// <summary>
            /// Uses the failure translator. A timeout, or a Permit or Deny decision from the
            /// policy, comes back as an ordinary result rather than an exception. Only failures the
            /// policy answers with KeepTrying use up attempts, and they are rethrown when the
            /// attempts run out or a connect failure or 5xx response ends the loop early.
            /// </summary>
            public Authentication.AuthenticateResult Authenticate(UserIdentity userIdentity, Authentication.AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo, string issuer)
            {
                return (RetryableMethod<Authentication.AuthenticateResult>(
                    delegate() { return (this.actualClient.Authenticate(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo, issuer)); },
                    int.MaxValue,
                    TranslateWaitforstatusFailureToAuthenticateResult));
            }

            /// <summary>
            /// No translator here: a failure to start is rethrown after the retries.
            /// AuthenticationWorker then passes it through the status translator itself.
            /// </summary>
            public string Authenticate_Start(UserIdentity userIdentity, Authentication.AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo, string issuer)
            {
                return (RetryableMethod<string>(
                    delegate() { return (this.actualClient.Authenticate_Start(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo, issuer)); },
                    int.MaxValue,
                    null));
            }

            /// <summary>
            /// Polled repeatedly by AuthenticationWorker. Because of the translator, a timeout or a
            /// policy decision is returned as a result, not thrown. The worker then treats it like
            /// a server reply: an allowed result ends the login, and a result that is not in
            /// progress stops the polling.
            /// </summary>
            public Authentication.AuthenticateResult Authenticate_WaitForStatusChange(string transactionId)
            {
                return (RetryableMethod<Authentication.AuthenticateResult>(
                    delegate() { return (this.actualClient.Authenticate_WaitForStatusChange(transactionId)); },
                    int.MaxValue,
                    TranslateWaitforstatusFailureToAuthenticateResult));
            }

            /// <summary>
            /// The NoThrow variants pass a delegate to the RawClient's CallValnovanMethodNoThrow,
            /// which packs the outcome into a Result. AuthenticationWorker reads its succeeded,
            /// result, error and cancelled members. Most of these delegates call this class's
            /// retrying methods first.
            /// </summary>
            public Result<bool> IsServiceAvailableNoThrow()
            {
                return (this.actualClient.CallValnovanMethodNoThrow<bool>(
                    delegate() { return (this.IsServiceAvailable()); }));
            }

            public Result<DateTime> GetServiceTimeNoThrow()
            {
                return (this.actualClient.CallValnovanMethodNoThrow<DateTime>(
                    delegate() { return (this.actualClient.GetServiceTime()); }));
            }

            public Result<bool> IsServiceLicensedNoThrow()
            {
                return (this.actualClient.CallValnovanMethodNoThrow<bool>(
                    delegate() { return (this.IsServiceLicensed()); }));
            }

            public Result<Image> GetLogoNoThrow()
            {
                return (this.actualClient.CallValnovanMethodNoThrow<Image>(
                    delegate() { return (this.GetLogo()); }));
            }

            public Result<System.Windows.Controls.Image> GetLogoWpfNoThrow()
            {
                return (this.actualClient.CallValnovanMethodNoThrow<System.Windows.Controls.Image>(
                    delegate() { return (this.GetLogoWpf()); }));
            }

            public Result<Authentication.ResultEnroll> EnrollUserNoThrow(string username, TimeSpan enrollmentValidityPeriod)
            {
                return (this.actualClient.CallValnovanMethodNoThrow<Authentication.ResultEnroll>(
                    delegate() { return (this.EnrollUser(username, enrollmentValidityPeriod)); }));
            }

            public Result<Authentication.ResultEnroll> EnrollRandomUserNoThrow(TimeSpan enrollmentValidityPeriod)
            {
                return (this.actualClient.CallValnovanMethodNoThrow<Authentication.ResultEnroll>(
                    delegate() { return (this.EnrollRandomUser(enrollmentValidityPeriod)); }));
            }

            public Result<Authentication.EnrollmentStatus> GetEnrollmentStatusNoThrow(string userID, Uri activationCode)
            {
                return (this.actualClient.CallValnovanMethodNoThrow<Authentication.EnrollmentStatus>(
                    delegate() { return (this.actualClient.GetEnrollmentStatus(userID, activationCode)); }));
            }

            public Result<Authentication.ResultAuthenticationCapabilities> GetAuthenticationCapabilitiesNoThrow(Authentication.UserIdentity userIdentity, Authentication.ClientIpSource sourceIP, string serviceTrustToken)
            {
                return (this.actualClient.CallValnovanMethodNoThrow<Authentication.ResultAuthenticationCapabilities>(
                    delegate() { return (this.GetAuthenticationCapabilities(userIdentity, sourceIP, serviceTrustToken)); }));
            }

            /// <summary>
            /// The delegate returns true after the void call, so the request fits
            /// Result&lt;bool&gt;. AuthenticateTransaction.RequestSmsPasscodes reads only succeeded
            /// and error. This delegate calls the RawClient directly, so there is a single attempt.
            /// </summary>
            public Result<bool> RequestSmsPasscodesNoThrow(UserIdentity userIdentity, ClientIpSource sourceIP, string targetDeviceId)
            {
                return (this.actualClient.CallValnovanMethodNoThrow<bool>(
                    delegate() { this.actualClient.RequestSmsPasscodes(userIdentity, sourceIP, targetDeviceId); return (true); }));
            }

            public Result<Authentication.AuthenticateResult> AuthenticateNoThrow(UserIdentity userIdentity, Authentication.AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo, string issuer)
            {
                return (this.actualClient.CallValnovanMethodNoThrow<Authentication.AuthenticateResult>(
                    delegate() { return (this.Authenticate(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo, issuer)); }));
            }

            public Result<string> Authenticate_StartNoThrow(UserIdentity userIdentity, Authentication.AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo, string issuer)
            {
                return (this.actualClient.CallValnovanMethodNoThrow<string>(
                    delegate() { return (this.Authenticate_Start(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo, issuer)); }));
            }

            public Result<Authentication.AuthenticateResult> Authenticate_WaitForStatusChangeNoThrow(string transactionId)
            {
                return (this.actualClient.CallValnovanMethodNoThrow<Authentication.AuthenticateResult>(
                    delegate() { return (this.Authenticate_WaitForStatusChange(transactionId)); }));
            }

            /// <summary>
            /// Set only by Initialize and cleared by Dispose. RetryableMethod reads the retry
            /// settings from it, and both translators read failPolicy and host from it.
            /// </summary>
            public Authentication.Configuration configuration
            {
                get;
                private set;
            }

            /// <summary>
            /// Stored on the RawClient. RetryableMethod makes no further attempts while it is true.
            /// AuthenticationWorker sets it back to false when it recovers from a cancel, so that
            /// the next authentication's calls can run.
            /// </summary>
            public bool lastCallCancelled
            {
                get { return (this.actualClient.lastCallCancelled); }
                set { this.actualClient.lastCallCancelled = value; }
            }

            /// <summary>
            /// Read from the RawClient. GetSourceIpString sends this address when the source is
            /// Automatic.
            /// </summary>
            public IPAddress clientIpAddress
            {
                get { return (this.actualClient.clientIpAddress); }
            }            

            /// <summary>
            /// A generic wrapper allowing retrying calls.
            /// </summary>
            /// <typeparam name="T">data type of the method's return value</typeparam>
            /// <param name="apiCallToRetry">Method to be retried.</param>
            /// <param name="noRetries">The number of additional retry attempts allowed in case of failure.  Default uses the configured retry settings.</param>
            /// <param name="translateFailureToResult">Delegate that is passed the exception from failure and a pending result object.
            /// Returning true ends the retries and uses the value in the result parameter as the return value; setting retryMethod
            /// to false stops further retries.  Defaults to null.</param>
            /// <returns>Result of apiCallToRetry</returns>
            T RetryableMethod<T>(Func<T> apiCallToRetry, int noRetries = int.MaxValue, FailureToResultTranslator<T> translateFailureToResult = null)
            {
                // index counts attempts made so far. The loop stops as soon as any of its four
                // exit conditions holds.
                var index = 0;
                // Attempt count: int.MaxValue uses the configuration, giving
                // automaticRetryOnFailure_Count + 1 when automatic retry is on and 1 otherwise.
                // Any other value n gives n + 1. Example: the defaults (retry on, count 2) give 3
                // attempts, and a preauth retry count of 0 gives 1.
                var totalRetries = (noRetries == int.MaxValue) ? ((this.configuration.automaticRetryOnFailure)? (this.configuration.automaticRetryOnFailure_Count + 1): 1) : (noRetries + 1);
                var returnVal = default(T);
                Exception exception = ValnovanUtil.NotYetInitialized;
                var stopRetrying = false;
                var done = false;
                var retryMethod = true;

                // Ends on the first success, when the translator finishes or forbids retrying,
                // after a transport error that stops retrying, or when the RawClient reports its
                // last call as cancelled. lastCallCancelled is checked before every attempt,
                // including the first.
                for (; index < totalRetries && !done && !stopRetrying && !this.lastCallCancelled; ++index)
                {
                    try
                    {
                        returnVal = apiCallToRetry();
                        // Clearing the exception on success matters when earlier attempts failed:
                        // otherwise the rethrow after the loop would fire on a call that finally
                        // succeeded.
                        exception = null;
                        done = true;
                    }
                    catch (Exception thrown)
                    {
                        // Every failed attempt is logged before any decision is made, so a call
                        // retried three times leaves three log entries.
                        ValnovanUtil.Logger.globalLogger.WriteException(thrown, "calling RetryableMethod method");
                        exception = thrown;

                        if (translateFailureToResult != null)
                        {
                            // The translator may replace returnVal through the ref parameter. When
                            // it returns true the loop ends, and that value is returned even
                            // though the call threw.
                            done = translateFailureToResult(thrown, ref returnVal, out retryMethod);
                        }

                        // Without a translator, retryMethod keeps its starting value of true, so
                        // only the attempt count, cancellation or the transport checks below can
                        // end the loop.
                        stopRetrying = !retryMethod;

                        // Transport checks apply only to failures not already turned into a
                        // result. ConnectFailure stops retrying. An HTTP response of 500 or above
                        // stops retrying. A response below 500, or a WebException with no HTTP
                        // response, is tried again. Example: a 503 reply fails once and is
                        // rethrown; a 404 is tried again up to the limit.
                        if (!done && exception != null)
                        {
                            var exceptionWeb = exception as WebException;

                            if (exceptionWeb != null)
                            {
                                if (exceptionWeb.Status == WebExceptionStatus.ConnectFailure)
                                {
                                    stopRetrying = true;
                                }
                                else
                                {
                                    var httpWebResponse = exceptionWeb.Response as HttpWebResponse;

                                    if (httpWebResponse != null)
                                    {
                                        stopRetrying = ((int)httpWebResponse.StatusCode >= 500);
                                    }
                                }
                            }
                        }
                    }
                }

                // When no attempt succeeded or was translated into a result, the last failure is
                // rethrown with its original stack trace, so callers see the RawClient's exception
                // rather than a wrapper.
                if (!done && exception != null)
                {
                    ValnovanUtil.RethrowExceptionSameStackTrace(exception);
                }

                return (returnVal);
            }

            void RetryableMethod(Action apiCallToRetry)
            {
                // Adapts a void call to the generic loop by returning false, a value that is then
                // thrown away. It uses the configured attempt count and no translator.
                this.RetryableMethod(delegate() { apiCallToRetry(); return (false);}, int.MaxValue, null);
            }
        }

        /// <summary>
        /// A single authentication attempt, run on a background worker thread.
        /// </summary>
        /// <remarks>It is intended to be created once for each authentication attempt, configured, and then
        /// started either with Wait, which blocks until done, or with StartGetCapabilities and StartAuthentication.
        /// Callers can watch key status properties through the INotifyPropertyChanged interface, including the list
        /// of available devices. The factor, target device and passcode should be set before authentication starts.</remarks>
        public class AuthenticateTransaction : GuiBase, IDisposable
        {
            /// <summary>
            /// The Client that makes every remote call for this transaction. Setting cancelled to
            /// true calls its Cancel, and Dispose sets this field to null without disposing the
            /// client.
            /// </summary>
            Client property_parentClient;
            /// <summary>
            /// Runs AuthenticationWorker on its own thread. StartGetCapabilities starts it. Dispose
            /// requests cancellation, waits for the thread and aborts it if it is still running.
            /// </summary>
            ValnovanUtil.AbortableBackgroundWorker worker;
            /// <summary>
            /// Starts as Ready, the first enum member. That default is what lets the constructor
            /// assign factor through its state-checked setter.
            /// </summary>
            AuthenticateTransaction.State property_state;

            /// <summary>
            /// Guards every property read and write. The worker thread writes through the same
            /// setters, so readers on other threads get whole values. Dispose sets it to null as
            /// its final step.
            /// </summary>
            object internalLock = new object();
            /// <summary>
            /// One object for the life of the transaction. UpdateAuthenticationResult copies values
            /// into it rather than replacing it, so handlers attached to its own PropertyChanged,
            /// as in Wait, keep receiving changes.
            /// </summary>
            volatile AuthenticateResult property_authenticationResult = new AuthenticateResult();
            /// <summary>
            /// Every result reported for the current authentication, in order. It is cleared each
            /// time a new authentication starts.
            /// </summary>
            WorkerThreadObservableCollection<AuthenticateResult> property_statusResults = new WorkerThreadObservableCollection<AuthenticateResult>();
            /// <summary>
            /// Filled by the worker from the capabilities reply before the state reaches
            /// WaitingForAuthenticationRequest, and not refilled later.
            /// </summary>
            WorkerThreadObservableCollection<Device> property_availableDevices = new WorkerThreadObservableCollection<Device>();
            /// <summary>
            /// Identity, source IP, push display data, stored trust token and issuer are all fixed
            /// at construction. They are passed unchanged to every capabilities, SMS and
            /// authentication call.
            /// </summary>
            Authentication.UserIdentity authUserIdentity;
            Authentication.ClientIpSource authSourceIP;
            Authentication.PushParameters authPushInfo;
            string submittedServiceTrustToken;
            string issuer;
            volatile string property_transactionId;
            /// <summary>
            /// A manual-reset event. Once set it stays signalled until the worker resets it to
            /// recover from a cancel, so both the worker's WaitAny and the cancelled getter see it.
            /// </summary>
            EventWaitHandle cancellationEvent = new ManualResetEvent(false);
            /// <summary>
            /// An auto-reset event. StartAuthentication sets it and the worker's WaitAny consumes
            /// it, so each set starts exactly one authentication attempt.
            /// </summary>
            AutoResetEvent startAuthenticationEvent = new AutoResetEvent(false);
            volatile Exception property_failureException;
            volatile bool property_gotCapabilities;
            volatile bool property_knownUser;
            volatile bool property_canAuthenticate;
            volatile bool property_canBypass;
            volatile AuthenticationMethod property_factor;
            volatile string property_targetDeviceId;
            volatile string property_passcode;
            volatile Uri property_mobileEnrollmentUrl;
            volatile string property_enrollmentStatusMessage;
            volatile bool property_cancelStopsCurrentAuthenticationBeforeDone = true;
            /// <summary>
            /// Set by the worker when the cancel arrived while starting or polling an attempt,
            /// rather than while waiting for a request. It decides between restarting and
            /// finishing, and is cleared at the top of each waiting cycle.
            /// </summary>
            volatile bool cancelDuringAuthentication = false;

            /// <summary>
            /// Authentication method to use for this transaction.
            /// 
            /// May only be changed while the transaction is in Ready or WaitingForAuthenticationRequest state; otherwise
            /// failureException is set to an InvalidOperationException.
            /// </summary>
            public AuthenticationMethod factor
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_factor);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set
                {
                    lock (this.internalLock)
                    {
                        // factor, targetDeviceId and passcode all follow this rule. The worker
                        // reads them once, right after the start event, so a change during
                        // Authenticating or Done would not be used and is refused instead.
                        if (this.state == State.Ready ||
                            this.state == State.WaitingForAuthenticationRequest)
                        {
                            if (this.property_factor != value)
                            {
                                this.property_factor = value;
                                this.NotifyPropertyChangedFromSetter();
                            }
                        }
                        else
                        {
                            // DoNothrow returns the exception the lambda throws. The error is
                            // therefore recorded in failureException, which also raises
                            // NonResultFailure, and the caller of the setter sees no exception.
                            this.failureException = ValnovanUtil.DoNothrow(() => { throw new InvalidOperationException("Property factor can only be changed while in ready or waiting for authentication."); });
                        }
                    }
                }
            }

            /// <summary>
            /// Specific device/token to use in authentication.
            /// 
            /// May only be changed while the transaction is in Ready or WaitingForAuthenticationRequest state; otherwise
            /// failureException is set to an InvalidOperationException.
            /// 
            /// This should be set to one of the availableDevices.  Otherwise, authentication may fail.
            /// </summary>
            public string targetDeviceId
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_targetDeviceId);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set
                {
                    lock (this.internalLock)
                    {
                        if (this.state == State.Ready ||
                            this.state == State.WaitingForAuthenticationRequest)
                        {
                            // string.Equals with two nulls returns true, so assigning null while
                            // the value is already null raises no notification.
                            if (!string.Equals(this.property_targetDeviceId, value))
                            {
                                this.property_targetDeviceId = value;
                                this.NotifyPropertyChangedFromSetter();
                            }
                        }
                        else
                        {
                            this.failureException = ValnovanUtil.DoNothrow(() => { throw new InvalidOperationException("Property targetDeviceId can only be changed while in ready or waiting for authentication."); });
                        }
                    }
                }
            }

            /// <summary>
            /// Passcode to use if passcode authentication method is active.
            /// 
            /// May only be changed while the transaction is in Ready or WaitingForAuthenticationRequest state; otherwise
            /// failureException is set to an InvalidOperationException.
            /// </summary>
            public string passcode
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_passcode);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set
                {
                    lock (this.internalLock)
                    {
                        if (this.state == State.Ready ||
                            this.state == State.WaitingForAuthenticationRequest)
                        {
                            // Compared as strings, so assigning an equal passcode again does not
                            // notify.
                            if (!string.Equals(this.property_passcode, value))
                            {
                                this.property_passcode = value;
                                this.NotifyPropertyChangedFromSetter();
                            }
                        }
                        else
                        {
                            this.failureException = ValnovanUtil.DoNothrow(() => { throw new InvalidOperationException("Property passcode can only be changed while in ready or waiting for authentication."); });
                        }
                    }
                }
            }

            /// <summary>
            /// When true, a cancel during authentication stops the current authentication, reports a cancelled result that
            /// is still in progress, and returns to waiting for a new authentication request instead of ending the transaction.
            /// 
            /// Default for object is true.
            /// </summary>
            public bool cancelStopsCurrentAuthenticationBeforeDone
            {
                get
                {
                    lock (this.internalLock)
                    {
                        return (this.property_cancelStopsCurrentAuthenticationBeforeDone);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set
                {
                    lock (this.internalLock)
                    {
                        // No state check here: this value can change at any time, and the worker
                        // reads it afresh at each cancel decision.
                        if (this.property_cancelStopsCurrentAuthenticationBeforeDone != value)
                        {
                            this.property_cancelStopsCurrentAuthenticationBeforeDone = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// A flag that indicates that the transaction got authorization capabilities from Valnovan.
            /// 
            /// This value will always be false before the GetCapabilities call finishes and the Ready -> WaitingForAuthenticationRequest state change
            /// completes, which can be detected via the state property.
            /// </summary>
            public bool gotCapabilities
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_gotCapabilities);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private set
                {
                    lock (this.internalLock)
                    {
                        // Private setters like this one are called only by the worker thread, in
                        // the capabilities phase before the waiting state is published.
                        if (this.property_gotCapabilities != value)
                        {
                            this.property_gotCapabilities = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// Whether the capabilities request returned a known user account.
            /// 
            /// This value is only valid once state has reached WaitingForAuthenticationRequest state.
            /// </summary>
            public bool knownUser
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_knownUser);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private set
                {
                    lock (this.internalLock)
                    {
                        if (this.property_knownUser != value)
                        {
                            this.property_knownUser = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// Whether the capabilities request returned that the user can authenticate.  If false, authentication will
            /// not be attempted.
            /// 
            /// This value is only valid once state has reached WaitingForAuthenticationRequest state.
            /// </summary>
            public bool canAuthenticate
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_canAuthenticate);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private set
                {
                    lock (this.internalLock)
                    {
                        if (this.property_canAuthenticate != value)
                        {
                            this.property_canAuthenticate = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// Whether the capabilities request returned that the user can bypass authentication.  If true, the user is
            /// allowed without further authentication.
            /// 
            /// This value is only valid once state has reached WaitingForAuthenticationRequest state.
            /// </summary>
            public bool canBypass
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_canBypass);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private set
                {
                    lock (this.internalLock)
                    {
                        if (this.property_canBypass != value)
                        {
                            this.property_canBypass = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// List of available authentication devices for selection.
            /// 
            /// This collection can be bound to with WPF even though it is updated from the worker thread.
            /// 
            /// This value is only valid once state has reached WaitingForAuthenticationRequest state.
            /// </summary>
            public ObservableCollection<Device> availableDevices
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_availableDevices);
                    }
                }
            }

            /// <summary>
            /// URL that can move a user with no methods available to enroll in Valnovan.
            /// 
            /// This value is only valid once state has reached WaitingForAuthenticationRequest state.
            /// </summary>
            public Uri mobileEnrollmentUrl
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_mobileEnrollmentUrl);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private set
                {
                    lock (this.internalLock)
                    {
                        if (this.property_mobileEnrollmentUrl != value)
                        {
                            this.property_mobileEnrollmentUrl = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// Status message received from Valnovan with the capabilities.
            /// 
            /// This value is only valid once state has reached WaitingForAuthenticationRequest state.
            /// </summary>
            public string enrollmentStatusMessage
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_enrollmentStatusMessage);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private set
                {
                    lock (this.internalLock)
                    {
                        if (!string.Equals(this.property_enrollmentStatusMessage, value))
                        {
                            this.property_enrollmentStatusMessage = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// If transaction is doing authentication, this property contains the associated Valnovan transaction ID.
            /// 
            /// This value is only valid once authentication has been requested and state has reached Authenticating.
            /// </summary>
            public string transactionId
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_transactionId);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private set
                {
                    lock (this.internalLock)
                    {
                        if (this.property_transactionId != value)
                        {
                            this.property_transactionId = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// Current authentication result, updated as status changes arrive from Valnovan.
            /// </summary>
            public AuthenticateResult authenticationResult
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_authenticationResult);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private set
                {
                    lock (this.internalLock)
                    {
                        // Compares references, then stores a clone of the value.
                        if (this.property_authenticationResult != value)
                        {
                            this.property_authenticationResult = (AuthenticateResult)value.Clone();
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// A list of all authentication results received for the current authentication so far.
            /// 
            /// This may be bound to a WPF window, and will update when new results are added to the collection.
            /// 
            /// This value is only valid once authentication has been requested and state has reached Authenticating.
            /// </summary>
            public ObservableCollection<AuthenticateResult> authenticationStatusUpdates
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_statusResults);
                    }
                }
            }

            /// <summary>
            /// Authentication transaction state as it proceeds from creation until it is done.
            /// 
            /// Use the PropertyChanged event to be told about changes in the state instead of repeatedly polling the object for it.
            /// </summary>
            [DataContract]
            public enum State
            {
                [EnumMember()]
                Ready,

                [EnumMember()]
                GettingCapabilities,

                [EnumMember()]
                WaitingForAuthenticationRequest,

                [EnumMember()]
                Authenticating,

                [EnumMember()]
                Done
            }

            /// <summary>
            /// State as of the time of querying this property.
            /// </summary>
            public AuthenticateTransaction.State state
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_state);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private set
                {
                    lock (this.internalLock)
                    {

                        if (this.property_state != value)
                        {
                            this.property_state = value;
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }

            /// <summary>
            /// True once the cancellation event has been set.  Setting it sets the event and cancels the client's current call.
            /// </summary>
            public bool cancelled
            {
                get
                {
                    lock (this.internalLock)
                    {

                        // Reads the manual-reset event without blocking. It becomes false again
                        // after the worker resets the event to restart after a cancel.
                        return (this.cancellationEvent.WaitOne(0));
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private set
                {
                    lock (this.internalLock)
                    {

                        // Every assignment to this property in this class is true. When the event
                        // is not yet set, this signals it, cancels the client's current call and
                        // notifies. When it is already set, nothing happens.
                        if (this.cancellationEvent.WaitOne(0) != value)
                        {
                            this.cancellationEvent.Set();
                            this.property_parentClient.Cancel();
                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }


            /// <summary>
            /// Handler for failures that do not produce an authentication result.
            /// </summary>
            public delegate void FailureOccurredHandler(Exception failureException);
            /// <summary>
            /// Raised in two ways: by the failureException setter for each new exception, and
            /// directly by the worker for start or status failures the policy left undecided. In
            /// the second case failureException itself does not change.
            /// </summary>
            public event FailureOccurredHandler NonResultFailure;
            public Exception failureException
            {
                get
                {
                    lock (this.internalLock)
                    {

                        return (this.property_failureException);
                    }
                }

                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                private set
                {
                    lock (this.internalLock)
                    {
                        // NonResultFailure is raised while the lock is held and before
                        // PropertyChanged, on the thread that recorded the failure: the worker, or
                        // the thread that called a setter or method.
                        if (this.property_failureException != value)
                        {
                            this.property_failureException = value;

                            if (this.NonResultFailure != null)
                            {
                                this.NonResultFailure(this.property_failureException);
                            }

                            this.NotifyPropertyChangedFromSetter();
                        }
                    }
                }
            }            

            /// <summary>
            /// Parent client used to create this transaction.
            /// </summary>
            public Client parentClient
            {
                get
                {
                    return (this.property_parentClient);
                }
            }

            /// <summary>
            /// User name or ID being authenticated.
            /// </summary>
            public UserIdentity userIdentity
            {
                get
                {
                    return (this.authUserIdentity);
                }
            }

            /// <summary>
            /// Only the client and the identity are required. A null source IP sends no ipaddr, and
            /// null push info, trust token or issuer are simply left out of requests. The worker is
            /// created here but not started, so nothing contacts the service until
            /// StartGetCapabilities or Wait.
            /// </summary>
            public AuthenticateTransaction(Client newParentClient, UserIdentity newUserIdentity, ClientIpSource newSourceIP, PushParameters newPushInfo, string storedTrustToken, string newIssuer)
            {
                if (newParentClient == null)
                {
                    throw new ArgumentNullException("newParentClient");
                }

                if (newUserIdentity == null)
                {
                    throw new ArgumentNullException("newUserIdentity");
                }

                // Goes through the state-checked setter, which accepts it because state is still
                // Ready. Push requires a device ID when authentication starts, so targetDeviceId
                // must be set unless factor is changed first.
                this.factor = AuthenticationMethod.Push;
                this.authUserIdentity = newUserIdentity;
                this.authSourceIP = newSourceIP;
                this.authPushInfo = newPushInfo;
                this.submittedServiceTrustToken = storedTrustToken;
                this.issuer = newIssuer;
                this.property_parentClient = newParentClient;
                this.worker = new AbortableBackgroundWorker();
                this.worker.DoWork += new System.ComponentModel.DoWorkEventHandler(AuthenticationWorker);
                // Progress reporting and cancellation are enabled on the worker. Dispose and
                // Cancel call CancelAsync, which needs WorkerSupportsCancellation.
                this.worker.WorkerReportsProgress = true;
                this.worker.WorkerSupportsCancellation = true;
                this.worker.name = "Valnovan Authentication Worker";
            }

            ~AuthenticateTransaction()
            {
                // Cleanup for a transaction that was never disposed.
                this.Dispose(false);
            }

            /// <summary>
            /// Shuts down background thread and waits for it to terminate, releases unmanaged resources managed by this object.
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Cancels the background thread, waiting up to three seconds before aborting it, releases the events
            /// and clears the state of this object.
            /// </summary>
            private void Dispose(bool calledFromDispose)
            {
                // Only a busy worker needs stopping. CancelAsync sets the worker's cancellation
                // flag, and setting the event wakes the worker from WaitAny. The thread then gets
                // a bounded join before Abort, and the worker's catch block handles the abort.
                if (this.worker != null)
                {
                    if (this.worker.IsBusy)
                    {
                        try
                        {
                            this.worker.CancelAsync();
                            this.cancellationEvent.Set();

                            // give 3000 ms - otherwise, worker thread likely hung talking to valnovan
                            if (!this.worker.workerThread.Join(3000))
                            {
                                // kill abruptly
                                this.worker.Abort();
                            }

                        }
                        catch (Exception thrown)
                        {
                            ValnovanUtil.Logger.globalLogger.WriteException(thrown);
                        }
                    }

                    this.worker.Dispose();
                    this.worker = null;
                }

                // The wait handles are disposed only after the worker has been stopped, joined or
                // aborted.
                if (this.cancellationEvent != null)
                {
                    this.cancellationEvent.Dispose();
                    this.cancellationEvent = null;
                }

                if (this.startAuthenticationEvent != null)
                {
                    this.startAuthenticationEvent.Dispose();
                    this.startAuthenticationEvent = null;
                }

                // Subscribers are removed before the fields are reset, so the state change to Done
                // below reaches no previous handler.
                this.ClearPropertyChanged();
                this.NonResultFailure = null;

                this.authUserIdentity = null;
                this.authSourceIP = null;
                this.authPushInfo = null;
                this.submittedServiceTrustToken = null;
                this.issuer = null;
                this.property_knownUser = false;
                this.property_canAuthenticate = false;
                this.property_canBypass = false;
                this.property_factor = AuthenticationMethod.Unrecognized;
                this.property_targetDeviceId = null;
                this.property_passcode = null;
                this.property_transactionId = null;
                this.property_authenticationResult = null;                
                
                this.property_statusResults = null;

                this.property_availableDevices = null;

                this.property_mobileEnrollmentUrl = null;
                this.property_enrollmentStatusMessage = null;
                this.property_cancelStopsCurrentAuthenticationBeforeDone = false;
                this.cancelDuringAuthentication = false;
                this.property_failureException = null;
                this.property_parentClient = null;
                // Goes through the locked setter, so it has to come before internalLock is set to
                // null on the next line.
                this.state = State.Done;
                this.internalLock = null;
            }

            /// <summary>
            /// Background thread that gets the capabilities and then performs authentication when it is requested.
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="args"></param>
            private void AuthenticationWorker(Object sender, System.ComponentModel.DoWorkEventArgs args)
            {
                // abort ends the outer loop and finishes the transaction. stopPolling ends the
                // polling of one attempt. failureResult holds any result built here before it is
                // published.
                bool abort = false;
                bool stopPolling = false;
                AuthenticateResult failureResult = null;

                // Order matters: WaitAny returns 0 for a start request and 1 for a cancel. When
                // both are signalled it returns the lower index, so a pending start is taken
                // first.
                var waitHandles = new WaitHandle[2];

                waitHandles[0] = this.startAuthenticationEvent;
                waitHandles[1] = this.cancellationEvent;

                try
                {
                    // Published before the remote call, so observers can tell the preauth is
                    // running. The call's attempt budget is the configured
                    // getCapabilitiesRetryCount.
                    this.state = State.GettingCapabilities;
                    var capabilitiesResult = this.parentClient.GetAuthenticationCapabilitiesNoThrow(this.authUserIdentity, this.authSourceIP, this.submittedServiceTrustToken);

                    // treat cancelled during preauth like a failure, but update capabilities with it
                    if (capabilitiesResult.result != null)
                    {
                        // Copies the flags derived by ResultAuthenticationCapabilities. Example: a
                        // preauth result of allow gives canBypass true and canAuthenticate true. A
                        // result of deny gives canAuthenticate false, and knownUser true unless
                        // the message contains "not enrolled".
                        this.canBypass = capabilitiesResult.result.canBypassAuthentication;
                        this.canAuthenticate = capabilitiesResult.result.canAuthenticate;
                        this.knownUser = capabilitiesResult.result.knownUser;

                        if (capabilitiesResult.result.devices != null)
                        {
                            foreach (var device in capabilitiesResult.result.devices)
                            {
                                this.availableDevices.Add(device);
                            }
                        }

                        this.mobileEnrollmentUrl = capabilitiesResult.result.mobileEnrollmentUrl;
                        this.enrollmentStatusMessage = capabilitiesResult.result.statusMessage;
                    }


                    // gotCapabilities is set only on success. It stays false when the preauth
                    // failed or was cancelled, whatever was copied above.
                    if (capabilitiesResult.succeeded)
                    {
                        this.gotCapabilities = true;

                        // A user who cannot authenticate ends with no result published, so
                        // authenticationResult keeps its starting values (not allowed,
                        // Unrecognized status). A bypass user is allowed at once with the
                        // service's message. Anyone else, including a preauth result of enroll,
                        // goes on to wait for a request.
                        if (capabilitiesResult.result.canAuthenticate == false)
                        {
                            abort = true;
                        }
                        else if (capabilitiesResult.result.canBypassAuthentication)
                        {
                            // Published through the same update path as server replies.
                            // authenticationResult.allow becomes true, and one entry is added to
                            // the status history.
                            failureResult = new AuthenticateResult();
                            failureResult.allow = true;
                            failureResult.inProgress = false;
                            failureResult.statusType = AuthenticationStatus.Allow;
                            failureResult.statusDescription = capabilitiesResult.result.statusMessage;
                            this.UpdateAuthenticationResult(failureResult);
                            abort = true;
                        }
                        else
                        {
                            abort = false;
                        }
                    }
                    else
                    {
                        // A failed preauth that was not cancelled is decided by the capabilities
                        // side of the fail policy. A cancelled one only records the cancellation.
                        // In both cases the transaction finishes without reaching the waiting
                        // state.
                        if (!capabilitiesResult.cancelled)
                        {
                            failureResult = this.parentClient.TranslateGetcapabilitiesFailureToAuthenticateResult(capabilitiesResult.error);

                            this.UpdateAuthenticationResult(failureResult);                        
                        }
                        else
                        {
                            this.cancelled = true;
                        }

                        abort = true;                    
                    }

                    while (!abort)
                    {
                        // Each pass publishes WaitingForAuthenticationRequest, which Wait and
                        // bound GUIs watch for, and then blocks until StartAuthentication or
                        // Cancel signals.
                        this.state = State.WaitingForAuthenticationRequest;
                        this.cancelDuringAuthentication = false;

                        if (WaitHandle.WaitAny(waitHandles) == 0)
                        {
                            // Cleared before the state changes, so observers of Authenticating see
                            // only the entries of this attempt.
                            this.authenticationStatusUpdates.Clear();

                            this.state = State.Authenticating;

                            // factor, targetDeviceId and passcode are read once here, after the
                            // start event. Their setters refuse changes until the state returns to
                            // waiting.
                            var startResult = this.parentClient.Authenticate_StartNoThrow(this.authUserIdentity, this.factor, this.authSourceIP, this.targetDeviceId, this.passcode, this.authPushInfo, this.issuer);

                            if (startResult.succeeded)
                            {
                                this.transactionId = startResult.result;

                                stopPolling = false;

                                while (!stopPolling)
                                {
                                    // Each call asks for the status once. The Client has already
                                    // applied its retries and failure translator, so timeouts and
                                    // policy decisions normally arrive here as successful results
                                    // and not through the failure branch.
                                    var statusResult = this.parentClient.Authenticate_WaitForStatusChangeNoThrow(this.transactionId);

                                    if (statusResult.succeeded)
                                    {
                                        this.UpdateAuthenticationResult(statusResult.result);
                                    }
                                    else
                                    {
                                        if (!statusResult.cancelled)
                                        {
                                            // The Client's translator has already seen every
                                            // exception that reaches this point and left it
                                            // undecided, so translating it again usually gives
                                            // null. The failure is then reported through
                                            // NonResultFailure, and the worker goes back to
                                            // waiting. A non-null result is published, and it ends
                                            // the transaction unless it came from a timeout.
                                            failureResult = this.parentClient.TranslateWaitforstatusFailureToAuthenticateResult(statusResult.error);

                                            if (failureResult != null)
                                            {
                                                this.UpdateAuthenticationResult(failureResult);

                                                if (!(statusResult.error is TimeoutException))
                                                {
                                                    abort = true;
                                                }
                                            }
                                            else if (this.NonResultFailure != null)
                                            {
                                                this.NonResultFailure(statusResult.error);
                                            }
                                        }
                                        else
                                        {
                                            // A cancel during polling is recorded so that the
                                            // checks after this attempt can restart or finish the
                                            // transaction.
                                            this.cancelDuringAuthentication = true;
                                        }

                                        stopPolling = true;
                                    }

                                    if (statusResult.result != null)
                                    {
                                        // stop polling once allowed or no longer in progress
                                        if (statusResult.result.allow || 
                                            !statusResult.result.inProgress)
                                        {
                                            stopPolling = true;
                                        }
                                    }

                                    if (statusResult.cancelled && this.cancelStopsCurrentAuthenticationBeforeDone)
                                    {
                                        // reset cancellation event, but set an authentication cancelled event into the fields
                                        this.cancellationEvent.Reset();
                                        // The flag is cleared together with the event; otherwise
                                        // RetryableMethod would refuse the calls of the next
                                        // authentication.
                                        this.parentClient.lastCallCancelled = false;
                                        // Because the event was reset here, the cancelled check
                                        // after polling sees false and the outer loop simply
                                        // returns to waiting. The restart block below therefore
                                        // runs only for a cancel that arrived while the attempt
                                        // was starting.
                                        failureResult = new AuthenticateResult();
                                        failureResult.guiAuthenticationCancelled = true;
                                        failureResult.inProgress = true;
                                        this.UpdateAuthenticationResult(failureResult);
                                    }
                                }
                            }
                            else if (!startResult.cancelled)
                            {
                                // A failed start also goes through the status translator. Permit
                                // or Deny ends the transaction with that result, and so does the
                                // Timeout result a TimeoutException produces here. An undecided
                                // failure is only reported, and the worker then waits for another
                                // request.
                                failureResult = this.parentClient.TranslateWaitforstatusFailureToAuthenticateResult(startResult.error);

                                if (failureResult != null)
                                {
                                    this.UpdateAuthenticationResult(failureResult);
                                    abort = true;
                                }
                                else if (this.NonResultFailure != null)
                                {
                                    this.NonResultFailure(startResult.error);
                                }
                            }
                            else
                            {
                                // A cancel during start counts as a cancel during authentication.
                                // cancelled is set here so that the restart-or-finish logic below
                                // applies.
                                this.cancelDuringAuthentication = true;
                                this.cancelled = true;
                            }
                        }
                        else
                        {
                            // WaitAny returned 1: Cancel arrived while the worker was waiting for
                            // a request. cancelDuringAuthentication is false in this case, so the
                            // transaction finishes.
                            this.cancelled = true;
                        }

                        // What follows each cycle: an allowed result ends the transaction, and a
                        // cancel while waiting ends it. A cancel during start restarts when
                        // cancelStopsCurrentAuthenticationBeforeDone is true and ends otherwise. A
                        // denied or timed-out attempt with no cancel leaves abort false and
                        // returns to waiting, where another StartAuthentication can try again.
                        if (this.authenticationResult.allow)
                        {
                            abort = true;
                        }
                        else if (this.cancelled)
                        {
                            if (this.cancelDuringAuthentication)
                            {
                                if (this.cancelStopsCurrentAuthenticationBeforeDone)
                                {
                                    // restart
                                    this.cancellationEvent.Reset();
                                    this.parentClient.lastCallCancelled = false;
                                    // Marked in progress because the transaction is not over.
                                    // UpdateAuthenticationResult does not copy
                                    // guiAuthenticationCancelled, so that marker appears only on
                                    // the entry added to authenticationStatusUpdates.
                                    failureResult = new AuthenticateResult();
                                    failureResult.guiAuthenticationCancelled = true;
                                    failureResult.inProgress = true;
                                    this.UpdateAuthenticationResult(failureResult);
                                    abort = false;
                                }
                                else
                                {
                                    abort = true;
                                }
                            }
                            else
                            {
                                abort = true;
                            }
                        }
                    }
                }

                catch (Exception thrown)
                {
                    // Anything that escapes the loop is logged here and turned into a result when
                    // the authentication policy gives one. That includes a ThreadAbortException
                    // from Dispose's Abort.
                    Logger.globalLogger.WriteException(thrown);

                    if (thrown is ThreadAbortException)
                    {
                        // Cancels the pending abort so the method can still publish a result and
                        // set Done; without it the runtime raises the abort again at the end of
                        // the catch block.
                        Thread.ResetAbort();
                    }

                    failureResult = this.parentClient.TranslateWaitforstatusFailureToAuthenticateResult(thrown);

                    if (failureResult != null)
                    {
                        this.UpdateAuthenticationResult(failureResult);
                    }
                    else
                    {
                        // Undecided failures are exposed through failureException, which also
                        // raises NonResultFailure.
                        this.failureException = thrown;
                    }
                }

                // Reached after the try block completes or its catch runs, so observers see Done
                // when the worker finishes.
                this.state = State.Done;
            }

            void UpdateAuthenticationResult(AuthenticateResult newAuthenticationResult)
            {
                // Copies each field into the existing authenticationResult, raising a notification
                // per changed field, and keeps that object's identity. The incoming object itself
                // is appended to the history. Null is ignored, which covers translators that
                // return no result. guiAuthenticationCancelled is not among the copied fields.
                if (newAuthenticationResult != null)
                {
                    this.authenticationResult.allow = newAuthenticationResult.allow;
                    this.authenticationResult.failureException = newAuthenticationResult.failureException;
                    this.authenticationResult.inProgress = newAuthenticationResult.inProgress;
                    this.authenticationResult.serviceTrustToken = newAuthenticationResult.serviceTrustToken;
                    this.authenticationResult.setByRemotingFailurePolicy = newAuthenticationResult.setByRemotingFailurePolicy;
                    this.authenticationResult.statusDescription = newAuthenticationResult.statusDescription;
                    this.authenticationResult.statusType = newAuthenticationResult.statusType;
                    this.authenticationResult.timestamp = newAuthenticationResult.timestamp;
                    this.authenticationResult.samlResponse = newAuthenticationResult.samlResponse;
                    this.authenticationStatusUpdates.Add(newAuthenticationResult);
                }
            }

            /// <summary>
            /// Requests SMS passcodes for the target device.  Only done while waiting for an authentication request.
            /// </summary>
            /// <returns>True if the request succeeded.</returns>
            public bool RequestSmsPasscodes()
            {
                var successful = false;

                // The remote call runs while internalLock is held, so property reads on other
                // threads wait until the SMS request returns. The request is accepted only while
                // waiting for an authentication request, and a failure is recorded in
                // failureException rather than thrown.
                lock (this.internalLock)
                {
                    if (this.state == State.WaitingForAuthenticationRequest)
                    {
                        var result = this.parentClient.RequestSmsPasscodesNoThrow(this.authUserIdentity, this.authSourceIP, this.targetDeviceId);
                        successful = result.succeeded;

                        if (!result.succeeded)
                        {
                            this.failureException = result.error;
                        }
                    }
                }

                return (successful);
            }

            /// <summary>
            /// Cancels the transaction: sets the cancellation event, cancels the client's current call and, if the
            /// worker thread does not finish within 200 ms, requests cancellation of the worker.
            /// </summary>
            public void Cancel()
            {
                // Setting cancelled signals the event and cancels the client's in-flight call. The
                // event is then set again unconditionally. workerThread is null before
                // StartGetCapabilities; in that case only the event changes, and a later
                // StartGetCapabilities refuses to run because the transaction is cancelled.
                lock (this.internalLock)
                {
                    if (!this.cancelled)
                    {
                        this.cancelled = true;
                    }

                    this.cancellationEvent.Set();

                    // Conservative since worker thread can hang and keeps object from shutting down
                    if (this.worker.workerThread != null && !this.worker.workerThread.Join(200))
                    {
                        this.worker.CancelAsync();
                    }
                }
            }

            /// <summary>
            /// Method that gets the capabilities, starts authentication and waits until it is completed or wait time is exceeded.
            /// 
            /// Do not invoke this method from a GUI thread.
            /// </summary>
            /// <returns>False if timed out, otherwise true.</returns>
            internal bool Wait(TimeSpan timeout)
            {
                // Blocks the caller through two phases driven by PropertyChanged. First it waits
                // until capabilities are known (WaitingForAuthenticationRequest) or the
                // transaction is Done. If waiting, it starts authentication and blocks until the
                // state returns to waiting or Done, or the shared result stops being in progress.
                // Each phase gets the full timeout, so a 30-second timeout can block for up to 60
                // seconds.
                var waitCompleteEvent = new ManualResetEvent(false);
                var success = false;

                if (this.state != State.Ready)
                {
                    this.failureException = ValnovanUtil.DoNothrow(() => { throw new InvalidOperationException("Transaction state invalid"); });
                }

                if (timeout == TimeSpan.MaxValue)
                {
                    // WaitOne rejects TimeSpan.MaxValue, which is too large for it. A value of -1
                    // ms is the infinite timeout it accepts.
                    timeout = TimeSpan.FromMilliseconds(-1);
                }

                PropertyChangedEventHandler stateChangedEventHandler = delegate(object sender, System.ComponentModel.PropertyChangedEventArgs args)
                {
                    if (String.Equals(args.PropertyName, "state"))
                    {
                        if (this.state == State.WaitingForAuthenticationRequest || this.state == State.Done)
                        {
                            waitCompleteEvent.Set();
                        }
                    }
                };

                // Subscribed before StartGetCapabilities, so a fast worker cannot change state
                // before the handler is in place.
                this.PropertyChanged += stateChangedEventHandler;

                this.StartGetCapabilities();

                success = waitCompleteEvent.WaitOne(timeout);

                this.PropertyChanged -= stateChangedEventHandler;

                // Authentication starts only after capabilities arrived. A Done state here (cannot
                // authenticate, bypass, or preauth failure) returns true without authenticating,
                // so callers read authenticationResult for the outcome.
                if (success && this.state == State.WaitingForAuthenticationRequest)
                {
                    // Reset because the same event is used again for the second phase.
                    waitCompleteEvent.Reset();

                    PropertyChangedEventHandler authenticateStateChangedEventHandler = delegate(object sender, System.ComponentModel.PropertyChangedEventArgs args)
                    {
                        if (String.Equals(args.PropertyName, "state"))
                        {
                            if (this.state == State.Done || this.state == State.WaitingForAuthenticationRequest)
                            {
                                waitCompleteEvent.Set();                                
                            }
                        }
                    };

                    this.PropertyChanged += authenticateStateChangedEventHandler;                    

                    // Attached to the shared result object, which stays the same instance because
                    // UpdateAuthenticationResult copies into it. The property name is compared
                    // without regard to case.
                    PropertyChangedEventHandler authenticateResultChangedEventHandler = delegate(object sender, System.ComponentModel.PropertyChangedEventArgs args)
                    {
                        if (String.Equals(args.PropertyName, "inProgress", StringComparison.CurrentCultureIgnoreCase))
                        {
                            if (!this.authenticationResult.inProgress)
                            {
                                waitCompleteEvent.Set();
                            }
                        }
                    };

                    this.authenticationResult.PropertyChanged += authenticateResultChangedEventHandler;

                    // Both handlers are attached before the start signal, so a state or result
                    // change that follows it at once is not missed.
                    this.StartAuthentication();

                    success = waitCompleteEvent.WaitOne(timeout);
                    
                    // Both handlers are removed even after a timeout. The worker keeps running, so
                    // a false return does not mean the authentication has stopped.
                    this.PropertyChanged -= authenticateStateChangedEventHandler;
                    this.authenticationResult.PropertyChanged -= authenticateResultChangedEventHandler;
                }

                return (success);
            }

            /// <summary>
            /// Method that starts getting server capabilities during the Ready state.
            /// </summary>
            /// <returns></returns>
            public void StartGetCapabilities()
            {
                lock (this.internalLock)
                {
                    // Refuses, through failureException rather than an exception, unless state is
                    // Ready, the transaction is not cancelled and the worker is idle. State stays
                    // Ready until the worker itself publishes GettingCapabilities, so the IsBusy
                    // check under the lock is what stops a second caller from starting it twice.
                    if (this.state != State.Ready)
                    {
                        this.failureException = ValnovanUtil.DoNothrow(() => { throw new InvalidOperationException("Transaction not in Ready state."); });                                               
                    }
                    else if (this.cancelled)
                    {
                        this.failureException = ValnovanUtil.DoNothrow(() => { throw new InvalidOperationException("Transaction already cancelled"); });
                    }
                    else if (this.worker.IsBusy)
                    {
                        this.failureException = ValnovanUtil.DoNothrow(() => { throw new InvalidOperationException("StartGetCapabilities has already been called"); });
                    }
                    else
                    {
                        this.worker.RunWorkerAsync();
                    }
                }
            }

            /// <summary>
            /// Method that starts authentication during the WaitingForAuthenticationRequest state.
            /// </summary>
            /// <returns></returns>
            public void StartAuthentication()
            {
                lock (this.internalLock)
                {
                    // The order of checks decides which error is recorded: Done first, then
                    // cancelled, then any other state except waiting (Ready, GettingCapabilities,
                    // Authenticating). Setting the auto-reset event is the only way the worker
                    // starts a new attempt.
                    if (this.state == State.Done)
                    {
                        this.failureException = ValnovanUtil.DoNothrow(() => { throw new InvalidOperationException("Transaction not in a state where authentication can be requested"); });
                    }
                    else if (this.cancelled)
                    {
                        this.failureException = ValnovanUtil.DoNothrow(() => { throw new InvalidOperationException("Transaction already cancelled"); });
                    }
                    else if (this.state != State.WaitingForAuthenticationRequest)
                    {
                        this.failureException = ValnovanUtil.DoNothrow(() => { throw new InvalidOperationException("State invalid for this can.  StartAuthentication can only be called if transaction state is WaitingForAuthenticationRequest"); });
                    }
                    else
                    {
                        this.startAuthenticationEvent.Set();
                    }
                }
            }
        }


        /// <summary>
        /// This object is not thread safe.
        /// </summary>
        /// <remarks>This object handles both synchronous and asynchronous authentication.  Asynchronous authentication
        /// is done by calling Authenticate_Start and then Authenticate_WaitForStatusChange.
        /// 
        /// Initialize must be called with a configuration before any other method is used.</remarks>
        public class RawClient : ClientBase<Authentication.Configuration>
        {
            public virtual void Initialize(Authentication.Configuration newConfiguration)
            {
                // ClientBaseInitialize sets the configuration. Every public method below throws
                // InvalidOperationException while it is null.
                this.ClientBaseInitialize(newConfiguration);
            }

            public virtual Exception InitializeNoThrow(Authentication.Configuration newConfiguration)
            {
                // DoNothrow returns the exception thrown by Initialize, or null when it completes,
                // so callers can check the result instead of catching.
                return (ValnovanUtil.DoNothrow(() => { this.Initialize(newConfiguration); }));
            }

            /// <summary>
            /// Sees if Valnovan is available, returning a boolean result rather than exceptions
            /// </summary>
            /// <returns></returns>
            public bool IsServiceAvailable()
            {
                // Any failure, including an uninitialized client, is logged and reported as false.
                // GetServiceTime repeats the CheckUpdateServerTime call and then sends the ping.
                var success = false;

                try
                {
                    this.CheckUpdateServerTime(NoTimeoutOverride);
                    this.GetServiceTime();
                    success = true;
                }
                catch (Exception thrown)
                {
                    ValnovanUtil.Logger.globalLogger.WriteException(thrown);
                }

                return (success);
            }

            /// <summary>
            /// Method to acquire the current time in host time (requires an http ping to the service).
            /// </summary>
            /// <returns></returns>
            public DateTime GetServiceTime()
            {
                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                this.CheckUpdateServerTime(NoTimeoutOverride);
                // The ping reply carries the time as Unix seconds, and ResultTime converts it to
                // local time. A null reply gives DateTime.MinValue instead of an exception.
                var time = this.CallValnovanEndpoint<ResultTime>(Valnovan.Authentication.EndpointPath_Ping, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Get, null, false);

                if (time != null)
                {
                    return (time.localTime);
                }

                return (DateTime.MinValue);
            }

            /// <summary>
            /// Method to acquire the current time in UTC time (requires an http ping to the service).
            /// </summary>
            /// <returns></returns>
            public DateTime GetServiceTimeUtc()
            {
                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                this.CheckUpdateServerTime(NoTimeoutOverride);
                // The same ping as GetServiceTime, but the value is converted to UTC instead.
                var time = this.CallValnovanEndpoint<ResultTime>(Valnovan.Authentication.EndpointPath_Ping, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Get, null, false);

                if (time != null)
                {
                    return (time.utcTime);
                }

                return (DateTime.MinValue);
            }

            /// <summary>
            /// Method to determine if the customer account is licensed for use.
            /// </summary>
            /// <returns></returns>
            public bool IsServiceLicensed()
            {
                var success = false;

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                this.CheckUpdateServerTime(NoTimeoutOverride);

                // The reply is read as ResultTime, but only whether the result is non-null matters
                // for the answer.
                if (this.CallValnovanEndpoint<ResultTime>(Valnovan.Authentication.EndpointPath_Check, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Get, null, true) != null)
                {
                    success = true;
                }

                return (success);
            }

            /// <summary>
            /// Method to get the client logo image from Valnovan.  Publicly accessible.
            /// </summary>
            /// <returns></returns>
            public Image GetLogo()
            {
                var success = false;
                Stream responseStream;
                Image logoImage = null;

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                this.CheckUpdateServerTime(NoTimeoutOverride);

                try
                {
                    // This overload returns the response object together with its stream. Any
                    // content type other than image/png, compared without regard to case, goes to
                    // ThrowErrorResponse.
                    using (var response = this.CallValnovanEndpoint(Valnovan.Authentication.EndpointPath_Logo, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Get, null, true, NoTimeoutOverride, out success, out responseStream))
                    {
                        if (response != null)
                        {
                            if (response.ContentType.Equals("image/png", StringComparison.CurrentCultureIgnoreCase))
                            {
                                logoImage = Image.FromStream(responseStream);
                            }
                            else
                            {
                                this.ThrowErrorResponse(response, Valnovan.Authentication.EndpointPath_Logo);
                            }
                        }
                    }
                }
                catch (ValnovanMethodFailedException thrown)
                {
                    ValnovanUtil.Logger.globalLogger.WriteException(thrown);

                    // Method error code 40401 is logged and swallowed, so GetLogo returns null.
                    // Any other method failure propagates to the caller.
                    if (thrown.methodErrorCode != 40401)
                    {
                        throw;
                    }
                }

                return (logoImage);
            }

            /// <summary>
            /// Method to acquire the client logo in WPF compatible format.
            /// </summary>
            /// <returns>Logo image</returns>
            public System.Windows.Controls.Image GetLogoWpf()
            {
                Image logo = null;
                System.Windows.Controls.Image wpfImage = null;

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                this.CheckUpdateServerTime(NoTimeoutOverride);
                // A null logo gives a null WPF image, not an empty control.
                logo = this.GetLogo();

                if (logo != null)
                {
                    // Converted through a GDI bitmap handle into a WPF BitmapSource. Stretch.Fill
                    // makes the control scale the image to whatever size it is given.
                    var bitmap = new System.Drawing.Bitmap(logo);

                    var bitmapImage = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bitmap.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    wpfImage = new System.Windows.Controls.Image();
                    wpfImage.Source = bitmapImage;
                    wpfImage.Stretch = System.Windows.Media.Stretch.Fill;
                }

                return (wpfImage);
            }

            /// <summary>
            /// Method to perform username enrollment via Valnovan.
            /// </summary>
            /// <param name="username"></param>
            /// <param name="enrollmentValidityPeriod"></param>
            /// <returns>ResultEnroll structure, use in GetEnrollmentStatus method.</returns>
            public Authentication.ResultEnroll EnrollUser(string username, TimeSpan enrollmentValidityPeriod)
            {
                if (string.IsNullOrEmpty(username))
                {
                    throw new ArgumentNullException("username");
                }

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                this.CheckUpdateServerTime(NoTimeoutOverride);
                var parameters = new Dictionary<string, string>();

                parameters["username"] = username;

                // A zero period leaves valid_secs out. Otherwise the total seconds are sent as
                // text; for example, TimeSpan.FromMinutes(10) sends 600.
                if (enrollmentValidityPeriod != TimeSpan.Zero)
                {
                    parameters["valid_secs"] = enrollmentValidityPeriod.TotalSeconds.ToString();
                }

                return (this.CallValnovanEndpoint<ResultEnroll>(Valnovan.Authentication.EndpointPath_Enroll, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Post, parameters, true));
            }

            /// <summary>
            /// Method to perform device enrollment via Valnovan.
            /// </summary>
            /// <param name="enrollmentValidityPeriod"></param>
            /// <returns></returns>
            public Authentication.ResultEnroll EnrollRandomUser(TimeSpan enrollmentValidityPeriod)
            {
                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                this.CheckUpdateServerTime(NoTimeoutOverride);
                var parameters = new Dictionary<string, string>();

                // The same validity rule as EnrollUser. No username is sent, so the reply supplies
                // the username and user ID.
                if (enrollmentValidityPeriod != TimeSpan.Zero)
                {
                    parameters["valid_secs"] = enrollmentValidityPeriod.TotalSeconds.ToString();
                }

                return (this.CallValnovanEndpoint<ResultEnroll>(Valnovan.Authentication.EndpointPath_Enroll, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Post, parameters, true));
            }

            /// <summary>
            /// Method to get a status update for mobile enrollment after EnrollUser returns a successful result, to learn
            /// whether the user has completed mobile enrollment or not.
            /// </summary>
            /// <param name="userID"></param>
            /// <param name="activationUrl"></param>
            /// <returns></returns>
            public Authentication.EnrollmentStatus GetEnrollmentStatus(string userID, Uri activationUrl)
            {
                if (string.IsNullOrEmpty(userID))
                {
                    throw new ArgumentNullException("userId");
                }

                if (activationUrl == null)
                {
                    throw new ArgumentNullException("activationCode");
                }

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                this.CheckUpdateServerTime(NoTimeoutOverride);
                var parameters = new Dictionary<string, string>();
                parameters["user_id"] = userID;
                parameters["activation_code"] = activationUrl.ToString();
                string statusName = this.CallValnovanEndpoint<string>(Valnovan.Authentication.EndpointPath_EnrollStatus, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Post, parameters, true);
                var parsedEnrollmentStatus = EnrollmentStatus.Unrecognized;

                // Status text that is unknown or cannot be parsed leaves the value at
                // Unrecognized, because DoNothrow discards any exception from the parse. Example:
                // "waiting" gives Waiting and "success" gives Complete.
                ValnovanUtil.DoNothrow(() => { parsedEnrollmentStatus = JsonEnumSerializer.GetEnumFromString(statusName, EnrollmentStatus.Unrecognized); });
                
                return (parsedEnrollmentStatus);
            }

            /// <summary>
            /// Method to retrieve the capabilities of the client device and backing Valnovan user account.
            /// </summary>
            /// <param name="userIdentity"></param>
            /// <param name="sourceIP"></param>
            /// <param name="serviceTrustToken"></param>
            /// <returns></returns>
            public Authentication.ResultAuthenticationCapabilities GetAuthenticationCapabilities(UserIdentity userIdentity, ClientIpSource sourceIP, string serviceTrustToken)
            {
                if (userIdentity == null)
                {
                    throw new ArgumentNullException("userIdentity");
                }

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                if (string.IsNullOrWhiteSpace(userIdentity.identity))
                {
                    throw new ArgumentException("User identity is empty - identity field is null/whitespace", "userIdentity");
                }

                // getCapabilitiesTimeout (default 5000) is used for both the server-time check and
                // the preauth call. The other methods pass NoTimeoutOverride.
                this.CheckUpdateServerTime(this.configuration.getCapabilitiesTimeout);
                var parameters = new Dictionary<string, string>();
                
                // A Username identity is sent as username and a UserId as user_id. SMS and
                // authentication requests use the same mapping.
                if (userIdentity.idType == UserIdentity.IdentityType.Username)
                {
                    parameters["username"] = userIdentity.identity;
                }
                else
                {
                    parameters["user_id"] = userIdentity.identity;
                }

                var stringIp = this.GetSourceIpString(sourceIP);

                if (stringIp != null)
                {
                    parameters["ipaddr"] = stringIp;
                }

                // The stored trust token is sent only when one was supplied.
                if (serviceTrustToken != null)
                {
                    parameters["trusted_device_token"] = serviceTrustToken;
                }

                return (this.CallValnovanEndpoint<ResultAuthenticationCapabilities>(Valnovan.Authentication.EndpointPath_Preauth, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Post, parameters, true, this.configuration.getCapabilitiesTimeout));
            }

            /// <summary>
            /// Requests that Valnovan send an SMS message with passcodes to the target device of the username or userId.
            /// 
            /// There is no return value.
            /// </summary>
            /// <param name="userIdentity"></param>
            /// <param name="sourceIP"></param>
            /// <param name="targetDeviceId"></param>
            public void RequestSmsPasscodes(UserIdentity userIdentity, ClientIpSource sourceIP, string targetDeviceId)
            {
                if (userIdentity == null)
                {
                    throw new ArgumentNullException("userIdentity");
                }

                if (string.IsNullOrEmpty(targetDeviceId))
                {
                    throw new ArgumentException("targetDeviceId");
                }

                if (string.IsNullOrWhiteSpace(userIdentity.identity))
                {
                    throw new ArgumentException("User identity is empty - identity field is null/whitespace", "userIdentity");
                }

                this.CheckUpdateServerTime(NoTimeoutOverride);
                var parameters = new Dictionary<string, string>();

                if (userIdentity.idType == UserIdentity.IdentityType.Username)
                {
                    parameters["username"] = userIdentity.identity;
                }
                else
                {
                    parameters["user_id"] = userIdentity.identity;
                }

                var stringIp = this.GetSourceIpString(sourceIP);

                if (stringIp != null)
                {
                    parameters["ipaddr"] = stringIp;
                }

                // Uses the auth endpoint with factor sms. The reply is parsed as
                // ResultAuthSynchronous and then discarded, so only an exception shows failure.
                parameters["factor"] = "sms";
                parameters["device"] = targetDeviceId;
                this.CallValnovanEndpoint<ResultAuthSynchronous>(Valnovan.Authentication.EndpointPath_Auth, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Post, parameters, true);
            }

            /// <summary>
            /// Requests synchronous authentication operation by Valnovan.
            /// </summary>
            /// <param name="userIdentity"></param>
            /// <param name="factor"></param>
            /// <param name="sourceIP"></param>
            /// <param name="targetDeviceId"></param>
            /// <param name="passcode"></param>
            /// <param name="pushInfo"></param>
            /// <param name="issuer"></param>
            /// <returns></returns>
            public Authentication.AuthenticateResult Authenticate(UserIdentity userIdentity, AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo, string issuer)
            {
                AuthenticateResult finalResult = null;

                // Parameters are built and validated before the initialization check, so an
                // argument error is reported even on an uninitialized client.
                var parameters = this.Authenticate_SetAndValidateParameters(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo, true, issuer);

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                var result = this.CallValnovanEndpoint<ResultAuthSynchronous>(Valnovan.Authentication.EndpointPath_Auth, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Post, parameters, true);

                if (result != null)
                {
                    finalResult = new AuthenticateResult();

                    // A synchronous reply is final, so inProgress is always false here. A null
                    // reply returns null.
                    finalResult.allow = result.authenticated;
                    finalResult.serviceTrustToken = result.serviceTrustToken;
                    finalResult.statusDescription = result.statusDescription;
                    finalResult.statusType = result.statusType;
                    finalResult.samlResponse = result.samlResponse;
                    finalResult.inProgress = false;
                }

                return (finalResult);
            }

            /// <summary>
            /// Requests an asynchronous authentication attempt.
            /// </summary>
            /// <param name="userIdentity"></param>
            /// <param name="factor"></param>
            /// <param name="sourceIP"></param>
            /// <param name="targetDeviceId"></param>
            /// <param name="passcode"></param>
            /// <param name="pushInfo"></param>
            /// <param name="issuer"></param>
            /// <returns>Transaction ID of the attempt.</returns>
            public string Authenticate_Start(UserIdentity userIdentity, AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo, string issuer)
            {
                string txId = null;

                var parameters = this.Authenticate_SetAndValidateParameters(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo, false, issuer);

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                // The reply is read as ResultAuthAsynchronous, and only its txid is kept. A null
                // reply returns null.
                var result = this.CallValnovanEndpoint<ResultAuthAsynchronous>(Valnovan.Authentication.EndpointPath_Auth, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Post, parameters, true);

                if (result != null)
                {
                    txId = result.transactionId;
                }

                return (txId);
            }

            /// <summary>
            /// After a call to Authenticate_Start, requests the status of the authentication transaction from Valnovan.
            /// </summary>
            /// <param name="transactionId">Transaction ID returned by Authenticate_Start.</param>
            /// <returns>Current result of the authentication, with inProgress set while still waiting.</returns>
            public Authentication.AuthenticateResult Authenticate_WaitForStatusChange(string transactionId)
            {
                AuthenticateResult finalResult = null;

                if (string.IsNullOrEmpty(transactionId))
                {
                    throw new ArgumentNullException("transactionId");
                }

                if (this.configuration == null)
                {
                    throw new InvalidOperationException("Object not initialized");
                }

                this.CheckUpdateServerTime(NoTimeoutOverride);
                var parameters = new Dictionary<string, string>();
                parameters["txid"] = transactionId;
                // Sent as a GET with txid as its only parameter.
                var result = this.CallValnovanEndpoint<ResultAuthStatus>(Valnovan.Authentication.EndpointPath_AuthStatus, ClientBase<Authentication.Configuration>.ValnovanWebMethod.Get, parameters, true);

                if (result != null)
                {
                    finalResult = new AuthenticateResult();

                    finalResult.allow = result.authenticated;
                    finalResult.serviceTrustToken = result.serviceTrustToken;
                    finalResult.statusDescription = result.statusDescription;
                    finalResult.statusType = result.statusType;
                    finalResult.samlResponse = result.samlResponse;
                    // inProgress comes from the reply's result text: waiting maps to true, while
                    // allow and anything else map to false, as ResultAuthStatus decodes it.
                    finalResult.inProgress = result.inProgress;
                }

                return (finalResult);
            }


            public Result<DateTime> GetServiceTimeNoThrow()
            {
                // Each NoThrow wrapper here calls the matching method through
                // CallValnovanMethodNoThrow, so failures come back inside the Result instead of
                // being thrown. None of them retries.
                return (this.CallValnovanMethodNoThrow<DateTime>(
                    delegate() { return (this.GetServiceTime()); }));
            }

            public Result<bool> IsServiceLicensedNoThrow()
            {
                return (this.CallValnovanMethodNoThrow<bool>(
                    delegate() { return (this.IsServiceLicensed()); }));
            }

            public Result<Image> GetLogoNoThrow()
            {
                return (this.CallValnovanMethodNoThrow<Image>(
                    delegate() { return (this.GetLogo()); }));
            }

            public Result<System.Windows.Controls.Image> GetLogoWpfNoThrow()
            {
                return (this.CallValnovanMethodNoThrow<System.Windows.Controls.Image>(
                    delegate() { return (this.GetLogoWpf()); }));
            }

            public Result<Authentication.ResultEnroll> EnrollUserNoThrow(string username, TimeSpan enrollmentValidityPeriod)
            {
                return (this.CallValnovanMethodNoThrow<Authentication.ResultEnroll>(
                    delegate() { return (this.EnrollUser(username, enrollmentValidityPeriod)); }));
            }

            public Result<Authentication.ResultEnroll> EnrollRandomUserNoThrow(TimeSpan enrollmentValidityPeriod)
            {
                return (this.CallValnovanMethodNoThrow<Authentication.ResultEnroll>(
                    delegate() { return (this.EnrollRandomUser(enrollmentValidityPeriod)); }));
            }

            public Result<Authentication.EnrollmentStatus> GetEnrollmentStatusNoThrow(string userID, Uri activationUrl)
            {
                return (this.CallValnovanMethodNoThrow<Authentication.EnrollmentStatus>(
                    delegate() { return (this.GetEnrollmentStatus(userID, activationUrl)); }));
            }

            public Result<Authentication.ResultAuthenticationCapabilities> GetAuthenticationCapabilitiesNoThrow(UserIdentity userIdentity, ClientIpSource sourceIP, string serviceTrustToken)
            {
                return (this.CallValnovanMethodNoThrow<Authentication.ResultAuthenticationCapabilities>(
                    delegate() { return (this.GetAuthenticationCapabilities(userIdentity, sourceIP, serviceTrustToken)); }));
            }

            public Result<bool> RequestSmsPasscodesNoThrow(UserIdentity userIdentity, ClientIpSource sourceIP, string targetDeviceId)
            {
                return (this.CallValnovanMethodNoThrow<bool>(
                    delegate() { this.RequestSmsPasscodes(userIdentity, sourceIP, targetDeviceId); return (true); }));
            }

            public Result<Authentication.AuthenticateResult> AuthenticateNoThrow(UserIdentity userIdentity, AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo, string issuer)
            {
                return (this.CallValnovanMethodNoThrow<Authentication.AuthenticateResult>(
                    delegate() { return (this.Authenticate(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo, issuer)); }));
            }

            public Result<string> Authenticate_StartNoThrow(UserIdentity userIdentity, AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo, string issuer)
            {
                return (this.CallValnovanMethodNoThrow<string>(
                    delegate() { return (this.Authenticate_Start(userIdentity, factor, sourceIP, targetDeviceId, passcode, pushInfo, issuer)); }));
            }

            public Result<Authentication.AuthenticateResult> Authenticate_WaitForStatusChangeNoThrow(string transactionId)
            {
                return (this.CallValnovanMethodNoThrow<Authentication.AuthenticateResult>(
                    delegate() { return (this.Authenticate_WaitForStatusChange(transactionId)); }));
            }
            #region Private Functions

            /// <summary>
            /// Builds the parameters of an authentication request and validates them.
            /// </summary>
            /// <param name="userIdentity"></param>
            /// <param name="factor"></param>
            /// <param name="sourceIP"></param>
            /// <param name="targetDeviceId"></param>
            /// <param name="passcode"></param>
            /// <param name="pushInfo"></param>
            /// <param name="isSynchronous"></param>
            /// <param name="issuer"></param>
            /// <returns></returns>
            private Dictionary<string, string> Authenticate_SetAndValidateParameters(UserIdentity userIdentity, AuthenticationMethod factor, ClientIpSource sourceIP, string targetDeviceId, string passcode, PushParameters pushInfo, bool isSynchronous, string issuer)
            {
                // Builds the form for the auth endpoint. Example: a UserId identity "U1", factor
                // Push, device "D1", push verb "Login", asynchronous, no issuer gives user_id=U1,
                // factor=push, device=D1, type=Login, async=1, plus ipaddr when the source yields
                // an address.
                var parameters = new Dictionary<string, string>();

                if (userIdentity == null)
                {
                    throw new ArgumentNullException("userIdentity");
                }

                if (string.IsNullOrWhiteSpace(userIdentity.identity))
                {
                    throw new ArgumentException("User identity is empty - identity field is null/whitespace", "userIdentity");
                }

                if (userIdentity.idType == UserIdentity.IdentityType.Username)
                {
                    parameters["username"] = userIdentity.identity;
                }
                else
                {
                    parameters["user_id"] = userIdentity.identity;
                }

                // The factor's wire text is its EnumMember value: auto, push, passcode or phone.
                // Unrecognized also has a wire value but is rejected further down.
                parameters["factor"] = JsonEnumSerializer.GetStringForEnum<AuthenticationMethod>(factor);

                // Auto and Push both take the push display options. Auto always asks for device
                // auto, while Push needs an explicit device ID.
                if (factor == AuthenticationMethod.Auto || factor == AuthenticationMethod.Push)
                {
                    if (factor == AuthenticationMethod.Push)
                    {
                        if (string.IsNullOrEmpty(targetDeviceId))
                        {
                            throw new ArgumentNullException("Push method requires a target device ID", "targetDeviceId");
                        }

                        parameters["device"] = targetDeviceId;
                    }
                    // we use the default value on the backend
                    else
                    {
                        parameters["device"] = "auto";
                    }

                    if (pushInfo != null)
                    {
                        if (!string.IsNullOrEmpty(pushInfo.displayUserActionVerb))
                        {
                            parameters["type"] = pushInfo.displayUserActionVerb;
                        }

                        if (!string.IsNullOrEmpty(pushInfo.displayUsernameOverride))
                        {
                            parameters["display_username"] = pushInfo.displayUsernameOverride;
                        }

                        if (pushInfo.additionalDisplayInfo != null &&
                            pushInfo.additionalDisplayInfo.Count > 0)
                        {
                            // The extra display pairs are serialized into one pushinfo value by
                            // SerializeParameters.
                            parameters["pushinfo"] = ClientBase<Authentication.Configuration>.SerializeParameters(pushInfo.additionalDisplayInfo);
                        }
                    }
                }
                else if (factor == AuthenticationMethod.Passcode)
                {
                    // Passcode needs a non-empty passcode, and only the passcode is sent; no
                    // device is chosen.
                    if (string.IsNullOrEmpty(passcode))
                    {
                        throw new ArgumentNullException("Passcode method requires a passcode", "passcode");
                    }

                    parameters["passcode"] = passcode;
                }
                else if (factor == AuthenticationMethod.Phone)
                {
                    if (string.IsNullOrEmpty(targetDeviceId))
                    {
                        throw new ArgumentNullException("Phone method requires a target device ID", "targetDeviceId");
                    }

                    parameters["device"] = targetDeviceId;
                }
                else
                {
                    // Unrecognized, or any value not handled above, throws before anything is
                    // sent.
                    throw new ArgumentException("Invalid authentication method", "factor");
                }

                if (!isSynchronous)
                {
                    parameters["async"] = "1";
                }

                // Blank or whitespace issuers are left out of the request.
                if (issuer != null && !String.IsNullOrWhiteSpace(issuer))
                {
                    parameters["issuer"] = issuer;
                }

                // CheckUpdateServerTime is skipped without a configuration; the caller's own check
                // then throws InvalidOperationException.
                if (this.configuration != null)
                {
                    this.CheckUpdateServerTime(NoTimeoutOverride);
                }

                var stringIp = this.GetSourceIpString(sourceIP);

                if (stringIp != null)
                {
                    parameters["ipaddr"] = stringIp;
                }

                return (parameters);
            }

            /// <summary>
            /// Converts from the passed ClientIpSource structure into an IP address string ready to be sent to Valnovan.
            /// </summary>
            /// <param name="ipSource"></param>
            /// <returns>String representation of IP address</returns>
            private string GetSourceIpString(ClientIpSource ipSource)
            {
                string ipString;

                if (ipSource == null)
                {
                    ipString = null;
                }
                else if (ipSource.sourceType == ClientIpSource.SpecifierType.Automatic)
                {
                    if (this.clientIpAddress != null)
                    {
                        ipString = this.clientIpAddress.ToString();
                    }
                    else
                    {
                        Logger.globalLogger.WriteLine("Automatic IP not yet determined, obtaining...", LogLevel.Warning);
                        CheckUpdateServerTime(NoTimeoutOverride);

                        if (this.clientIpAddress != null)
                        {
                            ipString = this.clientIpAddress.ToString();
                        }
                        else
                        {
                            Logger.globalLogger.WriteLine("WARNING:  Could not determine IP automatically", LogLevel.Warning);
                            ipString = null;
                        }
                    }
                }
                else if (ipSource.sourceType == ClientIpSource.SpecifierType.Specified)
                {
                    ipString = ipSource.specifiedIp.ToString();
                }
                else
                {
                    ipString = null;
                }

                return (ipString);
            }
            #endregion

        }

        /// <summary>
        /// Decides, for communication-related exceptions, whether the capabilities request or an authentication attempt
        /// should be permitted or denied when Valnovan cannot be reached.
        /// </summary>
        /// <remarks>Equals compares the policy flags, so a policy with the same flags as the FailOpen or FailSecure
        /// singleton instances compares as equal to them.</remarks>
        public interface CommunicationFailurePolicy : ICloneable, IReadOnly, ValnovanUtil.Serialization.Registry.ICustomSerialization
        {
            /// <summary>
            /// Given a failure exception, should get capabilities item authorize (because Valnovan is not authorizing or available) or decline to authorize?
            /// </summary>
            /// <param name="failureException"></param>
            /// <param name="host"></param>
            /// <param name="isInteractiveGui"></param>
            /// <returns></returns>
            bool GetCapabilitiesFailureAuthenticationResult(Exception failureException, string host, bool isInteractiveGui);


            /// <summary>
            /// Given a failure exception, should a particular authentication attempt be permitted/denied due to Valnovan being 
            /// unavailable or remain in progress and allow the current authentication operation to continue?
            /// </summary>
            /// <param name="failureException"></param>
            /// <param name="host"></param>
            /// <param name="isInteractiveGui"></param>
            /// <returns></returns>
            /// <remarks>This is in relation to the results of calls to waitForStatusChange, not to getCapabilities which is
            /// a separate method and has its own policy.</remarks>
            AuthenticationFailureAction AuthenticationFailureAuthenticationResult(Exception failureException, string host, bool isInteractiveGui);

            /// <summary>
            /// Saves the policy to the specified registry key.
            /// </summary>
            /// <param name="targetKey"></param>
            /// <param name="targetKeyPathname"></param>
            /// <returns>Exception that occurred while saving, or null.</returns>
            System.Exception SaveToRegistry(Microsoft.Win32.RegistryKey targetKey, string targetKeyPathname);

            /// <summary>
            /// Reads the policy from the specified registry key, using the passed defaults for values that are not found.
            /// </summary>
            /// <param name="sourceKey"></param>
            /// <param name="defaults"></param>
            CommunicationFailurePolicy ReadFromRegistry(Microsoft.Win32.RegistryKey sourceKey, CommunicationFailurePolicy_ByType defaults);

            /// <summary>
            /// Indicates whether the object is equal to a passed comparator object.
            /// </summary>
            /// <param name="comparator">The specified object to compare to</param>
            /// <returns></returns>
            bool Equals(Object comparator);
        }

        /// <summary>
        /// Provides a failure policy implementation that uses flags to permit or deny based on the type of
        /// error returned when communication with Valnovan fails.
        /// </summary>
        /// <remarks>Separate permit and deny flags are kept for the capabilities request and for authentication.
        /// A deny flag takes precedence over a permit flag for the same failure point.</remarks>
        [DataContract]
        public class CommunicationFailurePolicy_ByType : ReadOnlyBase, Authentication.CommunicationFailurePolicy
        {
            /// <summary>
            /// Schema version stored under its own DWORD value and required in the data contract.
            /// It starts at CurrentSchemaVersion, which is 1.
            /// </summary>
            [DataMember(IsRequired = true)]
            [ValnovanUtil.Serialization.Registry.DataMemberDwordAttribute(ValueName = "CommunicationFailurePolicy_ByType.Schema")]
            int schemaVersion = CurrentSchemaVersion;

            /// <summary>
            /// Each failure category is one bit, so permit and deny sets are bitwise ORs.
            /// GetFailurePoint always returns exactly one named bit, never None or Any.
            /// Uncategorized is the top bit of the low 32, and Any sets all 32 low bits, so Any
            /// contains every named point.
            /// </summary>
            [Flags]
            [DataContract]
            public enum FailPoint : ulong
            {
                [EnumMember(Value = "None")]
                None = 0,

                [EnumMember(Value = "Arguments")]
                Arguments = 1,

                [EnumMember(Value = "DnsResolution")]
                DnsResolution = 2,

                [EnumMember(Value = "Connect")]
                Connect = 4,

                [EnumMember(Value = "Transfer")]
                Transfer = 8,

                [EnumMember(Value = "SecureChannel")]
                SecureChannel = 16,

                [EnumMember(Value = "NonServerError")]
                NonServerError = 32,

                [EnumMember(Value = "ServerError")]
                ServerError = 64,

                [EnumMember(Value = "Marshalling")]
                Marshalling = 128,

                [EnumMember(Value = "Method")]
                Method = 256,

                [EnumMember(Value = "Timeout")]
                Timeout = 512,

                [EnumMember(Value = "UncategorizedNetwork")]
                UncategorizedNetwork = 1024,

                [EnumMember(Value = "Uncategorized")]
                Uncategorized = 0x80000000,

                [EnumMember(Value = "Any")]
                Any = 0xFFFFFFFF
            }

            /// <summary>
            /// Equals 0x800005FF: every named bit except Timeout (0x200). As a permit set it lets
            /// DNS, connect, server and other failures through, while a timeout falls to the deny
            /// set, or to keep-trying on the authentication side.
            /// </summary>
            public const FailPoint FailPoint_AllExceptTimeout = FailPoint.Arguments | FailPoint.DnsResolution | FailPoint.Connect | FailPoint.Transfer | FailPoint.SecureChannel | FailPoint.NonServerError | FailPoint.ServerError | FailPoint.Marshalling | FailPoint.Method | FailPoint.UncategorizedNetwork | FailPoint.Uncategorized;

            /// <summary>
            /// Permit and deny sets for the preauth call. The deny set is checked after the permit
            /// set, so a failure point present in both is denied.
            /// </summary>
            [DataMember(IsRequired = true)]
            [ValnovanUtil.Serialization.Registry.DataMemberDwordAttribute(ValueName = "GetCapabilitiesFailureAccessPolicyPermit")]
            private FailPoint property_getCapabilitiesFailureAccessPolicyPermit;

            [DataMember(IsRequired = true)]
            [ValnovanUtil.Serialization.Registry.DataMemberDwordAttribute(ValueName = "GetCapabilitiesFailureAccessPolicyDeny")]
            private FailPoint property_getCapabilitiesFailureAccessPolicyDeny;

            /// <summary>
            /// Permit and deny sets for authentication status calls. A failure point present in
            /// neither set gives KeepTrying.
            /// </summary>
            [DataMember(IsRequired = true)]
            [ValnovanUtil.Serialization.Registry.DataMemberDwordAttribute(ValueName = "AuthenticateFailureAccessPolicyPermit")]
            private FailPoint property_authenticateFailureAccessPolicyPermit;

            [DataMember(IsRequired = true)]
            [ValnovanUtil.Serialization.Registry.DataMemberDwordAttribute(ValueName = "AuthenticateFailureAccessPolicyDeny")]
            private FailPoint property_authenticateFailureAccessPolicyDeny;

            /// <summary>
            /// Registry value names. FailOpen on its own, as a boolean, stores one of the two
            /// standard policies. All four names are also passed to the separate-value helpers when
            /// a custom policy is stored.
            /// </summary>
            private const string ValueName_AuthenticateFailurePolicyPermit = "FailOpen";
            private const string ValueName_AuthenticateFailurePolicyDeny = "FailClosed";
            private const string ValueName_GetCapabilitiesFailurePolicyPermit = "PreauthFailOpen";
            private const string ValueName_GetCapabilitiesFailurePolicyDeny = "PreauthFailClosed";

            /// <summary>
            /// Matched by exact type: GetType is compared against each list, so a subclass not
            /// listed here falls through to the later checks.
            /// </summary>
            private static readonly System.Type[] failurePointArgumentExceptions = new System.Type[] { typeof(System.ArgumentException), typeof(System.ArgumentNullException), typeof(System.ArgumentOutOfRangeException) };
            private static readonly Type[] failurePointMarshallingExceptions = new System.Type[] { typeof(System.Runtime.Serialization.InvalidDataContractException), typeof(System.Runtime.Serialization.SerializationException) };
            private static readonly Type[] failurePointUncategorizedNetwork = new System.Type[] { typeof(System.Net.HttpListenerException), typeof(System.Net.CookieException), typeof(System.Net.ProtocolViolationException),
                                                                                    typeof(System.Net.NetworkInformation.NetworkInformationException), typeof(System.Net.NetworkInformation.PingException), typeof(System.Net.Sockets.SocketException) };
            /// <summary>
            /// WebException statuses grouped into the Connect, SecureChannel and Transfer points.
            /// The two DNS statuses are tested inline in GetFailurePoint.
            /// </summary>
            private static readonly System.Net.WebExceptionStatus[] failurePointConnectStatuses = new System.Net.WebExceptionStatus[] { WebExceptionStatus.ConnectionClosed, WebExceptionStatus.ConnectFailure, WebExceptionStatus.RequestProhibitedByProxy };
            private static readonly System.Net.WebExceptionStatus[] failurePointSecureChannelStatuses = new System.Net.WebExceptionStatus[] { WebExceptionStatus.SecureChannelFailure, WebExceptionStatus.TrustFailure };
            private static readonly System.Net.WebExceptionStatus[] failurePointTransferStatuses = new System.Net.WebExceptionStatus[] { WebExceptionStatus.MessageLengthLimitExceeded, WebExceptionStatus.PipelineFailure, WebExceptionStatus.ReceiveFailure, WebExceptionStatus.SendFailure };

            private const int CurrentSchemaVersion = 1;

            /// <summary>
            /// Every flag setter goes through SetOrThrowIfReadOnly, so the flags cannot change once
            /// the policy is marked read-only.
            /// </summary>
            public FailPoint getCapabilitiesFailureAccessPolicyPermit
            {
                get { return (this.property_getCapabilitiesFailureAccessPolicyPermit); }
                set { this.SetOrThrowIfReadOnly(ref this.property_getCapabilitiesFailureAccessPolicyPermit, value); }
            }

            public FailPoint getCapabilitiesFailureAccessPolicyDeny
            {
                get { return (this.property_getCapabilitiesFailureAccessPolicyDeny); }
                set { this.SetOrThrowIfReadOnly(ref this.property_getCapabilitiesFailureAccessPolicyDeny, value); }
            }

            public FailPoint authenticateFailureAccessPolicyPermit
            {
                get { return (this.property_authenticateFailureAccessPolicyPermit); }
                set { this.SetOrThrowIfReadOnly(ref this.property_authenticateFailureAccessPolicyPermit, value); }
            }

            public FailPoint authenticateFailureAccessPolicyDeny
            {
                get { return (this.property_authenticateFailureAccessPolicyDeny); }
                set { this.SetOrThrowIfReadOnly(ref this.property_authenticateFailureAccessPolicyDeny, value); }
            }

            public enum DefaultPolicy
            {
                Secure,
                Open
            }

            /// <summary>
            /// Creates a new object that is set up to follow one of the default policies - fail secure, or fail open
            /// for all detectable error cases.
            /// </summary>
            /// <param name="recommendedPolicy"></param>
            public CommunicationFailurePolicy_ByType(DefaultPolicy recommendedPolicy)
            {
                // Open permits every failure point in both phases and denies none; Secure is the
                // reverse. These are the flag values of FailOpen and FailSecure.
                if (recommendedPolicy == DefaultPolicy.Open)
                {
                    this.getCapabilitiesFailureAccessPolicyPermit = FailPoint.Any;
                    this.getCapabilitiesFailureAccessPolicyDeny = FailPoint.None;
                    this.authenticateFailureAccessPolicyPermit = FailPoint.Any;
                    this.authenticateFailureAccessPolicyDeny = FailPoint.None;
                }
                else
                {
                    this.getCapabilitiesFailureAccessPolicyPermit = FailPoint.None;
                    this.getCapabilitiesFailureAccessPolicyDeny = FailPoint.Any;
                    this.authenticateFailureAccessPolicyPermit = FailPoint.None;
                    this.authenticateFailureAccessPolicyDeny = FailPoint.Any;
                }
            }

            /// <summary>
            /// Creates a new object that uses the specified combinations of bits to allow or deny bypasses of
            /// Valnovan authentication when an error condition exists.
            /// </summary>
            /// <param name="newGetCapabilitiesFailureAccessPolicyPermit"></param>
            /// <param name="newGetCapabilitiesFailureAccessPolicyDeny"></param>
            /// <param name="newAuthenticateFailureAccessPolicyPermit"></param>
            /// <param name="newAuthenticateFailureAccessPolicyDeny"></param>
            public CommunicationFailurePolicy_ByType(FailPoint newGetCapabilitiesFailureAccessPolicyPermit, FailPoint newGetCapabilitiesFailureAccessPolicyDeny, FailPoint newAuthenticateFailureAccessPolicyPermit, FailPoint newAuthenticateFailureAccessPolicyDeny)
            {
                this.getCapabilitiesFailureAccessPolicyPermit = newGetCapabilitiesFailureAccessPolicyPermit;
                this.getCapabilitiesFailureAccessPolicyDeny = newGetCapabilitiesFailureAccessPolicyDeny;
                this.authenticateFailureAccessPolicyPermit = newAuthenticateFailureAccessPolicyPermit;
                this.authenticateFailureAccessPolicyDeny = newAuthenticateFailureAccessPolicyDeny;
            }

            /// <summary>
            /// Default constructor - does not set the policy flags.
            /// </summary>
            public CommunicationFailurePolicy_ByType()
            {
            }

            /// <summary>
            /// Given a failure exception, should get capabilities item authorize (because Valnovan is not authorizing or available) or decline to authorize?
            /// </summary>
            /// <param name="failureException"></param>
            /// <param name="host"></param>
            /// <param name="isInteractiveGui"></param>
            /// <returns></returns>
            public bool GetCapabilitiesFailureAuthenticationResult(Exception failureException, string host, bool isInteractiveGui)
            {
                // HasFlag asks whether all bits of the failure point are in the set. The point is
                // a single bit, so this is a plain membership test. A null exception is never
                // permitted.
                var permit = false;

                if (failureException != null)
                {
                    // Example: permit Connect|Transfer, deny Transfer. A ConnectFailure maps to
                    // Connect and is permitted. A ReceiveFailure maps to Transfer, is permitted,
                    // and is then overridden to denied. A DNS failure matches neither set and is
                    // denied.
                    var thisFailurePoint = this.GetFailurePoint(failureException, host);

                    // if its in the row of ones we're told to allow, allow
                    if (this.getCapabilitiesFailureAccessPolicyPermit.HasFlag(thisFailurePoint))
                    {
                        permit = true;
                    }

                    // but if its in the row of ones we're told to deny, we deny!
                    if (this.getCapabilitiesFailureAccessPolicyDeny.HasFlag(thisFailurePoint))
                    {
                        permit = false;
                    }
                }

                return (permit);
            }

            /// <summary>
            /// Given a failure exception, should a particular authentication attempt be permitted/denied due to Valnovan being 
            /// unavailable or remain in progress and allow the current authentication operation to continue?
            /// </summary>
            /// <param name="failureException"></param>
            /// <param name="host"></param>
            /// <param name="isInteractiveGui"></param>
            /// <returns></returns>
            /// <remarks>This is in relation to the results of calls to waitForStatusChange, not to getCapabilities which is
            /// a separate method and has its own policy.</remarks>
            public AuthenticationFailureAction AuthenticationFailureAuthenticationResult(Exception failureException, string host, bool isInteractiveGui)
            {
                // deny without an exception; with one, keep trying unless a permit or deny flag matches
                var action = AuthenticationFailureAction.Deny;

                if (failureException != null)
                {
                    // Example with the same sets on the authentication side: Connect gives Permit,
                    // Transfer gives Deny, and DNS gives KeepTrying. KeepTrying makes the Client
                    // try again, and if the call still fails the worker reports it through
                    // NonResultFailure.
                    var thisFailurePoint = this.GetFailurePoint(failureException, host);

                    action = AuthenticationFailureAction.KeepTrying;

                    if (this.authenticateFailureAccessPolicyPermit.HasFlag(thisFailurePoint))
                    {
                        action = AuthenticationFailureAction.Permit;
                    }

                    if (this.authenticateFailureAccessPolicyDeny.HasFlag(thisFailurePoint))
                    {
                        action = AuthenticationFailureAction.Deny;
                    }
                }

                return (action);
            }
            

            /// <summary>
            /// Copies the stored policy into the specified registry key/value pathname.
            /// </summary>
            /// <param name="targetKey"></param>
            /// <param name="targetKeyPathname"></param>
            public Exception SaveToRegistry(RegistryKey targetKey, string targetKeyPathname)
            {
                // DoNothrow returns any exception from the writes instead of throwing. A policy
                // equal to FailOpen or FailSecure is stored as the single FailOpen boolean, true
                // or false. Any other policy is stored as four flag sets through the
                // separate-value helper, with Any and None as its all and nothing values.
                return (ValnovanUtil.DoNothrow(() => {

                    // save standard singleton policies as single style, but otherwise save as multiple value like it is.
                    if (this.Equals(Authentication.FailOpen))
                    {
                        ValnovanUtil.SetBool(targetKey, CommunicationFailurePolicy_ByType.ValueName_AuthenticateFailurePolicyPermit, true, true);
                    }
                    else if (this.Equals(Authentication.FailSecure))
                    {
                        ValnovanUtil.SetBool(targetKey, CommunicationFailurePolicy_ByType.ValueName_AuthenticateFailurePolicyPermit, false, true);
                    }
                    else
                    {
                        ValnovanUtil.SaveFlagsEnumAsSeparateValues(this.authenticateFailureAccessPolicyPermit, targetKeyPathname, CommunicationFailurePolicy_ByType.ValueName_AuthenticateFailurePolicyPermit, CommunicationFailurePolicy_ByType.FailPoint.Any, CommunicationFailurePolicy_ByType.FailPoint.None);
                        ValnovanUtil.SaveFlagsEnumAsSeparateValues(this.authenticateFailureAccessPolicyDeny, targetKeyPathname, CommunicationFailurePolicy_ByType.ValueName_AuthenticateFailurePolicyDeny, CommunicationFailurePolicy_ByType.FailPoint.Any, CommunicationFailurePolicy_ByType.FailPoint.None);
                        ValnovanUtil.SaveFlagsEnumAsSeparateValues(this.getCapabilitiesFailureAccessPolicyPermit, targetKeyPathname, CommunicationFailurePolicy_ByType.ValueName_GetCapabilitiesFailurePolicyPermit, CommunicationFailurePolicy_ByType.FailPoint.Any, CommunicationFailurePolicy_ByType.FailPoint.None);
                        ValnovanUtil.SaveFlagsEnumAsSeparateValues(this.getCapabilitiesFailureAccessPolicyDeny, targetKeyPathname, CommunicationFailurePolicy_ByType.ValueName_GetCapabilitiesFailurePolicyDeny, CommunicationFailurePolicy_ByType.FailPoint.Any, CommunicationFailurePolicy_ByType.FailPoint.None);
                    }
                }));
            }

            /// <summary>
            /// Copies the relevant values from the specified registry key to itself.
            /// </summary>
            /// <param name="sourceKey"></param>
            /// <param name="defaults"></param>
            public CommunicationFailurePolicy ReadFromRegistry(RegistryKey sourceKey, CommunicationFailurePolicy_ByType defaults)
            {
                // The reverse of SaveToRegistry. A FailOpen boolean takes priority: true copies
                // FailOpen's flags into this object and returns the shared FailOpen instance, and
                // false does the same with FailSecure. The returned object may therefore not be
                // this one.
                var authenticateFailurePolicyPermit = ValnovanUtil.SafeReadBoolean(sourceKey, CommunicationFailurePolicy_ByType.ValueName_AuthenticateFailurePolicyPermit, out var seenAny);

                if (seenAny)
                {
                    if (authenticateFailurePolicyPermit)
                    {
                        this.SetEqualsTo((CommunicationFailurePolicy_ByType)Authentication.FailOpen);
                        return (Authentication.FailOpen);
                    }
                    else
                    {
                        this.SetEqualsTo((CommunicationFailurePolicy_ByType)Authentication.FailSecure);
                        return (Authentication.FailSecure);
                    }
                }
                else
                {
                    // Without the boolean, each of the four sets is read and falls back to the
                    // matching field of defaults, so defaults must be non-null on this path.
                    this.authenticateFailureAccessPolicyDeny = ValnovanUtil.ReadFlagsEnumFromSeparateValues<CommunicationFailurePolicy_ByType.FailPoint>(sourceKey, CommunicationFailurePolicy_ByType.ValueName_AuthenticateFailurePolicyDeny, CommunicationFailurePolicy_ByType.FailPoint.Any, CommunicationFailurePolicy_ByType.FailPoint.None, defaults.authenticateFailureAccessPolicyDeny);
                    this.authenticateFailureAccessPolicyPermit = ValnovanUtil.ReadFlagsEnumFromSeparateValues<CommunicationFailurePolicy_ByType.FailPoint>(sourceKey, CommunicationFailurePolicy_ByType.ValueName_AuthenticateFailurePolicyPermit, CommunicationFailurePolicy_ByType.FailPoint.Any, CommunicationFailurePolicy_ByType.FailPoint.None, defaults.authenticateFailureAccessPolicyPermit);
                    this.getCapabilitiesFailureAccessPolicyDeny = ValnovanUtil.ReadFlagsEnumFromSeparateValues<CommunicationFailurePolicy_ByType.FailPoint>(sourceKey, CommunicationFailurePolicy_ByType.ValueName_GetCapabilitiesFailurePolicyDeny, CommunicationFailurePolicy_ByType.FailPoint.Any, CommunicationFailurePolicy_ByType.FailPoint.None, defaults.getCapabilitiesFailureAccessPolicyDeny);
                    this.getCapabilitiesFailureAccessPolicyPermit = ValnovanUtil.ReadFlagsEnumFromSeparateValues<CommunicationFailurePolicy_ByType.FailPoint>(sourceKey, CommunicationFailurePolicy_ByType.ValueName_GetCapabilitiesFailurePolicyPermit, CommunicationFailurePolicy_ByType.FailPoint.Any, CommunicationFailurePolicy_ByType.FailPoint.None, defaults.getCapabilitiesFailureAccessPolicyPermit);

                    // Compare to this new object instance to see whether this is a singleton or duplicate singleton, and return a pointer to the
                    // correct object if applicable.
                    if (this.Equals(Authentication.FailOpen))
                    {
                        return (Authentication.FailOpen);
                    }
                    else if (this.Equals(Authentication.FailSecure))
                    {
                        return (Authentication.FailSecure);
                    }
                    else
                    {
                        return (this);
                    }
                }
            }

            public Exception Serialize(RegistryKey targetKey, string targetKeyPathname, object defaultValue)
            {
                // ICustomSerialization hooks used by the registry serializer. Deserialize casts
                // defaultValue to CommunicationFailurePolicy_ByType and returns whatever
                // ReadFromRegistry returns, which may be a shared instance.
                return (SaveToRegistry(targetKey, targetKeyPathname));
            }

            public object Deserialize(RegistryKey sourceKey, string sourceKeyPathname, object defaultValue)
            {
                return (ReadFromRegistry(sourceKey, (CommunicationFailurePolicy_ByType)defaultValue));
            }


            /// <summary>
            /// Copy constructor.
            /// </summary>
            /// <returns></returns>
            public object Clone()
            {
                // The fields declared in this class are all value types, so the shallow copy does
                // not share any of them with the original.
                return (this.MemberwiseClone());
            }

            

            /// <summary>
            /// Copies the policy flags of another policy into this one.
            /// </summary>
            /// <param name="sourcePolicy"></param>
            private void SetEqualsTo(CommunicationFailurePolicy_ByType sourcePolicy)
            {
                // Goes through the public setters, so it throws on a read-only instance like any
                // other write.
                this.authenticateFailureAccessPolicyDeny = sourcePolicy.authenticateFailureAccessPolicyDeny;
                this.authenticateFailureAccessPolicyPermit = sourcePolicy.authenticateFailureAccessPolicyPermit;
                this.getCapabilitiesFailureAccessPolicyDeny = sourcePolicy.getCapabilitiesFailureAccessPolicyDeny;
                this.getCapabilitiesFailureAccessPolicyPermit = sourcePolicy.getCapabilitiesFailureAccessPolicyPermit;
            }

            /// <summary>
            /// Returns true if a flag comparison indicates that two flags have the same flag set or not, not counting those having any bits
            /// that match items in flagsToExclude.
            /// </summary>
            /// <param name="valueA"></param>
            /// <param name="valueB"></param>
            /// <param name="flagsToExclude"></param>
            /// <returns></returns>
            private bool IdenticalFlagsExcept(FailPoint valueA, FailPoint valueB, FailPoint[] flagsToExclude)
            {
                // Walks every defined FailPoint value. Equals excludes None and Any, so only the
                // twelve single-bit members are compared, and bits with no member are ignored.
                // Example: 0xFFFFFFFF and 0x800007FF compare equal, because both hold all twelve
                // named bits.
                var allFlags = Enum.GetValues(typeof(FailPoint));
                var isEqual = true;

                foreach (FailPoint thisFlag in allFlags)
                {
                    if (!flagsToExclude.Contains(thisFlag))
                    {
                        // isEqual is overwritten on each pass, so the break on the first mismatch
                        // is what keeps a false result.
                        isEqual = (valueA.HasFlag(thisFlag) == valueB.HasFlag(thisFlag));

                        if (!isEqual)
                        {
                            break;
                        }
                    }
                }

                return (isEqual);
            }

            /// <summary>
            /// Gets the failure point for a .Net exception
            /// </summary>
            /// <param name="failureException"></param>
            /// <param name="host"></param>
            /// <returns></returns>
            private FailPoint GetFailurePoint(Exception failureException, string host)
            {
                // Checks run in a fixed order and the first match wins. An exception that matches
                // nothing stays Uncategorized. Only the outer exception is examined, never its
                // inner exceptions.
                var returnVal = FailPoint.Uncategorized;

                if (failureException != null)
                {
                    if (failurePointArgumentExceptions.Contains(failureException.GetType()))
                    {
                        returnVal = FailPoint.Arguments;
                    }
                    else if (failurePointMarshallingExceptions.Contains(failureException.GetType()))
                    {
                        returnVal = FailPoint.Marshalling;
                    }
                    else if (failureException is TimeoutException)
                    {
                        returnVal = FailPoint.Timeout;
                    }
                    else if (failureException is ValnovanMethodFailedException)
                    {
                        returnVal = FailPoint.Method;
                    }
                    else if (failureException is WebException)
                    {
                        // A WebException starts as UncategorizedNetwork and is narrowed by its
                        // status. Only if no status group matched is it narrowed by the HTTP
                        // status code. Example: a 503 response gives ServerError and a 404 gives
                        // NonServerError.
                        var exceptionWebEx = failureException as WebException;
                        var exceptionHTTPResponse = exceptionWebEx.Response as HttpWebResponse;
                        returnVal = FailPoint.UncategorizedNetwork;

                        if (exceptionWebEx.Status == WebExceptionStatus.NameResolutionFailure || exceptionWebEx.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                        {
                            returnVal = FailPoint.DnsResolution;
                        }
                        else if (failurePointConnectStatuses.Contains(exceptionWebEx.Status))
                        {
                            returnVal = FailPoint.Connect;
                        }
                        else if (failurePointSecureChannelStatuses.Contains(exceptionWebEx.Status))
                        {
                            returnVal = FailPoint.SecureChannel;

                            // a trust failure against a resolvable test host is treated as name resolution
                            if (IsExceptionTestHostNotFound(exceptionWebEx, host))
                            {
                                returnVal = FailPoint.DnsResolution;
                            }
                        }
                        else if (failurePointTransferStatuses.Contains(exceptionWebEx.Status))
                        {
                            returnVal = FailPoint.Transfer;
                        }

                        if (returnVal == FailPoint.UncategorizedNetwork &&
                            exceptionHTTPResponse != null)
                        {
                            // Codes outside 200–299 are split at 500. A 2xx response leaves the
                            // point at UncategorizedNetwork.
                            if ((int)exceptionHTTPResponse.StatusCode < 200 ||
                                (int)exceptionHTTPResponse.StatusCode >= 300)
                            {
                                if ((int)exceptionHTTPResponse.StatusCode >= 500)
                                {
                                    returnVal = FailPoint.ServerError;
                                }
                                else
                                {
                                    returnVal = FailPoint.NonServerError;
                                }
                            }
                        }
                    }
                    else if (failurePointUncategorizedNetwork.Contains(failureException.GetType()))
                    {
                        returnVal = FailPoint.UncategorizedNetwork;
                    }
                }

                return (returnVal);
            }

            /// <summary>
            /// Returns true if the supplied WebException was caused by WebExceptionStatus.TrustFailure, the host is a name of the form
            /// *.test.duosecurity.com with more than three parts, and the host resolves.
            /// </summary>
            /// <param name="failureException"></param>
            /// <param name="host"></param>
            /// <returns></returns>
            public static bool IsExceptionTestHostNotFound(System.Net.WebException failureException, string host)
            {
                // Requires four or more dot-separated labels, with the last three equal, without
                // regard to case, to the fixed suffix named in the summary. A name of exactly
                // three labels fails the shape check. When the shape matches, the result depends
                // on a Dns.GetHostEntry lookup of the host.
                var returnVal = false;

                if (failureException != null)
                {
                    if (failureException.Status == System.Net.WebExceptionStatus.TrustFailure)
                    {
                        if (!string.IsNullOrWhiteSpace(host))
                        {
                            var hostParts = host.Split('.');

                            if (hostParts.Length > 3)
                            {
                                if (hostParts[hostParts.Length - 3].Equals("test", StringComparison.InvariantCultureIgnoreCase) &&
                                    hostParts[hostParts.Length - 2].Equals("duosecurity", StringComparison.InvariantCultureIgnoreCase) &&
                                    hostParts[hostParts.Length - 1].Equals("com", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    if (System.Net.Dns.GetHostEntry(host) != null)
                                    {
                                        returnVal = true;
                                    }
                                }
                            }
                        }
                    }
                }

                return (returnVal);
            }

            public override bool Equals(Object comparator)
            {
                // None and Any are excluded, so only the twelve named single bits of each set are
                // compared.
                var singletonFlagValues = new FailPoint[] {FailPoint.Any, FailPoint.None};
                var returnVal = false;

                // Any object that is not a CommunicationFailurePolicy_ByType is unequal. Comparing
                // by flags is what lets SaveToRegistry, ReadFromRegistry and
                // Configuration.OnDeserialized recognize FailOpen and FailSecure by value.
                if (comparator is CommunicationFailurePolicy_ByType)
                {
                    var comparatorReal = (CommunicationFailurePolicy_ByType)comparator;

                    // if both have any or both have none in a field, we return equal
                    returnVal = this.IdenticalFlagsExcept(this.authenticateFailureAccessPolicyDeny, comparatorReal.authenticateFailureAccessPolicyDeny, singletonFlagValues) &&
                            this.IdenticalFlagsExcept(this.authenticateFailureAccessPolicyPermit, comparatorReal.authenticateFailureAccessPolicyPermit, singletonFlagValues) &&
                            this.IdenticalFlagsExcept(this.getCapabilitiesFailureAccessPolicyDeny, comparatorReal.getCapabilitiesFailureAccessPolicyDeny, singletonFlagValues) &&
                            this.IdenticalFlagsExcept(this.getCapabilitiesFailureAccessPolicyPermit, comparatorReal.getCapabilitiesFailureAccessPolicyPermit, singletonFlagValues);
                }

                return (returnVal);
            }
        }

        /// <summary>
        /// Provides configuration settings for the Authentication wrapper.
        /// </summary>
        [DataContract]
        [KnownType(typeof(CommunicationFailurePolicy_ByType))]
        public class Configuration : ClientBaseConfiguration, ICloneable
        {
            const int CurrentSchemaVersion = 1;

            /// <summary>
            /// Defaults: automatic retry on with 2 extra attempts, so 3 calls per Client method,
            /// and 2 extra preauth attempts with a capabilities timeout of 5000.
            /// </summary>
            private bool property_automaticRetryOnFailure = true;
            private byte property_automaticRetryOnFailure_Count = 2;

            private byte property_getCapabilitiesRetry_Count = 2;
            private uint property_getCapabilitiesTimeout = 5000;

            [DataMember(IsRequired = true)]
            [ValnovanUtil.Serialization.Registry.DataMemberBool(ValueName = "AutomaticRetryOnFailure")]
            public virtual bool automaticRetryOnFailure
            {
                get { return (this.property_automaticRetryOnFailure); }
                set { this.SetOrThrowIfReadOnly(ref this.property_automaticRetryOnFailure, value); }
            }

            [DataMember(IsRequired = true)]
            [ValnovanUtil.Serialization.Registry.DataMemberDword(ValueName = "AutomaticRetryOnFailureCount")]
            public virtual byte automaticRetryOnFailure_Count
            {
                get { return (this.property_automaticRetryOnFailure_Count); }
                set { this.SetOrThrowIfReadOnly(ref this.property_automaticRetryOnFailure_Count, value); }
            }

            /// <summary>
            /// Starts as the shared FailOpen instance, so a new configuration fails open until
            /// another policy is assigned. The setter rejects null.
            /// </summary>
            private CommunicationFailurePolicy property_failPolicy = Authentication.FailOpen;
            [DataMember(IsRequired = true)]
            [ValnovanUtil.Serialization.Registry.DataMemberCustom(ObjectType = typeof(CommunicationFailurePolicy_ByType))]
            public virtual CommunicationFailurePolicy failPolicy
            {
                get { return (this.property_failPolicy); }
                set
                {
                    if (value != null)
                    {
                        this.SetOrThrowIfReadOnly(ref this.property_failPolicy, value);
                    }
                    else
                    {
                        throw new ArgumentNullException("value", "failPolicy cannot be null");
                    }
                }
            }

            /// <summary>
            /// Passed as the timeout override for both the server-time check and the preauth call.
            /// </summary>
            [DataMember(IsRequired = true)]
            [ValnovanUtil.Serialization.Registry.DataMemberDword(ValueName = "GetCapabilitiesTimeout")]
            public virtual uint getCapabilitiesTimeout
            {
                get { return (this.property_getCapabilitiesTimeout); }
                set { this.SetOrThrowIfReadOnly(ref this.property_getCapabilitiesTimeout, value); }
            }

            [DataMember(IsRequired = true)]
            [ValnovanUtil.Serialization.Registry.DataMemberDword(ValueName = "GetCapabilitiesRetryCount")]
            public virtual byte getCapabilitiesRetryCount
            {
                get { return (this.property_getCapabilitiesRetry_Count); }
                set { this.SetOrThrowIfReadOnly(ref this.property_getCapabilitiesRetry_Count, value); }
            }

            /// <summary>
            /// Schema version stored under its own DWORD value. It is set to CurrentSchemaVersion
            /// by the constructor and copied by Clone.
            /// </summary>
            [DataMember(IsRequired = true)]
            [ValnovanUtil.Serialization.Registry.DataMemberDword(ValueName = "Authentication.Configuration.Schema")]
            public virtual int authenticationSchemaVersion { get; private set; }

            public Configuration()
            {
                this.authenticationSchemaVersion = CurrentSchemaVersion;
            }

            public override object Clone()
            {
                // base.Clone produces the copy. Read-only is cleared first so the setters below do
                // not throw, then restored from this object at the end. The policy is cloned as a
                // CommunicationFailurePolicy_ByType, so a clone of FailOpen is a separate object
                // that still compares equal to it.
                var retVal = (Authentication.Configuration)base.Clone();

                retVal.property_readOnly = false;
                retVal.automaticRetryOnFailure = this.automaticRetryOnFailure;
                retVal.automaticRetryOnFailure_Count = this.automaticRetryOnFailure_Count;
                retVal.getCapabilitiesTimeout = this.getCapabilitiesTimeout;
                retVal.failPolicy = (CommunicationFailurePolicy_ByType)this.failPolicy.Clone();
                retVal.authenticationSchemaVersion = this.authenticationSchemaVersion;
                retVal.readOnly = this.readOnly;

                return (retVal);
            }


            /// <summary>
            /// Runs after data-contract deserialization. Because Equals compares flags only, any
            /// deserialized policy with the standard flags is replaced by the shared instance.
            /// </summary>
            [OnDeserialized]
            void OnDeserialized(StreamingContext deserializationContext)
            {
                // Fiddle the singleton pointers so that the deserialized access policies point to the
                // same singleton instance as the ones in this module, since they are guaranteed to always
                // be the same values and behave as singletons.
                if (this.failPolicy.Equals(Authentication.FailOpen))
                {
                    this.failPolicy = Authentication.FailOpen;
                }
                else if (this.failPolicy.Equals(Authentication.FailSecure))
                {
                    this.failPolicy = Authentication.FailSecure;
                }
            }

        }

        /// <summary>
        /// Provides a description of how an IP address should be sourced.
        /// </summary>
        [DataContract]
        public class ClientIpSource
        {
            /// <summary>
            /// Data-contract properties with private setters. Instances come only from
            /// CreateSpecified or the None and Automatic instances.
            /// </summary>
            [DataMember]
            public SpecifierType sourceType { get; private set; }
            [DataMember]
            public IPAddress specifiedIp { get; private set; }

            private ClientIpSource(SpecifierType newSourceType, IPAddress newSpecifiedIpAddress)
            {
                this.sourceType = newSourceType;
                this.specifiedIp = newSpecifiedIpAddress;
            }
            
            /// <summary>
            /// Creates a new instance of the ClientIpSource class that describes a source that specifies the client
            /// IP address from a direct IP address.
            /// </summary>
            /// <param name="newSpecifiedIp"></param>
            /// <returns></returns>
            public static ClientIpSource CreateSpecified(IPAddress newSpecifiedIp)
            {
                // Refusing null here means a Specified source always has an address, which
                // GetSourceIpString calls ToString on.
                if (newSpecifiedIp == null)
                {
                    throw new ArgumentNullException("newSpecifiedIp");
                }

                return (new ClientIpSource(SpecifierType.Specified, newSpecifiedIp));
            }

            /// <summary>
            /// A singleton object representing a policy of never attempting to include an actual IP address in the Valnovan transaction.
            /// Does not allow explicit IP address specification in any way.
            /// </summary>
            public static readonly ClientIpSource None = new ClientIpSource(SpecifierType.None, null);

            /// <summary>
            /// A singleton object representing a policy of always using the client's automatically detected IP address as the
            /// source IP.  Does not allow explicit IP address specification.
            /// </summary>
            public static readonly ClientIpSource Automatic = new ClientIpSource(SpecifierType.Automatic, null);

            /// <summary>
            /// None sends no ipaddr, Automatic sends the address the client detected, and Specified
            /// sends specifiedIp.
            /// </summary>
            [DataContract]
            public enum SpecifierType
            {
                [EnumMember()]
                None,
                [EnumMember()]
                Automatic,
                [EnumMember()]
                Specified
            }
            
        }

        /// <summary>
        /// Holds user display data for a request to authenticate
        /// </summary>
        [DataContract]
        public class PushParameters
        {
            /// <summary>
            /// Verb displayed with the pushed request on the device.  Sent only if not empty.
            /// </summary>
            [DataMember]
            public String displayUserActionVerb { get; set; }

            /// <summary>
            /// If not empty, the username displayed with the push request instead of the authenticated username.
            /// </summary>
            [DataMember]
            public String displayUsernameOverride { get; set; }

            /// <summary>
            /// Additional key/value pairs sent with the push request for display on the device.  Sent only if not empty.
            /// </summary>
            [DataMember]
            public Dictionary<String, String> additionalDisplayInfo;

            public PushParameters()
            {
            }
        }

        /// <summary>
        /// Object tracking the status of an authentication attempt with Valnovan
        /// </summary>
        [DataContract]
        public class AuthenticateResult : GuiBase, System.ICloneable
        {
            /// <summary>
            /// Each setter raises a change notification through the GuiBase helpers. That is how
            /// Wait and bound GUIs follow a result that the worker updates field by field.
            /// </summary>
            [DataMember(IsRequired = true)]
            public bool allow
            {
                get { return (this.property_allow); }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set { this.ChangePropertyFieldAndNotifyStruct<bool>(ref this.property_allow, value); }
            }

            [DataMember(IsRequired = true)]
            public AuthenticationStatus statusType
            {
                get { return (this.property_statusType); }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set { this.ChangePropertyFieldAndNotifyStruct<AuthenticationStatus>(ref this.property_statusType, value); }
            }

            [DataMember()]
            public string statusDescription
            {
                get { return (this.property_statusDescription); }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set { this.ChangePropertyFieldAndNotifyString(ref this.property_statusDescription, value); }
            }

            [DataMember()]
            public string serviceTrustToken
            {
                get { return (this.property_serviceTrustToken); }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set { this.ChangePropertyFieldAndNotifyString(ref this.property_serviceTrustToken, value); }
            }

            [DataMember()]
            public bool inProgress
            {
                get { return (this.property_inProgress); }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set { this.ChangePropertyFieldAndNotifyStruct<bool>(ref this.property_inProgress, value); }
            }

            [DataMember()]
            public bool setByRemotingFailurePolicy
            {
                get { return (this.property_setByRemotingFailurePolicy); }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set { this.ChangePropertyFieldAndNotifyStruct<bool>(ref this.property_setByRemotingFailurePolicy, value); }
            }

            [DataMember()]
            public Exception failureException
            {
                get { return (this.property_failureException); }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set { this.ChangePropertyFieldAndNotifyObject<Exception>(ref this.property_failureException, value); }
            }

            [DataMember()]
            public DateTime timestamp
            {
                get { return (this.property_timestamp); }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set { this.ChangePropertyFieldAndNotifyStruct<DateTime>(ref this.property_timestamp, value); }
            }

            [DataMember()]
            public bool guiAuthenticationCancelled
            {
                get { return (this.property_cancelResult); }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                set { this.ChangePropertyFieldAndNotifyStruct<bool>(ref this.property_cancelResult, value); }
            }

            /// <summary>
            /// A plain auto-property: unlike the other members, changing it raises no notification.
            /// </summary>
            [DataMember()]
            public string samlResponse { get; set; }
            
            private bool property_allow;
            private AuthenticationStatus property_statusType;
            private string property_statusDescription;
            private string property_serviceTrustToken;
            private bool property_inProgress;
            private bool property_setByRemotingFailurePolicy;
            private Exception property_failureException;
            /// <summary>
            /// Defaults to the creation time in local time. Results built from server replies keep
            /// it, because the reply classes carry no timestamp.
            /// </summary>
            private DateTime property_timestamp = DateTime.Now;
            private bool property_cancelResult;

            /// <summary>
            /// A new result starts as not allowed, with Unrecognized status and not in progress,
            /// until a caller sets otherwise.
            /// </summary>
            public AuthenticateResult()
            {
                this.allow = false;
                this.statusType = AuthenticationStatus.Unrecognized;
            }

            public object Clone()
            {
                // A shallow copy, plus a copy of the exception made by CloneException, so the two
                // objects do not share it.
                var clonedObject = (AuthenticateResult)this.MemberwiseClone();
                
                if (this.failureException != null)
                {
                    clonedObject.property_failureException = ValnovanUtil.CloneException(this.property_failureException);
                }

                return (clonedObject);
            }
        }

        /// <summary>
        /// Object that tracks device status in Valnovan
        /// </summary>
        [DataContract]
        public class Device
        {
            // capabilities are an array of tokens, so wrap them with properties for the individual flags
            [IgnoreDataMember]
            public bool supportsPush
            {
                // Each flag tests or edits one keyword in the capabilities array: push, phone, sms
                // and mobile_otp. Example: capabilities ["push","sms"] gives supportsPush and
                // supportsSms true and the other two false.
                get { return (ValnovanUtil.Serialization.HasKeyword(this.capabilities, "push")); }
                set { this.capabilities = ValnovanUtil.Serialization.SetKeyword(this.capabilities, "push", value); }
            }

            [IgnoreDataMember]
            public bool supportsVoiceCall
            {
                get { return (ValnovanUtil.Serialization.HasKeyword(this.capabilities, "phone")); }
                set { this.capabilities = ValnovanUtil.Serialization.SetKeyword(this.capabilities, "phone", value); }
            }

            [IgnoreDataMember]
            public bool supportsSms
            {
                get { return (ValnovanUtil.Serialization.HasKeyword(this.capabilities, "sms")); }
                set { this.capabilities = ValnovanUtil.Serialization.SetKeyword(this.capabilities, "sms", value); }
            }

            public bool supportsOneTimePassword
            {
                get { return (ValnovanUtil.Serialization.HasKeyword(this.capabilities, "mobile_otp")); }
                set { this.capabilities = ValnovanUtil.Serialization.SetKeyword(this.capabilities, "mobile_otp", value); }
            }

            /// <summary>
            /// Required in the reply. This is the value to assign to
            /// AuthenticateTransaction.targetDeviceId.
            /// </summary>
            [DataMember(IsRequired = true, Name = "device")]
            public string deviceID { get; set; }

            /// <summary>
            /// Short display name of the device.
            /// </summary>
            [DataMember(Name = "name", EmitDefaultValue = false)]
            public string displayNameShort { get; set; }

            /// <summary>
            /// Full display name of the device.
            /// </summary>
            [DataMember(Name = "display_name", EmitDefaultValue = false)]
            public string displayNameFull { get; set; }

            /// <summary>
            /// Starting character of the next SMS passcode, as reported by Valnovan.
            /// </summary>
            [DataMember(Name = "sms_nextcode")]
            public char expectedSmsPasscodeStartingNumber { get; set; }

            /// <summary>
            /// Whether a starting character of the next SMS passcode was reported.
            /// </summary>
            [IgnoreDataMember]
            public bool hasExpectedSmsPasscodeStartingNumber
            {
                // The char default, '\0', is read as "no sms_nextcode was reported".
                get { return (this.expectedSmsPasscodeStartingNumber != default(char)); }
            }

            /// <summary>
            /// Phone number of this device.  May not always be populated.
            /// </summary>
            [DataMember(Name = "number", EmitDefaultValue = false)]
            public string phoneNumber { get; set; }

            [IgnoreDataMember()]
            public DeviceType deviceType { get; set; }            

            /// <summary>
            /// Private array of capability keywords as sent in the reply. Only the supports
            /// properties read or change it.
            /// </summary>
            [DataMember(Name = "capabilities", EmitDefaultValue = false)]
            private string[] capabilities { get; set; }

            /// <summary>
            /// Maps the type text through EnumMember values: phone, token and desktoptoken. Any
            /// other text becomes Unrecognized.
            /// </summary>
            [DataMember(IsRequired = true, Name = "type")]
            private string deviceTypeJson
            {
                get { return (ValnovanUtil.Serialization.JsonEnumSerializer.GetStringForEnum<DeviceType>(this.deviceType)); }
                set { this.deviceType = ValnovanUtil.Serialization.JsonEnumSerializer.GetEnumFromString(value, DeviceType.Unrecognized); }
            }
           
            public Device()
            {
            }

            /// <summary>
            /// Builds a device locally, setting the capability keywords through the supports
            /// properties, so the capabilities array is created as needed.
            /// </summary>
            public Device(string newDeviceId, string newDisplayNameShort, DeviceType newDeviceType, bool newSupportsPush, bool newSupportsVoiceCall, bool newSupportsSms, bool newSupportsOneTimePassword)
            {
                this.deviceID = newDeviceId;
                this.displayNameShort = newDisplayNameShort;
                this.deviceType = newDeviceType;
                this.supportsPush = newSupportsPush;
                this.supportsVoiceCall = newSupportsVoiceCall;
                this.supportsSms = newSupportsSms;
                this.supportsOneTimePassword = newSupportsOneTimePassword;
            }
        }

        /// <summary>
        /// Object that identifies a username versus a Valnovan user ID
        /// </summary>
        [DataContract]
        public class UserIdentity
        {
            [DataContract]
            public enum IdentityType
            {
                [EnumMember]
                Username,

                [EnumMember]
                UserId
            }

            /// <summary>
            /// Username identities are sent as username and UserId identities as user_id.
            /// </summary>
            [DataMember(IsRequired = true)]
            public IdentityType idType { get; private set; }
            [DataMember(IsRequired = true)]
            public string identity { get; private set; }

            private UserIdentity(IdentityType newIdentityType, string newIdentityString)
            {
                this.idType = newIdentityType;
                this.identity = newIdentityString;
            }

            /// <summary>
            /// The factories do no validation. RawClient rejects a null, empty or whitespace
            /// identity when the identity is used.
            /// </summary>
            public static UserIdentity CreateUsername(string newUsername)
            {
                return (new UserIdentity(IdentityType.Username, newUsername));
            }

            public static UserIdentity CreateUserId(string newUsername)
            {
                return (new UserIdentity(IdentityType.UserId, newUsername));
            }
        }

        /// <summary>
        /// Object for return values after server time query request
        /// </summary>
        [DataContract]
        public class ResultTime
        {
            /// <summary>
            /// Seconds since 1970-01-01 UTC, held in a 32-bit int and required in the reply.
            /// </summary>
            [DataMember(IsRequired = true, Name = "time")]
            private int unixEpochTime;

            [IgnoreDataMember]
            public DateTime localTime
            {
                get { return (ValnovanUtil.ValnovanUnixTimeToLocalDateTime(this.unixEpochTime)); }
                // Example: 1970-01-01 00:01:40 UTC stores 100. A local value is converted to UTC
                // first.
                set { this.unixEpochTime = (int)(value.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds; }
            }

            [IgnoreDataMember]
            public DateTime utcTime
            {
                get { return (ValnovanUtil.ValnovanUnixTimeToUtcDateTime(this.unixEpochTime)); }
                set { this.unixEpochTime = (int)(value.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds; }
            }
        }

        /// <summary>
        /// Return values from an enrollment call
        /// </summary>
        [DataContract]
        public class ResultEnroll
        {
            [DataMember(IsRequired = true, Name = "activation_barcode")]
            public Uri enrollmentBarcodeUrl { get; set; }

            [DataMember(IsRequired = true, Name = "activation_code")]
            public Uri mobileEnrollmentUrl { get; set; }

            [DataMember(IsRequired = true, Name = "expiration")]
            private int unixEpochTime;

            [IgnoreDataMember]
            public DateTime expirationTime
            {
                get
                {
                    // An expiration of 0 is treated as absent. The getter then returns 23 hours 55
                    // minutes after the moment it is read, so each read gives a later time: read
                    // at 10:00, it gives 09:55 the next day.
                    if (this.unixEpochTime != default(int))
                    {
                        return (ValnovanUtil.ValnovanUnixTimeToLocalDateTime(this.unixEpochTime));
                    }

                    // default if not supplied is 23 hours and 55 minutes
                    var dtMax = DateTime.Now;
                    dtMax = dtMax.AddHours(23);
                    dtMax = dtMax.AddMinutes(55);

                    return (dtMax);
                }

                set { this.unixEpochTime = (int)(value.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds; }
            }

            [DataMember(IsRequired = true, Name = "username")]
            public string username { get; set; }
            [DataMember(IsRequired = true, Name = "user_id")]
            public string valnovanUserId { get; set; }
        }

        /// <summary>
        /// Return values from an authentication capabilities (preauth) request
        /// </summary>
        [DataContract]
        public class ResultAuthenticationCapabilities
        {
            /// <summary>
            /// Derived from the preauth result: auth gives true and enroll gives false. deny gives
            /// true unless the message contains "not enrolled", allow gives true unless it contains
            /// "unknown", and Unrecognized gives false.
            /// </summary>
            [IgnoreDataMember]
            public bool knownUser
            {
                get
                {
                    var retVal = false;

                    if (this.preauthResult == PreauthResult.KnownAndCanAuthenticate)
                    {
                        retVal = true;
                    }
                    else if (this.preauthResult == PreauthResult.NotKnownAndAllowed)
                    {
                        retVal = false;
                    }
                    else if (this.preauthResult == PreauthResult.CannotAuthenticate)
                    {
                        retVal = !ValnovanUtil.ContainsNocase(this.statusMessage, "not enrolled");
                    }
                    else if (this.preauthResult == PreauthResult.Bypass)
                    {
                        retVal = !ValnovanUtil.ContainsNocase(this.statusMessage, "unknown");
                    }

                    return (retVal);
                }
            }

            /// <summary>
            /// True for auth, enroll and allow; false for deny and Unrecognized. Bypass is reported
            /// separately by canBypassAuthentication.
            /// </summary>
            [IgnoreDataMember]
            public bool canAuthenticate
            {
                get
                {
                    var retVal = false;

                    if (this.preauthResult == PreauthResult.KnownAndCanAuthenticate ||
                        this.preauthResult == PreauthResult.NotKnownAndAllowed)
                    {
                        retVal = true;
                    }
                    else if (this.preauthResult == PreauthResult.Bypass)
                    {
                        return (true);
                    }

                    return (retVal);
                }
            }

            [IgnoreDataMember]
            public bool canBypassAuthentication
            {
                get { return (this.preauthResult == PreauthResult.Bypass); }
            }

            [DataMember(Name = "status_msg")]
            public string statusMessage { get; set; }

            /// <summary>
            /// Not serialized directly. It is set and read through mobileEnrollmentUrlString, which
            /// maps enroll_portal_url.
            /// </summary>
            [IgnoreDataMember]
            public Uri mobileEnrollmentUrl { get; set; }

            [DataMember(Name = "devices")]
            public Device[] devices { get; set; }
                        
            [DataMember(Name = "enroll_portal_url")]
            private string mobileEnrollmentUrlString
            {
                get
                {
                    if (this.mobileEnrollmentUrl != null)
                    {
                        return (this.mobileEnrollmentUrl.ToString());
                    }

                    return (null);
                }

                // A null string clears the URL. A malformed string makes the Uri constructor throw
                // during deserialization.
                set
                {
                    if (value != null)
                    {
                        this.mobileEnrollmentUrl = new Uri(value);
                    }
                    else
                    {
                        this.mobileEnrollmentUrl = null;
                    }
                }
            }

            [IgnoreDataMember]
            public PreauthResult preauthResult { get; set; }

            /// <summary>
            /// The result text maps through EnumMember values, so "enroll" becomes
            /// NotKnownAndAllowed and unknown text becomes Unrecognized.
            /// </summary>
            [DataMember(Name = "result")]
            private string preauthResultString
            {
                get { return (ValnovanUtil.Serialization.JsonEnumSerializer.GetStringForEnum<PreauthResult>(this.preauthResult)); }
                set { this.preauthResult = ValnovanUtil.Serialization.JsonEnumSerializer.GetEnumFromString(value, PreauthResult.Unrecognized); }
            }
        }

        /// <summary>
        /// Return values from an authentication status (auth_status) request
        /// </summary>
        [DataContract]
        public class ResultAuthStatus : ICloneable
        {
            [IgnoreDataMember]
            public bool authenticated { get; set; }

            [IgnoreDataMember]
            public bool inProgress { get; private set; }

            [IgnoreDataMember]
            public AuthenticationStatus statusType { get; set; }

            [DataMember(Name = "status_msg")]
            public string statusDescription { get; set; }

            [DataMember(Name = "trusted_device_token")]
            public string serviceTrustToken { get; set; }

            [DataMember(Name = "saml_response")]
            public string samlResponse { get; set; }

            [DataMember(Name = "status")]
            private string statusString
            {
                get { return (ValnovanUtil.Serialization.JsonEnumSerializer.GetStringForEnum<AuthenticationStatus>(this.statusType)); }
                set { this.statusType = ValnovanUtil.Serialization.JsonEnumSerializer.GetEnumFromString(value, AuthenticationStatus.Unrecognized); }
            }

            [DataMember(IsRequired = true, Name = "result")]
            private string authorizedString
            {
                // Both flags are reset before matching, so any result other than allow or waiting,
                // such as deny, leaves the attempt finished and not allowed. The comparisons
                // ignore case.
                set
                {
                    this.authenticated = false;
                    this.inProgress = false;

                    if (value.Equals("allow", StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.authenticated = true;
                    }

                    if (value.Equals("waiting", StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.inProgress = true;
                    }
                }

                // The reverse mapping used when serializing: allow takes precedence over waiting,
                // and everything else is written as deny.
                get
                {
                    if (this.authenticated)
                    {
                        return ("allow");
                    }

                    if (this.inProgress)
                    {
                        return ("waiting");
                    }

                    return ("deny");
                }
            }

            public object Clone()
            {
                return (this.MemberwiseClone());
            }
        }

        /// <summary>
        /// Return values that identify an asynchronous authentication attempt
        /// </summary>
        [DataContract]
        public class ResultAuthAsynchronous
        {
            [DataMember(Name = "txid")]
            public string transactionId { get; set; }
        }

        /// <summary>
        /// Return values from a synchronous authentication request 
        /// </summary>
        [DataContract]
        public class ResultAuthSynchronous
        {
            [IgnoreDataMember]
            public bool authenticated { get; set; }

            [IgnoreDataMember]
            public AuthenticationStatus statusType { get; set; }

            [DataMember(Name = "status_msg")]
            public string statusDescription { get; set; }

            [DataMember(Name = "trusted_device_token")]
            public string serviceTrustToken { get; set; }

            [DataMember(Name = "saml_response")]
            public string samlResponse { get; set; }

            [DataMember(Name = "status")]
            private string statusString
            {
                get { return (ValnovanUtil.Serialization.JsonEnumSerializer.GetStringForEnum<AuthenticationStatus>(this.statusType)); }
                set { this.statusType = ValnovanUtil.Serialization.JsonEnumSerializer.GetEnumFromString(value, AuthenticationStatus.Unrecognized); }
            }

            [DataMember(IsRequired = true, Name = "result")]
            private string authorizedString
            {
                // Only allow counts as authenticated. A synchronous reply has no waiting state.
                set
                {
                    if (value.Equals("allow", StringComparison.InvariantCultureIgnoreCase))
                    {
                        this.authenticated = true;
                    }
                    else
                    {
                        this.authenticated = false;
                    }
                }

                get
                {
                    if (this.authenticated)
                    {
                        return ("allow");
                    }

                    return ("deny");
                }
            }
        }

        /// <summary>
        /// Describes types of potential outcomes to a failed remoting call.
        /// </summary>
        [DataContract]
        public enum AuthenticationFailureAction
        {
            /// <summary>
            /// Returned by the authentication side of a failure policy. Deny and Permit become a
            /// finished result in Client; KeepTrying gives no result and lets RetryableMethod try
            /// again.
            /// </summary>
            Deny,
            Permit,
            KeepTrying
        }

        /// <summary>
        /// Type of authentication method requested
        /// </summary>
        [DataContract]
        public enum AuthenticationMethod
        {
            /// <summary>
            /// The wire values sent as the factor parameter. Unrecognized is refused by the request
            /// builder.
            /// </summary>
            [EnumMember(Value = "auto")]
            Auto,

            [EnumMember(Value = "push")]
            Push,

            [EnumMember(Value = "passcode")]
            Passcode,

            [EnumMember(Value = "phone")]
            Phone,

            [EnumMember(Value = "unrecognized")]
            Unrecognized
        }

        /// <summary>
        /// Authentication status
        /// </summary>
        [DataContract]
        public enum AuthenticationStatus
        {
            /// <summary>
            /// Read from the status field of auth and auth_status replies. Text not listed here
            /// becomes Unrecognized.
            /// </summary>
            [EnumMember(Value = "calling")]
            Calling,

            [EnumMember(Value = "answered")]
            Answered,

            [EnumMember(Value = "pushed")]
            Pushed,

            [EnumMember(Value = "push_failed")]
            PushFailed,

            [EnumMember(Value = "timeout")]
            Timeout,

            [EnumMember(Value = "fraud")]
            Fraud,

            [EnumMember(Value = "allow")]
            Allow,

            [EnumMember(Value = "bypass")]
            Bypass,

            [EnumMember(Value = "deny")]
            Deny,

            [EnumMember(Value = "locked_out")]
            LockedOut,

            [EnumMember(Value = "sent")]
            Sent,

            [EnumMember(Value = "unrecognized")]
            Unrecognized
        }

        [DataContract]
        public enum DeviceType
        {
            /// <summary>
            /// Read from the type field of each device in a preauth reply. Any other text becomes
            /// Unrecognized.
            /// </summary>
            [EnumMember(Value = "phone")]
            PhoneOrTablet,

            [EnumMember(Value = "token")]
            HardwareToken,

            [EnumMember(Value = "desktoptoken")]
            DesktopToken,

            [EnumMember(Value = "unrecognized")]
            Unrecognized
        }

        /// <summary>
        /// Authentication enrollment status
        /// </summary>
        [DataContract]
        public enum EnrollmentStatus
        {
            /// <summary>
            /// The wire text success maps to Complete. Text that does not match leaves
            /// GetEnrollmentStatus at Unrecognized.
            /// </summary>
            [EnumMember(Value = "success")]
            Complete,

            [EnumMember(Value = "invalid")]
            Invalid,

            [EnumMember(Value = "waiting")]
            Waiting,

            [EnumMember(Value = "unrecognized")]
            Unrecognized
        }

        /// <summary>
        /// Authentication preauth result
        /// </summary>
        [DataContract]
        public enum PreauthResult
        {
            /// <summary>
            /// The member names describe how each result is treated rather than the wire word:
            /// allow maps to Bypass and enroll maps to NotKnownAndAllowed.
            /// </summary>
            [EnumMember(Value = "auth")]
            KnownAndCanAuthenticate,

            [EnumMember(Value = "allow")]
            Bypass,

            [EnumMember(Value = "deny")]
            CannotAuthenticate,

            [EnumMember(Value = "enroll")]
            NotKnownAndAllowed,

            [EnumMember(Value = "Unrecognized")]
            Unrecognized
        }
    }
}
