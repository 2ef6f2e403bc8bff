/*
 * Runs single Authentication.AuthenticateTransaction objects against the fixture's service, either
 * in one call through the internal Wait (invoked by reflection) or step by step with
 * StartGetCapabilities and StartAuthentication. Create builds a fresh Client for each transaction
 * from the fixture's configuration, optionally with another failure policy or port, and keeps the
 * client for disposal after the test. The transaction reports from a worker thread, so Until,
 * GetCapabilities and Authenticate poll its state with a deadline, woken by its PropertyChanged
 * events. The tests cover approval, denial and retry, bypass, lockout, enrollment, cancel,
 * dispose, and service failures under each failure policy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Valnovan;
using Xunit;
using Method = Valnovan.Authentication.AuthenticationMethod;
using State = Valnovan.Authentication.AuthenticateTransaction.State;
using Status = Valnovan.Authentication.AuthenticationStatus;
using Transaction = Valnovan.Authentication.AuthenticateTransaction;

/// <summary>
/// One authentication transaction against the service stand-in, by Wait and by StartGetCapabilities / StartAuthentication.
/// </summary>
[Collection("service")]
public sealed class TransactionTests : IDisposable
{
    private readonly ServiceFixture service;
    /// <summary>
    /// Clients are disposed only when the test class is disposed; each test disposes its own
    /// transaction.
    /// </summary>
    private readonly List<Authentication.Client> clients = new List<Authentication.Client>();

    /// <summary>A failure policy that keeps on trying at every failure point.</summary>
    private static readonly Authentication.CommunicationFailurePolicy_ByType KeepTrying = new Authentication.CommunicationFailurePolicy_ByType(
        Authentication.CommunicationFailurePolicy_ByType.FailPoint.Any, Authentication.CommunicationFailurePolicy_ByType.FailPoint.None,
        Authentication.CommunicationFailurePolicy_ByType.FailPoint.None, Authentication.CommunicationFailurePolicy_ByType.FailPoint.None);

    public TransactionTests(ServiceFixture service)
    {
        this.service = service;
    }

    public void Dispose()
    {
        this.clients.ForEach(client => client.Dispose());
    }

    private Transaction Create(string user, Authentication.CommunicationFailurePolicy failPolicy = null, int port = 0)
    {
        var configuration = this.service.CreateConfiguration();
        configuration.failPolicy = failPolicy ?? configuration.failPolicy;
        // A port of 0 keeps the fixture's port, and a null policy keeps the configuration's
        // default policy.
        configuration.connectViaPort = port == 0 ? configuration.connectViaPort : port;
        var client = new Authentication.Client();
        client.Initialize(configuration);
        this.clients.Add(client);
        return new Transaction(client, Authentication.UserIdentity.CreateUsername(user), Authentication.ClientIpSource.None, null, null, null);
    }

    /// <summary>Wait is internal: the caller in the library's own assembly calls it.</summary>
    private static bool Wait(Transaction transaction, int seconds)
    {
        // The method is looked up by name, so if it is renamed GetMethod returns null and the
        // Invoke below throws a NullReferenceException.
        var wait = typeof(Transaction).GetMethod("Wait", BindingFlags.NonPublic | BindingFlags.Instance);
        // Exceptions thrown inside Wait surface wrapped in a TargetInvocationException through
        // Invoke.
        return (bool)wait.Invoke(transaction, new object[] { TimeSpan.FromSeconds(seconds) });
    }

    /// <summary>Waits, woken by the transaction's and its result's PropertyChanged, until done is true.</summary>
    private static bool Until(Transaction transaction, Func<bool> done, int seconds = 10)
    {
        // The handler sets the event on any property change of the transaction or its result,
        // which wakes the loop early to test done again.
        var changed = new AutoResetEvent(false);
        PropertyChangedEventHandler handler = (sender, args) => changed.Set();
        transaction.PropertyChanged += handler;
        transaction.authenticationResult.PropertyChanged += handler;
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end)
        {
            // Each wait is capped at 100 ms, so the deadline is checked even when no event
            // arrives; with seconds = 10 and done never true, the loop ends after about 10 s.
            changed.WaitOne(100);
        }
        // Handlers are removed so that repeated calls on one transaction do not pile up
        // subscriptions.
        transaction.PropertyChanged -= handler;
        transaction.authenticationResult.PropertyChanged -= handler;
        // done is checked one last time, so a change that lands just at the deadline still counts
        // as success.
        return done();
    }

    private static void GetCapabilities(Transaction transaction, State expected = State.WaitingForAuthenticationRequest)
    {
        transaction.StartGetCapabilities();
        Assert.True(Until(transaction, () => transaction.state == expected));
        // Picks the first device so that a later push has a target; an unknown user has no devices
        // and keeps no target.
        if (transaction.availableDevices.Count > 0)
        {
            transaction.targetDeviceId = transaction.availableDevices[0].deviceID;
        }
    }

    /// <summary>StartAuthentication, then waits until the worker has been through Authenticating and left it.</summary>
    private static void Authenticate(Transaction transaction)
    {
        var started = false;
        // The flag latches, because the worker can enter and leave Authenticating between two
        // polls; without it, Until could succeed on the old WaitingForAuthenticationRequest state
        // before the worker had started.
        PropertyChangedEventHandler handler = (sender, args) => started |= transaction.state == State.Authenticating;
        transaction.PropertyChanged += handler;
        transaction.StartAuthentication();
        Assert.True(Until(transaction, () => started && transaction.state != State.Authenticating));
        transaction.PropertyChanged -= handler;
    }

    [Fact]
    public void StepsAllowAnApprovedPushWatchedThroughPropertyChanged()
    {
        var transaction = this.Create("alice");
        var states = new List<State>();
        var inProgress = new List<bool>();
        var deviceChanges = new List<string>();
        var updateChanges = new List<string>();
        transaction.PropertyChanged += (sender, args) => { if (args.PropertyName == "state") states.Add(transaction.state); };
        transaction.authenticationResult.PropertyChanged += (sender, args) => { if (args.PropertyName == "inProgress") inProgress.Add(transaction.authenticationResult.inProgress); };
        ((INotifyPropertyChanged)transaction.availableDevices).PropertyChanged += (sender, args) => deviceChanges.Add(args.PropertyName);
        ((INotifyPropertyChanged)transaction.authenticationStatusUpdates).PropertyChanged += (sender, args) => updateChanges.Add(args.PropertyName);

        GetCapabilities(transaction);
        Assert.True(transaction.gotCapabilities && transaction.knownUser && transaction.canAuthenticate);
        Assert.Contains("Count", deviceChanges);
        Authenticate(transaction);

        // The state sequence shows that capabilities and authentication each passed through their
        // own state before Done.
        Assert.Equal("GettingCapabilities WaitingForAuthenticationRequest Authenticating Done", string.Join(" ", states));
        // inProgress must go true and then false exactly once each.
        Assert.Equal(new[] { true, false }, inProgress);
        Assert.Contains("Count", updateChanges);
        Assert.Equal(Status.Pushed, transaction.authenticationStatusUpdates.First().statusType);
        var result = transaction.authenticationResult;
        Assert.True(result.allow && result.statusType == Status.Allow && !result.setByRemotingFailurePolicy);
        // An approved result also carries a non-empty trust token.
        Assert.False(string.IsNullOrEmpty(result.serviceTrustToken));
        transaction.Dispose();
    }

    [Fact]
    public void WaitAllowsAnApprovedPhoneCall()
    {
        var transaction = this.Create("frank");
        // No GetCapabilities step: Wait runs with a factor and device set directly.
        transaction.factor = Method.Phone;
        transaction.targetDeviceId = "DPFRANK0000000000001";

        Assert.True(Wait(transaction, 10));

        // Wait returns once the result is no longer in progress; the worker reports Done just after.
        Assert.True(Until(transaction, () => transaction.state == State.Done));
        Assert.True(transaction.authenticationResult.allow);
        // Distinct is used because polling can report the same status more than once.
        Assert.Equal("Calling Answered Allow", string.Join(" ", transaction.authenticationStatusUpdates.Select(update => update.statusType).Distinct()));
        transaction.Dispose();
    }

    [Fact]
    public void DeniedPushWaitsForASecondTryWithAPasscode()
    {
        var transaction = this.Create("dave");
        GetCapabilities(transaction);
        Authenticate(transaction);
        // After a denial the transaction goes back to waiting instead of Done, which leaves room
        // for a second try.
        Assert.Equal(State.WaitingForAuthenticationRequest, transaction.state);
        Assert.Equal(Status.Deny, transaction.authenticationResult.statusType);
        Assert.False(transaction.authenticationResult.inProgress);

        transaction.factor = Method.Passcode;
        transaction.passcode = "123456";
        Authenticate(transaction);

        Assert.Null(transaction.failureException);
        Assert.Equal(State.WaitingForAuthenticationRequest, transaction.state);
        // Single requires the update list to hold only the second attempt's update at this point.
        Assert.Equal("Incorrect passcode. Please try again.", transaction.authenticationStatusUpdates.Single().statusDescription);
        // The transaction is still waiting, so only Cancel moves it on to Done.
        transaction.Cancel();
        Assert.True(Until(transaction, () => transaction.state == State.Done));
        transaction.Dispose();
    }

    [Fact]
    public void WaitReturnsOnAWrongPasscodeAndTheRightOneThenAllows()
    {
        var transaction = this.Create("bob");
        transaction.factor = Method.Passcode;
        transaction.passcode = "000000";

        // Wait returns true on a wrong passcode as well; the denial shows only in the result, and
        // the transaction stays open for another passcode.
        Assert.True(Wait(transaction, 5));
        Assert.Equal(State.WaitingForAuthenticationRequest, transaction.state);
        Assert.Equal(Status.Deny, transaction.authenticationResult.statusType);

        transaction.passcode = "654321";
        Authenticate(transaction);
        Assert.Equal(State.Done, transaction.state);
        Assert.True(transaction.authenticationResult.allow);
        transaction.Dispose();
    }

    [Fact]
    public void WaitAllowsABypassUserWithoutAuthenticating()
    {
        var transaction = this.Create("grace");

        Assert.True(Wait(transaction, 10));

        Assert.Equal(State.Done, transaction.state);
        Assert.True(transaction.canBypass);
        var result = transaction.authenticationResult;
        Assert.True(result.allow && result.statusType == Status.Allow && !result.setByRemotingFailurePolicy);
        // No transaction id, as expected for a user whom the service lets through without
        // authentication.
        Assert.Null(transaction.transactionId);
        transaction.Dispose();
    }

    [Fact]
    public void LockedOutUserEndsWithoutAuthenticating()
    {
        var transaction = this.Create("mallory");
        // A disabled user's transaction is expected to go straight to Done after the capabilities
        // step.
        GetCapabilities(transaction, State.Done);

        Assert.True(transaction.gotCapabilities && transaction.knownUser);
        Assert.False(transaction.canAuthenticate);
        Assert.Equal("Your account is disabled", transaction.enrollmentStatusMessage);
        Assert.False(transaction.authenticationResult.allow);
        // No authentication was attempted, so there are no status updates.
        Assert.Empty(transaction.authenticationStatusUpdates);
        transaction.Dispose();
    }

    [Fact]
    public void UnknownUserIsOfferedEnrollmentAndCancelEndsTheWait()
    {
        var transaction = this.Create("nobody");
        GetCapabilities(transaction);

        Assert.False(transaction.knownUser);
        Assert.Empty(transaction.availableDevices);
        // An unknown user gets no devices but is given an enrollment URL.
        Assert.NotNull(transaction.mobileEnrollmentUrl);

        transaction.Cancel();
        Assert.True(Until(transaction, () => transaction.state == State.Done));
        Assert.False(transaction.authenticationResult.allow);
        transaction.Dispose();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CancelWhileWaitingForAPush(bool cancelStopsCurrentAuthenticationBeforeDone)
    {
        var transaction = this.Create("erin");
        transaction.cancelStopsCurrentAuthenticationBeforeDone = cancelStopsCurrentAuthenticationBeforeDone;
        GetCapabilities(transaction);
        transaction.StartAuthentication();
        // The push is sent before Cancel, so the cancel meets an authentication in progress.
        Assert.True(Until(transaction, () => transaction.authenticationResult.statusType == Status.Pushed));

        transaction.Cancel();

        if (cancelStopsCurrentAuthenticationBeforeDone)
        {
            // reports a cancelled result that is still in progress and waits for a new authentication request
            Assert.True(Until(transaction, () => transaction.state == State.WaitingForAuthenticationRequest));
            var cancelled = transaction.authenticationStatusUpdates.Last();
            Assert.True(cancelled.guiAuthenticationCancelled && cancelled.inProgress);
            // In this mode the current attempt is cancelled but the transaction itself is not.
            Assert.False(transaction.cancelled);
        }
        else
        {
            Assert.True(Until(transaction, () => transaction.state == State.Done));
        }
        Assert.False(transaction.authenticationResult.allow);
        transaction.Dispose();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UnreachableServiceEndsByTheFailurePolicy(bool failOpen)
    {
        // Binding to port 0 takes a free port and Stop releases it, so nothing listens there when
        // the transaction connects.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var transaction = this.Create("alice", failOpen ? Authentication.FailOpen : Authentication.FailSecure, closedPort);

        Assert.True(Wait(transaction, 10));

        Assert.Equal(State.Done, transaction.state);
        var result = transaction.authenticationResult;
        // The result is set by the failure policy: allow and Allow under FailOpen, deny and Deny
        // under FailSecure, with the WebException kept.
        Assert.True(result.setByRemotingFailurePolicy);
        Assert.Equal(failOpen, result.allow);
        Assert.Equal(failOpen ? Status.Allow : Status.Deny, result.statusType);
        Assert.IsType<WebException>(result.failureException);
        transaction.Dispose();
    }

    [Fact]
    public void RequestSmsPasscodesThenOneOfThemAllows()
    {
        var transaction = this.Create("alice");
        GetCapabilities(transaction);

        // The request is sent after GetCapabilities, which has chosen the first device as the
        // target.
        Assert.True(transaction.RequestSmsPasscodes());

        transaction.factor = Method.Passcode;
        transaction.passcode = "1000001";
        Authenticate(transaction);
        Assert.Equal(State.Done, transaction.state);
        Assert.True(transaction.authenticationResult.allow);
        transaction.Dispose();
    }

    [Fact]
    public void DisposeWhileAuthenticatingStopsTheWorker()
    {
        var transaction = this.Create("alice");
        Thread worker = null;
        // The thread that raises a state change is the worker, captured here so the test can later
        // check that it ends.
        transaction.PropertyChanged += (sender, args) => { if (args.PropertyName == "state") worker = Thread.CurrentThread; };
        GetCapabilities(transaction);
        transaction.StartAuthentication();
        Assert.True(Until(transaction, () => transaction.authenticationResult.statusType == Status.Pushed));

        var watch = Stopwatch.StartNew();
        transaction.Dispose();

        // Dispose must return within 2.5 s even though a push is still pending.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2.5), "Dispose took " + watch.Elapsed);
        // The worker thread must end within a further second.
        Assert.True(worker.Join(1000));
    }

    [Fact]
    public void CancelBeforeTheWorkerStartedCancelsTheTransaction()
    {
        var transaction = this.Create("bob");

        transaction.Cancel();

        // Cancel before any Start marks the transaction as cancelled.
        Assert.True(transaction.cancelled);
        transaction.StartGetCapabilities();
        // The assertions run straight after the call, so the refusal is expected at once:
        // failureException holds an InvalidOperationException and the state stays Ready.
        Assert.IsType<InvalidOperationException>(transaction.failureException);
        Assert.Equal(State.Ready, transaction.state);
        transaction.Dispose();
    }

    [Fact]
    public void FailureThePolicyKeepsTryingOnReturnsToWaitingWithoutASubscriber()
    {
        var transaction = this.Create("bob", KeepTrying);
        // The transaction is started directly rather than through GetCapabilities, so no target
        // device is chosen.
        transaction.StartGetCapabilities();
        Assert.True(Until(transaction, () => transaction.state == State.WaitingForAuthenticationRequest));

        Authenticate(transaction); // a push with no target device fails in its arguments

        Assert.Equal(State.WaitingForAuthenticationRequest, transaction.state);
        // KeepTrying is expected to absorb the failure, leaving no failureException and the
        // transaction waiting again.
        Assert.Null(transaction.failureException);
        transaction.Dispose();
    }

    [Fact]
    public void ServiceLostWhilePollingThePolicyKeepsTryingOnReturnsToWaitingWithoutASubscriber()
    {
        // A separate service is started so the test can stop it without stopping the shared
        // fixture's service.
        var stopping = new ServiceFixture();
        var transaction = this.Create("erin", KeepTrying, stopping.port);
        GetCapabilities(transaction);
        transaction.StartAuthentication();
        Assert.True(Until(transaction, () => transaction.authenticationResult.statusType == Status.Pushed));

        stopping.Dispose();

        // The timeout is 30 s because the worker must first notice the lost service while polling
        // before it returns to waiting.
        Assert.True(Until(transaction, () => transaction.state == State.WaitingForAuthenticationRequest, 30));
        Assert.Null(transaction.failureException);
        transaction.Dispose();
    }
}
