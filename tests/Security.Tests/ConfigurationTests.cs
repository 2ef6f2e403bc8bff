/*
 * Checks that the configuration classes and the communication failure policy keep their values
 * when saved to and read from the registry, and that the policy decides each kind of failure by
 * its flags. Each test works under its own registry key below HKCU. Values and Filled walk the
 * members marked for the registry serializer, so round trips can be compared member by member
 * without listing them. Some tests write raw registry values as an administrator would, then read
 * them through the serializer. HttpFailure and the logger test also use a local HTTP listener and
 * the file system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Valnovan;
using Xunit;
using static Valnovan.Authentication;
using Action = Valnovan.Authentication.AuthenticationFailureAction;
using FailPoint = Valnovan.Authentication.CommunicationFailurePolicy_ByType.FailPoint;
using Reg = ValnovanUtil.Serialization.Registry;
using Gui = Valnovan.Gui;

/// <summary>
/// The failure policy and the configuration classes of the three parts, saved to and read from the registry.
/// </summary>
public class ConfigurationTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format gives each test class instance its own key. xUnit creates a new
    /// instance for every test, so tests never see each other's values, and Dispose removes the
    /// whole tree.
    /// </summary>
    private readonly string root = @"HKCU\SOFTWARE\ValnovanTests\Configuration" + Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        ValnovanUtil.DeleteRegistryKey(this.root);
    }

    private static CommunicationFailurePolicy_ByType Custom()
    {
        // Differs from both standard policies and sets all four flag sets, so a round trip shows
        // that each set survives. The first set is the one saved under PreauthFailOpen, as
        // CustomPolicyIsSavedAsSeparateFlagValues checks.
        return new CommunicationFailurePolicy_ByType(FailPoint.Connect | FailPoint.Timeout, FailPoint.ServerError, FailPoint.DnsResolution, FailPoint.Method | FailPoint.Uncategorized);
    }

    /// <summary>
    /// The members the registry serializer stores, with their values.
    /// </summary>
    private static Dictionary<string, object> Values(object configuration)
    {
        var values = new Dictionary<string, object>();
        // Walks from the runtime type up to object with DeclaredOnly, so each level's members are
        // seen once. When a derived type hides a member of the same name, ContainsKey keeps the
        // most derived one.
        for (var type = configuration.GetType(); type != typeof(object); type = type.BaseType)
        {
            foreach (var member in type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (member.IsDefined(typeof(Reg.DataMemberBaseAttribute), false) && !values.ContainsKey(member.Name))
                {
                    // Only properties and fields are expected to carry the attribute; any other
                    // member kind would fail the FieldInfo cast.
                    values[member.Name] = (member is PropertyInfo) ? ((PropertyInfo)member).GetValue(configuration) : ((FieldInfo)member).GetValue(configuration);
                }
            }
        }
        return values;
    }

    /// <summary>
    /// Gives each stored member of a configuration a value other than its default.
    /// </summary>
    private static T Filled<T>() where T : Gui.Configuration, new()
    {
        // done.Add inside the filter is true only the first time a name is seen, so the most
        // derived member wins, as in Values.
        var configuration = new T();
        var done = new HashSet<string>();
        for (var type = typeof(T); type != typeof(object); type = type.BaseType)
        {
            foreach (var member in type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => m.IsDefined(typeof(Reg.DataMemberBaseAttribute), false) && done.Add(m.Name)))
            {
                var property = member as PropertyInfo;
                var field = member as FieldInfo;
                var memberType = (property != null) ? property.PropertyType : field.FieldType;
                var value = (property != null) ? property.GetValue(configuration) : field.GetValue(configuration);
                // Each kind gets a value that differs from its current one. A bool flips. An enum
                // takes its first declared value that is not the current one, so an enum with a
                // single value throws. A TimeSpan gains three minutes. A string becomes its member
                // name plus " value", so host becomes "host value", which
                // CloneCopiesAndReadOnlyRefusesChanges relies on. Any other type goes through
                // Int64, so an int of 0 becomes 7. A member of an unlisted, non-numeric type would
                // throw there.
                object other =
                    (memberType == typeof(string)) ? member.Name + " value" :
                    (memberType == typeof(bool)) ? !(bool)value :
                    memberType.IsEnum ? Enum.GetValues(memberType).Cast<object>().First(v => !v.Equals(value)) :
                    (memberType == typeof(TimeSpan)) ? ((TimeSpan)value + TimeSpan.FromMinutes(3)) :
                    (memberType == typeof(Uri)) ? new Uri("https://example.test/" + member.Name) :
                    (memberType == typeof(CommunicationFailurePolicy)) ? Custom() :
                    Convert.ChangeType(Convert.ToInt64(value) + 7, memberType);
                if (property != null)
                {
                    // GetSetMethod(true) also finds a private setter. A property with no setter at
                    // all would give null and fail here.
                    property.GetSetMethod(true).Invoke(configuration, new[] { other });
                }
                else
                {
                    field.SetValue(configuration, other);
                }
            }
        }
        return configuration;
    }

    private static void AssertSameValues(object expected, object actual)
    {
        var actualValues = Values(actual);
        foreach (var expectedValue in Values(expected))
        {
            // Uses object.Equals, so reference-typed members such as the failure policy need value
            // equality to pass. Both objects share a type, so every key exists in both
            // dictionaries.
            Assert.True(object.Equals(expectedValue.Value, actualValues[expectedValue.Key]), expectedValue.Key + ": " + expectedValue.Value + " read back as " + actualValues[expectedValue.Key]);
        }
    }

    private static void AssertNotSameValues(object expected, object actual)
    {
        var actualValues = Values(actual);
        // Passes when at least one stored member differs from the defaults. This shows a value
        // written to the registry was actually read in.
        Assert.Contains(Values(expected), value => !object.Equals(value.Value, actualValues[value.Key]));
    }

    private static RegistryKey Open(string path)
    {
        // Strips the "HKCU\" prefix and opens the rest under the current user. CreateSubKey
        // creates missing keys and opens them writable. The caller disposes the key.
        return Registry.CurrentUser.CreateSubKey(path.Substring(@"HKCU\".Length));
    }

    [Fact]
    public void FailurePolicyDecidesAndIsSavedInTheConfiguration()
    {
        var failure = new WebException("down", WebExceptionStatus.ConnectFailure);
        // FailOpen both passes the capability check and permits the logon for a connect failure,
        // while FailSecure refuses both.
        Assert.True(FailOpen.GetCapabilitiesFailureAuthenticationResult(failure, "localhost", true));
        Assert.Equal(Action.Permit, FailOpen.AuthenticationFailureAuthenticationResult(failure, "localhost", true));
        Assert.False(FailSecure.GetCapabilitiesFailureAuthenticationResult(failure, "localhost", true));
        Assert.Equal(Action.Deny, FailSecure.AuthenticationFailureAuthenticationResult(failure, "localhost", true));

        foreach (var policy in new[] { FailSecure, FailOpen, Custom() })
        {
            var configuration = new Gui.Configuration { failPolicy = policy };
            Reg.SerializeObject(configuration, this.root);
            var read = Reg.DeserializeObject<Gui.Configuration>(this.root);
            Assert.Equal(policy, read.failPolicy);
            // Besides comparing equal, the policy read back must decide the same failure the same
            // way as the one saved.
            Assert.Equal(policy.GetCapabilitiesFailureAuthenticationResult(failure, null, true), read.failPolicy.GetCapabilitiesFailureAuthenticationResult(failure, null, true));
            Assert.Equal(policy.AuthenticationFailureAuthenticationResult(failure, null, true), read.failPolicy.AuthenticationFailureAuthenticationResult(failure, null, true));
        }
    }

    private T ReadBack<T>(T configuration) where T : Gui.Configuration, new()
    {
        // A subkey named after the type keeps each configuration type's values apart under the
        // test's root.
        string key = this.root + @"\" + typeof(T).FullName;
        Reg.SerializeObject(configuration, key);
        return Reg.DeserializeObject<T>(key);
    }

    [Fact]
    public void ConfigurationOfEachPartReadsBackEqual()
    {
        // An exception from either type's own UnitTest method fails this test before the round
        // trips run.
        Gui.Configuration.UnitTest();
        Valnovan.WindowsLogon.Configuration.UnitTest();

        var gui = Filled<Gui.Configuration>();
        AssertSameValues(gui, this.ReadBack(gui));
        var logon = Filled<Valnovan.WindowsLogon.Configuration>();
        AssertSameValues(logon, this.ReadBack(logon));

        // The Epic device's configuration fixes two values up when read.
        var epic = Filled<MileZo.Configuration>();
        var epicRead = this.ReadBack(epic);
        // The read copy holds the FailSecure singleton itself, not just an equal policy. The
        // expected object is then given the two fixed-up values so the remaining members can be
        // compared.
        Assert.Same(FailSecure, epicRead.failPolicy);
        Assert.False(epicRead.permitRememberAuthentication);
        epic.failPolicy = FailSecure;
        epic.permitRememberAuthentication = false;
        AssertSameValues(epic, epicRead);
    }

    [Fact]
    public void AgentStringNamesTheAgentClientAndOs()
    {
        // The test expects the given name, then "/Client ", followed by Integration and OS parts.
        var agent = ClientBaseConfiguration.CreateAgentStringProductVersion("ValnovanCredProv");
        Assert.StartsWith("ValnovanCredProv/Client ", agent);
        Assert.Contains(" Integration ", agent);
        Assert.Contains(" OS ", agent);
    }

    // Each kind of value as an administrator writes it on Windows: read into the configuration, then written back the same.
    [Theory]
    [InlineData("GuiErrorPostfix", RegistryValueKind.String, "Call the help desk.")]
    [InlineData("GuiTopmost", RegistryValueKind.DWord, 1)]
    [InlineData("connectViaPort", RegistryValueKind.DWord, 8443)]
    [InlineData("GuiDisplayMode", RegistryValueKind.DWord, 1)]
    [InlineData("ValnovanTimeUpdateInterval", RegistryValueKind.DWord, 90000)]
    [InlineData("GuiCustomHelpUrl", RegistryValueKind.String, "https://help.example/valnovan")]
    [InlineData("FailOpen", RegistryValueKind.DWord, 0)]
    public void EachValueKindReadsAndWritesAsOnWindows(string valueName, RegistryValueKind kind, object data)
    {
        // The value goes into a separate Admin key, and the configuration is saved back into a
        // separate Saved key. This keeps the value written and the value produced apart.
        using (var key = Open(this.root + @"\Admin"))
        {
            key.SetValue(valueName, data, kind);
        }
        var read = Reg.DeserializeObject<Gui.Configuration>(this.root + @"\Admin");
        AssertNotSameValues(new Gui.Configuration(), read);
        Reg.SerializeObject(read, this.root + @"\Saved");
        using (var key = Open(this.root + @"\Saved"))
        {
            // The kind must survive the round trip, so a DWord is not rewritten as a string.
            // GetValue returns a DWord as a boxed int, so 8443 equals the InlineData int 8443.
            Assert.Equal(kind, key.GetValueKind(valueName));
            Assert.Equal(data, key.GetValue(valueName));
        }
    }

    [Fact]
    public void MissingKeyGivesTheDefaults()
    {
        Valnovan.WindowsLogon.Configuration config;
        var errors = new List<string>();
        // Reading a key that does not exist reports success with no errors. The null third
        // argument means there is no existing configuration to read over.
        Assert.True(Reg.DeserializeObjectNoThrow(this.root + @"\Missing", out config, null, (e, context) => errors.Add(context)));
        Assert.Empty(errors);
        AssertSameValues(new Valnovan.WindowsLogon.Configuration(), config);
        string missing;
        // The defaults have no host, so IsValid fails and names Host first.
        Assert.False(config.IsValid(out missing));
        Assert.Equal("Host", missing);
    }

    // As LogonGui reads HKLM64\...\ValnovanCredProv then its Policies key, on keys of this test's own.
    [Fact]
    public void PolicyKeyOverridesTheMachineKey()
    {
        string machineKey = this.root + @"\Machine", policyKey = this.root + @"\Policies";
        // Every member the policy key touches has a machine value, so the asserts below can tell
        // an override from a kept value.
        var machine = new Valnovan.WindowsLogon.Configuration { host = "machine.example", iKey = "MACHINEIKEY", sKey = "machine secret", autoPush = true, rdpOnly = true, useNewGuiOnOldWindowsClient = true, failPolicy = Custom() };
        Reg.SerializeObject(machine, machineKey);
        using (var key = Open(policyKey))
        {
            key.SetValue("Host", "policy.example");
            // AutoPush 0 overrides the machine's true. GuiDisplayMode is given a string the reader
            // cannot use. GuiUseCompatibleGuiOnOldWindowsClient 1 turns
            // useNewGuiOnOldWindowsClient off.
            key.SetValue("AutoPush", 0, RegistryValueKind.DWord);
            key.SetValue("GuiDisplayMode", "sometimes");
            key.SetValue("GuiUseCompatibleGuiOnOldWindowsClient", 1, RegistryValueKind.DWord);
            using (var deny = key.CreateSubKey("FailClosed"))
            {
                // A FailClosed subkey value adds a single flag to a deny set without rewriting the
                // rest of the policy.
                deny.SetValue("Timeout", 1, RegistryValueKind.DWord);
            }
        }

        Valnovan.WindowsLogon.Configuration config;
        var errors = new List<string>();
        Assert.True(Reg.DeserializeObjectNoThrow(machineKey, out config, null, (e, context) => errors.Add(context)));
        // The policy key is read over the machine result. It returns false because one value
        // failed, yet the values that parsed are still applied.
        Assert.False(Reg.DeserializeObjectNoThrow(policyKey, out config, config, (e, context) => errors.Add(context)));

        // Exactly one error is reported, and its context names the bad value.
        Assert.Contains("GuiDisplayMode", Assert.Single(errors));
        Assert.Equal("policy.example", config.host);
        // Values absent from the policy key keep their machine settings.
        Assert.Equal("MACHINEIKEY", config.iKey);
        Assert.Equal("machine secret", config.sKey);
        Assert.False(config.autoPush);
        Assert.True(config.rdpOnly);
        Assert.False(config.useNewGuiOnOldWindowsClient);
        var expectedPolicy = Custom();
        // The machine's custom policy, with Timeout added to the authenticate deny set by the
        // FailClosed subkey.
        expectedPolicy.authenticateFailureAccessPolicyDeny |= FailPoint.Timeout;
        Assert.Equal(expectedPolicy, config.failPolicy);
        // Timeout is in the first, pre-auth permit set of Custom, but the added deny flag makes
        // authentication deny it.
        Assert.Equal(Action.Deny, config.failPolicy.AuthenticationFailureAuthenticationResult(new TimeoutException(), null, true));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SecretKeyIsReadProtectedOrPlain(bool protect)
    {
        // When protecting, the secret's UTF-8 bytes are encrypted and stored as Base64. Either
        // form must read back as the plain secret.
        var stored = protect ? Convert.ToBase64String(new ValnovanSecretProtection().Protect(Encoding.UTF8.GetBytes(ServiceFixture.SKey))) : ServiceFixture.SKey;
        using (var key = Open(this.root))
        {
            key.SetValue("Host", "localhost");
            key.SetValue("IKey", ServiceFixture.IKey);
            key.SetValue("SKey", stored);
        }
        var config = Reg.DeserializeObject<Valnovan.WindowsLogon.Configuration>(this.root);
        Assert.Equal(ServiceFixture.SKey, config.sKey);
        Assert.True(config.IsValid());
    }

    [Fact]
    public void IsValidNamesTheFirstMissingValue()
    {
        // Both types check the same three values in the same order: Host, IKey, SKey.
        foreach (var config in new Gui.Configuration[] { new Gui.Configuration(), new Valnovan.WindowsLogon.Configuration() })
        {
            string missing;
            Assert.False(config.IsValid(out missing));
            Assert.Equal("Host", missing);
            config.host = "localhost";
            Assert.False(config.IsValid(out missing));
            Assert.Equal("IKey", missing);
            config.iKey = ServiceFixture.IKey;
            // A secret of only white space counts as missing.
            config.sKey = " ";
            Assert.False(config.IsValid(out missing));
            Assert.Equal("SKey", missing);
            config.sKey = ServiceFixture.SKey;
            Assert.True(config.IsValid(out missing));
            // A valid configuration reports null for the missing name.
            Assert.Null(missing);
        }
    }

    [Fact]
    public void CloneCopiesAndReadOnlyRefusesChanges()
    {
        foreach (var config in new Gui.Configuration[] { Filled<Gui.Configuration>(), Filled<Valnovan.WindowsLogon.Configuration>(), Filled<MileZo.Configuration>() })
        {
            // Once read-only, setters throw, including the setter of the policy.
            config.readOnly = true;
            Assert.Throws<InvalidOperationException>(() => config.host = "other");
            Assert.Throws<InvalidOperationException>(() => config.failPolicy = FailSecure);
            var clone = (Gui.Configuration)config.Clone();
            Assert.IsType(config.GetType(), clone);
            Assert.True(clone.readOnly);
            AssertSameValues(config, clone);
            // The clone keeps the type, the read-only flag and all values, but gets its own policy
            // object rather than sharing it.
            Assert.NotSame(config.failPolicy, clone.failPolicy);

            // Reading over a read-only configuration gives a writable copy and leaves the original alone.
            Reg.SerializeObject(new Gui.Configuration { host = "read.example" }, this.root);
            Gui.Configuration read;
            // The read-only config is passed as the base to read over.
            Reg.DeserializeObjectNoThrow(this.root, out read, config, null);
            Assert.False(read.readOnly);
            Assert.Equal("read.example", read.host);
            // "host value" is the string Filled gave the original.
            Assert.Equal("host value", config.host);
        }
    }

    [Fact]
    public void PoliciesCompareByTheirFlags()
    {
        // Constructing a policy from a DefaultPolicy value gives one equal to the matching
        // singleton.
        Assert.Equal(FailOpen, new CommunicationFailurePolicy_ByType(CommunicationFailurePolicy_ByType.DefaultPolicy.Open));
        Assert.Equal(FailSecure, new CommunicationFailurePolicy_ByType(CommunicationFailurePolicy_ByType.DefaultPolicy.Secure));
        Assert.NotEqual(FailOpen, FailSecure);
        Assert.Equal(Custom(), Custom().Clone());
        Assert.NotEqual(Custom(), FailOpen);
        Assert.NotEqual(Custom(), FailSecure);
        // All flags set is Any; the undefined bits of Any do not count.
        var allFlags = CommunicationFailurePolicy_ByType.FailPoint_AllExceptTimeout | FailPoint.Timeout;
        // Permitting every flag in both stages and denying none equals FailOpen.
        Assert.Equal(FailOpen, new CommunicationFailurePolicy_ByType(allFlags, FailPoint.None, allFlags, FailPoint.None));
        // Comparing with an object of another type returns false instead of throwing.
        Assert.False(FailOpen.Equals("FailOpen"));
        // No exception: never allowed, whatever the policy.
        Assert.False(FailOpen.GetCapabilitiesFailureAuthenticationResult(null, null, true));
        Assert.Equal(Action.Deny, FailOpen.AuthenticationFailureAuthenticationResult(null, null, true));
    }

    [Fact]
    public void CustomPolicyIsSavedAsSeparateFlagValues()
    {
        var policy = Custom();
        // The test expects null from a successful save, here given a path and no open key.
        Assert.Null(policy.SaveToRegistry(null, this.root));
        using (var key = Open(this.root))
        {
            // A custom policy writes no single FailOpen value. It writes one DWord per flag under
            // PreauthFailOpen: 1 when set and 0 when clear, including Any and None.
            Assert.Null(key.GetValue("FailOpen"));
            using (var permit = key.OpenSubKey("PreauthFailOpen"))
            {
                Assert.Equal(1, permit.GetValue("Connect"));
                Assert.Equal(1, permit.GetValue("Timeout"));
                Assert.Equal(0, permit.GetValue("Transfer"));
                Assert.Equal(0, permit.GetValue("Any"));
                Assert.Equal(0, permit.GetValue("None"));
            }
            // FailOpen is passed as the fallback, yet the stored custom flags win.
            var read = new CommunicationFailurePolicy_ByType().ReadFromRegistry(key, (CommunicationFailurePolicy_ByType)FailOpen);
            Assert.Equal(policy, read);
            Assert.NotEqual(FailOpen, read);
        }

        // The standard policies are one value, and read back as the singletons.
        foreach (var standard in new[] { FailOpen, FailSecure })
        {
            using (var key = Open(this.root))
            {
                // This time an open key is passed along with the path.
                Assert.Null(standard.SaveToRegistry(key, this.root));
            }
            using (var key = Open(this.root))
            {
                // A standard policy is stored as one FailOpen value, 1 for FailOpen and 0 for
                // FailSecure, and reads back as the same singleton instance.
                Assert.Equal(standard == FailOpen ? 1 : 0, key.GetValue("FailOpen"));
                Assert.Same(standard, new CommunicationFailurePolicy_ByType().ReadFromRegistry(key, (CommunicationFailurePolicy_ByType)FailOpen));
            }
        }
    }

    // Each row takes another branch of the failure point classification.
    [Theory]
    [InlineData("ArgumentNullException", FailPoint.Arguments)]
    [InlineData("SerializationException", FailPoint.Marshalling)]
    [InlineData("TimeoutException", FailPoint.Timeout)]
    [InlineData("ValnovanMethodFailedException", FailPoint.Method)]
    [InlineData("NameResolutionFailure", FailPoint.DnsResolution)]
    [InlineData("ConnectFailure", FailPoint.Connect)]
    [InlineData("TrustFailure", FailPoint.SecureChannel)]
    [InlineData("ReceiveFailure", FailPoint.Transfer)]
    [InlineData("401", FailPoint.NonServerError)]
    [InlineData("500", FailPoint.ServerError)]
    [InlineData("UnknownError", FailPoint.UncategorizedNetwork)]
    [InlineData("SocketException", FailPoint.UncategorizedNetwork)]
    [InlineData("InvalidOperationException", FailPoint.Uncategorized)]
    public void EachFailurePointIsDecidedByItsFlags(string failure, FailPoint point)
    {
        // Names of exception types build that exception, and numbers get a real HTTP error
        // response from HttpFailure. Any other name is parsed as a WebExceptionStatus, so
        // "ConnectFailure" becomes a WebException with that status. A name that is not a status
        // would make Enum.Parse throw.
        Exception exception =
            (failure == "ArgumentNullException") ? new ArgumentNullException("x") :
            (failure == "SerializationException") ? new System.Runtime.Serialization.SerializationException() :
            (failure == "TimeoutException") ? new TimeoutException() :
            (failure == "ValnovanMethodFailedException") ? new ValnovanMethodFailedException(40002, "Invalid request parameters", null, new Uri("https://localhost/auth/v2/auth")) :
            (failure == "SocketException") ? new SocketException(10061) :
            (failure == "InvalidOperationException") ? new InvalidOperationException() :
            char.IsDigit(failure[0]) ? HttpFailure(int.Parse(failure)) :
            (Exception)new WebException(failure, (WebExceptionStatus)Enum.Parse(typeof(WebExceptionStatus), failure));

        // Three policies each isolate the point: one permits only it, one permits everything but
        // it, and one permits everything but denies it, in both stages.
        var onlyThis = new CommunicationFailurePolicy_ByType(point, FailPoint.None, point, FailPoint.None);
        var allButThis = new CommunicationFailurePolicy_ByType(FailPoint.Any & ~point, FailPoint.None, FailPoint.Any & ~point, FailPoint.None);
        var permitAllDenyThis = new CommunicationFailurePolicy_ByType(FailPoint.Any, point, FailPoint.Any, point);

        Assert.True(onlyThis.GetCapabilitiesFailureAuthenticationResult(exception, "localhost", true));
        Assert.Equal(Action.Permit, onlyThis.AuthenticationFailureAuthenticationResult(exception, "localhost", true));
        // A point that is neither permitted nor denied fails the capability check and keeps trying
        // rather than denying.
        Assert.False(allButThis.GetCapabilitiesFailureAuthenticationResult(exception, "localhost", true));
        Assert.Equal(Action.KeepTrying, allButThis.AuthenticationFailureAuthenticationResult(exception, "localhost", true));
        Assert.False(permitAllDenyThis.GetCapabilitiesFailureAuthenticationResult(exception, "localhost", true));
        // A deny flag wins over a permit set that includes every point.
        Assert.Equal(Action.Deny, permitAllDenyThis.AuthenticationFailureAuthenticationResult(exception, "localhost", true));
        // The standard policies decide every point alike.
        Assert.True(FailOpen.GetCapabilitiesFailureAuthenticationResult(exception, "localhost", true));
        Assert.Equal(Action.Permit, FailOpen.AuthenticationFailureAuthenticationResult(exception, "localhost", true));
        Assert.False(FailSecure.GetCapabilitiesFailureAuthenticationResult(exception, "localhost", true));
        Assert.Equal(Action.Deny, FailSecure.AuthenticationFailureAuthenticationResult(exception, "localhost", true));
    }

    /// <summary>
    /// The WebException of a request answered with an HTTP status.
    /// </summary>
    private static WebException HttpFailure(int status)
    {
        // Port 0 lets the system pick a free port. The listener is stopped so HttpListener can
        // take the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using (var http = new HttpListener())
        {
            http.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            http.Start();
            // Answers the one request with the wanted status and closes the response.
            http.BeginGetContext(result =>
            {
                var context = http.EndGetContext(result);
                context.Response.StatusCode = status;
                context.Response.Close();
            }, null);
            // GetResponse throws a WebException for an error status. Assert.Throws returns it, and
            // the using block then stops the listener.
            return Assert.Throws<WebException>(() => WebRequest.Create(string.Format("http://127.0.0.1:{0}/auth/v2/check", port)).GetResponse());
        }
    }

    [Theory]
    [InlineData(ValnovanUtil.Logger.TargetDirectoryType.AppData, Environment.SpecialFolder.ApplicationData)]
    [InlineData(ValnovanUtil.Logger.TargetDirectoryType.LocalApplicationData, Environment.SpecialFolder.LocalApplicationData)]
    public void LoggerWritesWhereConfiguredOnlyWhenEnabled(ValnovanUtil.Logger.TargetDirectoryType target, Environment.SpecialFolder folder)
    {
        var subdirectory = "ValnovanTests" + Guid.NewGuid().ToString("N");
        var directory = Path.Combine(Environment.GetFolderPath(folder), subdirectory);
        var logger = new ValnovanUtil.Logger();
        try
        {
            // The test expects null from a successful Initialize. The log path is the special
            // folder, then the subdirectory, then the file name.
            Assert.Null(logger.Initialize(new ValnovanUtil.Logger.Configuration { targetDirectoryType = target, targetDirectoryAppDataSubdirectory = subdirectory, targetFileNodeName = "Test.log" }));
            Assert.Equal(Path.Combine(directory, "Test.log"), logger.resolvedLogFilePathname);
            logger.WriteLine("not written {0}");
            // Logging starts disabled, so writing creates no file.
            Assert.False(File.Exists(logger.resolvedLogFilePathname));
            logger.enableLogging = true;
            logger.WriteLine("written {0}");
            // Disposing closes the file before it is read. The finally block disposes again, so
            // the test expects a second Dispose not to throw.
            logger.Dispose();
            var text = File.ReadAllText(Path.Combine(directory, "Test.log"));
            Assert.Contains("written {0}", text);
            Assert.DoesNotContain("not written", text);
        }
        finally
        {
            logger.Dispose();
            if (Directory.Exists(directory))
            {
                // Deletes the directory recursively so the log file goes with it.
                Directory.Delete(directory, true);
            }
        }
    }
}
