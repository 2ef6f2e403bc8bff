/*
 * Tests the Valnovan Authentication.Client end to end, as a program calls it, against the
 * ServiceFixture that the "service" collection hands in. Each test builds a configuration from the
 * fixture, initializes a fresh Client, makes its calls and disposes the client. CreateClient is
 * the common entry, and its callback edits the configuration before it is passed to Initialize.
 * Tests that need a different service, such as one with a skewed clock or a not yet used port,
 * make their own ServiceFixture and dispose it. Users such as alice, bob or erin and the device
 * ids are data the fixture's service answers for, and the expected results follow that data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Valnovan;
using Xunit;
using static Valnovan.Authentication;

/// <summary>
/// Authentication.Client (and the RawClient under it) against the service stand-in, as a program calls them.
/// </summary>
[Collection("service")]
public class ClientTests
{
    /// <summary>
    /// The fixture of the "service" collection, shared with the other tests in it, so its request
    /// log also holds entries from earlier tests.
    /// </summary>
    private readonly ServiceFixture service;

    public ClientTests(ServiceFixture service)
    {
        this.service = service;
    }

    /// <summary>
    /// Defaults to the fixture's main integration keys. Tests pass other keys, such as a wrong
    /// secret key, to reach the service's refusals. The change callback runs on the finished
    /// configuration, so a test's edits to timeouts, ports, policies or username formats are in
    /// place when Initialize gets it.
    /// </summary>
    private Client CreateClient(Action<Configuration> change = null, string iKey = ServiceFixture.IKey, string sKey = ServiceFixture.SKey)
    {
        var configuration = this.service.CreateConfiguration(iKey, sKey);
        change?.Invoke(configuration);
        var client = new Client();
        client.Initialize(configuration);
        return client;
    }

    /// <summary>
    /// EmptyUsernameIsRefused relies on this making an identity from an empty name without
    /// throwing, so that the refusal is left to the Client methods.
    /// </summary>
    private static UserIdentity User(string name)
    {
        return UserIdentity.CreateUsername(name);
    }

    // Ping answers, with the service's time (UTC and local).
    [Fact]
    public void ServiceIsAvailableWithItsTime()
    {
        using (var client = this.CreateClient())
        {
            Assert.True(client.IsServiceAvailable());
            // Five seconds either way allow for the round trip and for the two clocks being read
            // at slightly different moments.
            Assert.InRange(client.GetServiceTimeUtc(), DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));
            // Compared with DateTime.Now, so GetServiceTime is expected in local time, the same
            // instant as GetServiceTimeUtc.
            Assert.InRange(client.GetServiceTime(), DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));
        }
    }

    // A service clock 1 h off is accepted (signed calls go on); over 12 h either way raises TimeSynchronizationException.
    [Theory]
    [InlineData(3600, true)]
    [InlineData(13 * 3600, false)]
    [InlineData(-13 * 3600, false)]
    public void ClockSkewIsKeptUpToTwelveHours(long offsetSeconds, bool usable)
    {
        // A fixture of its own whose clock is offsetSeconds away from the test's. Disposing it at
        // the end leaves the shared fixture untouched.
        using (var skewed = new ServiceFixture(offsetSeconds))
        {
            var configuration = skewed.CreateConfiguration();
            using (var client = new Client())
            {
                client.Initialize(configuration);
                // Availability itself is expected to turn false once the skew passes the limit, so
                // the 13-hour rows already fail here.
                Assert.Equal(usable, client.IsServiceAvailable());
                if (usable)
                {
                    Assert.True(client.IsServiceLicensed());
                    // For the 3600 row the accepted service time runs from 3595 to 3605 seconds
                    // after the test's UtcNow.
                    Assert.InRange(client.GetServiceTimeUtc(), DateTime.UtcNow.AddSeconds(offsetSeconds - 5), DateTime.UtcNow.AddSeconds(offsetSeconds + 5));
                }
                else
                {
                    // Whichever clock is ahead, the message gives the size of the difference.
                    Assert.Matches(@"differential is 1[23] hours, \d+ minutes, \d+\.\d+ seconds\.", Assert.Throws<TimeSynchronizationException>(() => client.IsServiceLicensed()).Message);
                }
            }
        }
    }

    // The message gives the difference's milliseconds as the fraction of its seconds.
    [Fact]
    public void ClockSkewMessageGivesTheMilliseconds()
    {
        var clientTime = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The second time lies 13 hours and 5 milliseconds before the first, and the third lies 13
        // hours before it. The 5 ms must show as 0.005 seconds, with 0 minutes.
        var skew = new TimeSynchronizationException(clientTime, clientTime.AddHours(-13).AddMilliseconds(-5), clientTime.AddHours(-13));
        Assert.Contains("differential is 13 hours, 0 minutes, 0.005 seconds.", skew.Message);
    }

    // The integration's keys are checked; a wrong secret key gives the service's FAIL, after the Client's 3 tries.
    [Fact]
    public void IsServiceLicensedChecksTheKeys()
    {
        using (var client = this.CreateClient())
        {
            Assert.True(client.IsServiceLicensed());
        }

        // Counts log entries of refused check calls. The text is matched exactly, so a change in
        // the fixture's log format would make this count zero.
        Func<int> refused = () => this.service.requests.Count(line => line == "GET /auth/v2/check -> 401");
        // Taken before the failing client runs, because the shared log may already hold refusals
        // from other tests.
        int before = refused();
        using (var client = this.CreateClient(sKey: "WrongSecretKey"))
        {
            var failure = Assert.Throws<ValnovanMethodFailedException>(() => client.IsServiceLicensed());
            // The error code and method name come from the service's FAIL answer, carried on the
            // exception.
            Assert.Equal(40103UL, failure.methodErrorCode);
            Assert.Equal("check", failure.methodName);
        }

        // Waits up to five seconds for refusals still being logged. The Equal after it then checks
        // that there were exactly three tries, not more.
        SpinWait.SpinUntil(() => refused() >= before + 3, 5000);
        Assert.Equal(before + 3, refused());
    }

    // Integration 001 has a logo (a 64x32 PNG), 002 has none.
    [Theory]
    [InlineData(ServiceFixture.IKey, ServiceFixture.SKey, true)]
    [InlineData(ServiceFixture.IKeyNoLogo, ServiceFixture.SKeyNoLogo, false)]
    public void GetLogo(string iKey, string sKey, bool hasLogo)
    {
        using (var client = this.CreateClient(iKey: iKey, sKey: sKey))
        {
            // For an integration without a logo, GetLogo is expected to give null rather than
            // throw. The 64 by 32 size shows the image was read as a picture.
            var logo = client.GetLogo();
            Assert.Equal(hasLogo, logo != null);
            if (hasLogo)
            {
                Assert.Equal(64, logo.Width);
                Assert.Equal(32, logo.Height);
            }
        }
    }

    // An enrollment waits until its activation URL is opened, then succeeds; named and random users.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EnrollmentWaitsUntilActivated(bool named)
    {
        using (var client = this.CreateClient())
        {
            // A random eight-character suffix keeps each run's name new, as the service is shared
            // across tests.
            string name = "enroll-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var enrollment = named ? client.EnrollUser(name, TimeSpan.FromMinutes(5)) : client.EnrollRandomUser(TimeSpan.FromMinutes(5));
            if (named)
            {
                Assert.Equal(name, enrollment.username);
            }
            // Checked in both cases: a random enrollment must still name the user it made.
            Assert.False(string.IsNullOrEmpty(enrollment.username));
            // Five minutes were asked for, so the expiry must fall four to six minutes after the
            // local time now. This means expirationTime is expected in local time.
            Assert.InRange(enrollment.expirationTime, DateTime.Now.AddMinutes(4), DateTime.Now.AddMinutes(6));
            // Before the URL is opened the status is Waiting. The same user id and URL are passed
            // again after it is opened.
            Assert.Equal(EnrollmentStatus.Waiting, client.GetEnrollmentStatus(enrollment.valnovanUserId, enrollment.mobileEnrollmentUrl));

            using (var browser = new WebClient())
            {
                // The plain GET of the activation URL is the only thing done between the two
                // status checks, and it is what turns Waiting into Complete.
                browser.DownloadString(enrollment.mobileEnrollmentUrl);
            }

            Assert.Equal(EnrollmentStatus.Complete, client.GetEnrollmentStatus(enrollment.valnovanUserId, enrollment.mobileEnrollmentUrl));
            // The new user must then be known and able to authenticate. This proves the enrollment
            // reached preauth, not only the status call.
            Assert.Equal(PreauthResult.KnownAndCanAuthenticate, client.GetAuthenticationCapabilities(User(enrollment.username), ClientIpSource.None, null).preauthResult);
        }
    }

    // What preauth says of each kind of user, by the rules of knownUser / canAuthenticate / canBypassAuthentication.
    [Theory]
    [InlineData("bob", ServiceFixture.IKey, PreauthResult.KnownAndCanAuthenticate, true, true, 2)]
    [InlineData("nobody", ServiceFixture.IKey, PreauthResult.NotKnownAndAllowed, false, true, 0)]
    [InlineData("grace", ServiceFixture.IKey, PreauthResult.Bypass, true, true, 0)]
    [InlineData("mallory", ServiceFixture.IKey, PreauthResult.CannotAuthenticate, true, false, 0)]
    [InlineData("nobody", ServiceFixture.IKeyNoLogo, PreauthResult.CannotAuthenticate, false, false, 0)]
    public void GetAuthenticationCapabilities(string user, string iKey, PreauthResult expected, bool known, bool canAuthenticate, int devices)
    {
        // Only the fixture's two integrations are used, so the secret key follows from the
        // integration key.
        string sKey = iKey == ServiceFixture.IKey ? ServiceFixture.SKey : ServiceFixture.SKeyNoLogo;
        using (var client = this.CreateClient(iKey: iKey, sKey: sKey))
        {
            var capabilities = client.GetAuthenticationCapabilities(User(user), ClientIpSource.Automatic, null);
            Assert.Equal(expected, capabilities.preauthResult);
            Assert.Equal(known, capabilities.knownUser);
            Assert.Equal(canAuthenticate, capabilities.canAuthenticate);
            // Bypass is the only result with canBypassAuthentication, and NotKnownAndAllowed is
            // the only one with an enrollment URL. Both are checked on every row.
            Assert.Equal(expected == PreauthResult.Bypass, capabilities.canBypassAuthentication);
            // A null device list counts as none, so rows without devices pass whether the result
            // gives null or an empty array.
            Assert.Equal(devices, capabilities.devices == null ? 0 : capabilities.devices.Length);
            Assert.Equal(expected == PreauthResult.NotKnownAndAllowed, capabilities.mobileEnrollmentUrl != null);
            if (devices == 2)
            {
                // Device order is expected as the service lists them: bob's phone first, then his
                // hardware token.
                Assert.Equal(DeviceType.PhoneOrTablet, capabilities.devices[0].deviceType);
                Assert.True(capabilities.devices[0].supportsPush);
                Assert.False(capabilities.devices[0].supportsVoiceCall);
                Assert.Equal(DeviceType.HardwareToken, capabilities.devices[1].deviceType);
            }
        }
    }

    // SMS passcodes go to a device that can take them (then one logs in, once); a device without SMS gives the service's FAIL.
    [Fact]
    public void RequestSmsPasscodes()
    {
        using (var client = this.CreateClient())
        {
            client.RequestSmsPasscodes(User("alice"), ClientIpSource.None, "DPALICE0000000000001");
            var device = client.GetAuthenticationCapabilities(User("alice"), ClientIpSource.None, null).devices[0];
            Assert.True(device.hasExpectedSmsPasscodeStartingNumber);
            // Preauth shows the request took effect: alice's next SMS passcodes start with 1,
            // which 1000001 does.
            Assert.Equal('1', device.expectedSmsPasscodeStartingNumber);
            Assert.True(client.Authenticate(User("alice"), AuthenticationMethod.Passcode, ClientIpSource.None, null, "1000001", null, null).allow);
            // Reusing the same passcode must be refused, since one login spends it.
            Assert.False(client.Authenticate(User("alice"), AuthenticationMethod.Passcode, ClientIpSource.None, null, "1000001", null, null).allow);

            var failure = Assert.Throws<ValnovanMethodFailedException>(() => client.RequestSmsPasscodes(User("bob"), ClientIpSource.None, "DPBOB000000000000001"));
            Assert.Equal(40002UL, failure.methodErrorCode);
        }
    }

    // One call per factor, each user answering as the stand-in's data says.
    [Theory]
    [InlineData("alice", AuthenticationMethod.Push, "DPALICE0000000000001", null, true, AuthenticationStatus.Allow)]
    [InlineData("frank", AuthenticationMethod.Phone, "DPFRANK0000000000001", null, true, AuthenticationStatus.Allow)]
    [InlineData("bob", AuthenticationMethod.Passcode, null, "111111", false, AuthenticationStatus.Deny)]
    [InlineData("dave", AuthenticationMethod.Auto, null, null, false, AuthenticationStatus.Deny)]
    public void AuthenticateAtOnce(string user, AuthenticationMethod factor, string device, string passcode, bool allow, AuthenticationStatus status)
    {
        using (var client = this.CreateClient())
        {
            // The same push parameters go to every row. The non-push factors are expected to
            // ignore them.
            var result = client.Authenticate(User(user), factor, ClientIpSource.Automatic, device, passcode, new PushParameters { displayUserActionVerb = "Login" }, null);
            Assert.Equal(allow, result.allow);
            Assert.Equal(status, result.statusType);
            // A one-call Authenticate must return a finished result. serviceTrustToken is present
            // exactly when allowed, and there is no SAML response, because the issuer argument is
            // null.
            Assert.False(result.inProgress);
            Assert.False(result.setByRemotingFailurePolicy);
            Assert.Equal(allow, result.serviceTrustToken != null);
            Assert.Null(result.samlResponse);
        }
    }

    // With an issuer, an allowed authentication carries a SAML response whose assertion names the user and the issuer.
    [Fact]
    public void AuthenticateWithIssuerReturnsSamlResponse()
    {
        using (var client = this.CreateClient())
        {
            // The last argument is the issuer. 654321 is a passcode the fixture accepts for bob,
            // unlike 111111 in AuthenticateAtOnce.
            var result = client.Authenticate(User("bob"), AuthenticationMethod.Passcode, ClientIpSource.None, null, "654321", null, "urn:epic:test");
            Assert.True(result.allow);
            string saml = Encoding.UTF8.GetString(Convert.FromBase64String(result.samlResponse));
            // The response is base64-encoded XML. Only the single SAML 2.0 Assertion element is
            // checked, so names found elsewhere in the response would not satisfy the Contains
            // checks.
            var assertion = System.Xml.Linq.XDocument.Parse(saml).Descendants(System.Xml.Linq.XName.Get("Assertion", "urn:oasis:names:tc:SAML:2.0:assertion")).Single();
            Assert.Contains(">bob<", assertion.ToString());
            Assert.Contains(">urn:epic:test<", assertion.ToString());
        }
    }

    // Started, then polled until done: a push that is approved, a call that is denied.
    [Theory]
    [InlineData("alice", AuthenticationMethod.Push, "DPALICE0000000000001", AuthenticationStatus.Pushed, true, AuthenticationStatus.Allow)]
    [InlineData("dave", AuthenticationMethod.Phone, "DPDAVE00000000000001", AuthenticationStatus.Calling, false, AuthenticationStatus.Deny)]
    public void AuthenticateInSteps(string user, AuthenticationMethod factor, string device, AuthenticationStatus first, bool allow, AuthenticationStatus last)
    {
        using (var client = this.CreateClient())
        {
            // Authenticate_Start returns a transaction id at once; the outcome comes only from
            // polling it.
            string transaction = client.Authenticate_Start(User(user), factor, ClientIpSource.None, device, null, null, null);
            Assert.False(string.IsNullOrEmpty(transaction));
            var seen = new List<AuthenticateResult>();
            do
            {
                // Each call waits for the next status change, so the list records the sequence of
                // statuses. The cap of 30 polls ends a loop that never finishes instead of hanging
                // the run.
                seen.Add(client.Authenticate_WaitForStatusChange(transaction));
            }
            while (seen.Last().inProgress && seen.Count < 30);

            // The first poll must already show the factor's in-progress status: Pushed for a push,
            // Calling for a phone call.
            Assert.Equal(first, seen[0].statusType);
            Assert.True(seen[0].inProgress);
            Assert.Equal(allow, seen.Last().allow);
            Assert.Equal(last, seen.Last().statusType);
            Assert.False(seen.Last().inProgress);
        }
    }

    // The NoThrow forms give the result, or the error instead of throwing it.
    [Fact]
    public void NoThrowFormsReturnResultOrError()
    {
        using (var client = this.CreateClient())
        {
            // The NoThrow result bundles succeeded, cancelled, error and result. On success,
            // result holds what the plain form would return.
            var licensed = client.IsServiceLicensedNoThrow();
            Assert.True(licensed.succeeded);
            Assert.True(licensed.result);
        }

        using (var client = this.CreateClient(sKey: "WrongSecretKey"))
        {
            var licensed = client.IsServiceLicensedNoThrow();
            Assert.False(licensed.succeeded);
            Assert.False(licensed.cancelled);
            Assert.IsType<ValnovanMethodFailedException>(licensed.error);
            // The same failing client keeps answering, and each NoThrow result carries its own
            // error and a null result.
            var capabilities = client.GetAuthenticationCapabilitiesNoThrow(User("alice"), ClientIpSource.None, null);
            Assert.IsType<ValnovanMethodFailedException>(capabilities.error);
            Assert.Null(capabilities.result);
        }
    }

    // Cancel stops a call that waits on a push nobody answers; the NoThrow form says cancelled.
    [Fact]
    public void CancelStopsACall()
    {
        using (var client = this.CreateClient())
        {
            Assert.True(client.IsServiceAvailable());
            var started = DateTime.UtcNow;
            // Cancel runs on a timer thread 1.5 seconds in, while this thread is blocked in the
            // push call.
            var canceller = new Timer(_ => client.Cancel(), null, 1500, Timeout.Infinite);
            var result = client.AuthenticateNoThrow(User("erin"), AuthenticationMethod.Push, ClientIpSource.None, "DPERIN00000000000001", null, null, null);
            canceller.Dispose();
            Assert.True(result.cancelled);
            Assert.Null(result.error);
            Assert.Null(result.result);
            Assert.False(result.succeeded);
            // The ten-second bound shows that cancel ended the call rather than some later
            // timeout.
            Assert.InRange(DateTime.UtcNow - started, TimeSpan.Zero, TimeSpan.FromSeconds(10));
        }
    }

    // A call that outlasts the total timeout ends as a timed-out denial, not by the failure policy.
    [Fact]
    public void TimeoutEndsInTimedOutDenial()
    {
        // The total timeout is lowered for this client only. erin's push is never answered, so the
        // call runs into it.
        using (var client = this.CreateClient(configuration => configuration.totalTimeout = 3000))
        {
            var result = client.Authenticate(User("erin"), AuthenticationMethod.Push, ClientIpSource.None, "DPERIN00000000000001", null, null, null);
            Assert.False(result.allow);
            Assert.Equal(AuthenticationStatus.Timeout, result.statusType);
            // The timeout is kept as a TimeoutException, and setByRemotingFailurePolicy stays
            // false. This differs from the unreachable case below, where the policy sets the
            // result.
            Assert.IsType<TimeoutException>(result.failureException);
            Assert.False(result.setByRemotingFailurePolicy);
        }
    }

    // Nothing listens on the port: the failure policy decides, fail open allowing and fail secure denying.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UnreachableServiceFollowsFailurePolicy(bool failOpen)
    {
        // A port where nothing listens, so every call fails to connect.
        int closedPort = ServiceFixture.ClosedPort();
        using (var client = this.CreateClient(configuration =>
        {
            configuration.connectViaPort = closedPort;
            // FailOpen and FailSecure come from the static import of Authentication.
            configuration.failPolicy = failOpen ? FailOpen : FailSecure;
        }))
        {
            // An unreachable service makes IsServiceAvailable answer false rather than throw.
            Assert.False(client.IsServiceAvailable());
            var result = client.Authenticate(User("alice"), AuthenticationMethod.Push, ClientIpSource.None, "DPALICE0000000000001", null, null, null);
            Assert.Equal(failOpen, result.allow);
            Assert.Equal(failOpen ? AuthenticationStatus.Allow : AuthenticationStatus.Deny, result.statusType);
            Assert.True(result.setByRemotingFailurePolicy);
            // The connection failure is kept as a WebException beside the result the policy chose.
            Assert.IsType<WebException>(result.failureException);
        }
    }

    // A call made on a UI thread, whose context runs nothing while the thread waits for the answer, completes all the same.
    [Fact]
    public void CallOnAWaitingUiThreadCompletes()
    {
        using (var own = new ServiceFixture()) // a port not yet connected to: the call opens the connection
        using (var client = new Client())
        {
            var configuration = own.CreateConfiguration();
            configuration.totalTimeout = 5000;
            client.Initialize(configuration);
            // The test's own context is saved so the finally can restore it even when the
            // assertion fails. Otherwise later code on this thread would run under a context that
            // drops posts.
            var testContext = SynchronizationContext.Current;
            // Current for this thread only. Anything the library posts to it is dropped, so the
            // call can complete only if it never needs to resume on the captured context.
            SynchronizationContext.SetSynchronizationContext(new WaitingUiThreadContext());
            try
            {
                Assert.True(client.IsServiceAvailable());
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(testContext);
            }
        }
    }

    private sealed class WaitingUiThreadContext : SynchronizationContext
    {
        /// <summary>
        /// Discards the callback, so posted work never runs. Send is not overridden and keeps the
        /// base behaviour of running the callback at once.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
        }
    }

    // An empty username is refused before any call, by each method that takes one.
    [Fact]
    public void EmptyUsernameIsRefused()
    {
        // FailSecure is set so the Authenticate result below must be a denial.
        using (var client = this.CreateClient(configuration => configuration.failPolicy = FailSecure))
        {
            // These methods throw an ArgumentException or a subclass of it, hence ThrowsAny.
            // Authenticate instead returns the exception in failureException.
            Assert.ThrowsAny<ArgumentException>(() => client.EnrollUser("", TimeSpan.Zero));
            Assert.ThrowsAny<ArgumentException>(() => client.GetAuthenticationCapabilities(User(""), ClientIpSource.None, null));
            Assert.ThrowsAny<ArgumentException>(() => client.RequestSmsPasscodes(User(""), ClientIpSource.None, "DPALICE0000000000001"));
            Assert.ThrowsAny<ArgumentException>(() => client.Authenticate_Start(User(""), AuthenticationMethod.Push, ClientIpSource.None, "DPALICE0000000000001", null, null, null));
            var result = client.Authenticate(User(""), AuthenticationMethod.Push, ClientIpSource.None, "DPALICE0000000000001", null, null, null);
            Assert.False(result.allow);
            Assert.IsAssignableFrom<ArgumentException>(result.failureException);
        }
    }

    // The username sent to the service, by valnovanUserNameFormat (domain translation returns its input here: no AD).
    [Theory]
    [InlineData(ClientBaseConfiguration.ValnovanUsernameFormat.UsernameOnly, ClientBaseConfiguration.ValnovanUsernameDomainNameType.None, "CORP\\alice", null, "alice")]
    [InlineData(ClientBaseConfiguration.ValnovanUsernameFormat.SAM, ClientBaseConfiguration.ValnovanUsernameDomainNameType.NetBIOS, "alice", "CORP", "CORP\\alice")]
    [InlineData(ClientBaseConfiguration.ValnovanUsernameFormat.UPN, ClientBaseConfiguration.ValnovanUsernameDomainNameType.DNS, "CORP\\alice", null, "alice@CORP")]
    [InlineData(ClientBaseConfiguration.ValnovanUsernameFormat.SAM, ClientBaseConfiguration.ValnovanUsernameDomainNameType.None, "alice", "", "alice")]
    public void GetValnovanUsername(ClientBaseConfiguration.ValnovanUsernameFormat format, ClientBaseConfiguration.ValnovanUsernameDomainNameType domainType, string user, string domain, string expected)
    {
        using (var client = this.CreateClient(configuration =>
        {
            configuration.valnovanUserNameFormat = format;
            configuration.valnovanDomainNameType = domainType;
            // With missing-domain translation off, a null or empty domain stays empty instead of
            // becoming the computer's domain, and the rows rely on that.
            configuration.valnovanTranslateMissingDomainToComputerDomain = false;
        }))
        {
            // UsernameOnly drops the CORP prefix, and SAM with NetBIOS joins CORP and alice as
            // CORP\alice. UPN with DNS turns CORP\alice into alice@CORP. SAM with an empty domain
            // leaves alice bare.
            Assert.Equal(expected, client.GetValnovanUsername(user, domain));
        }
    }
}
