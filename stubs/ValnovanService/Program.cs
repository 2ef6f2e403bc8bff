// Stand-in for the two-factor service that the Valnovan client library calls (auth API v2), for local runs and tests.
// It is not the real service: it computes every answer from the request and from its data file users.json (integration
// keys, users, devices, what each user's push or call does, passcodes; described at the top of that file). It checks
// each signed request with the integration's secret key (HMAC-SHA1 over date, method, host, path and the canonical
// parameters) and answers 401 FAIL when the signature does not match. It also serves the three browser-prompt endpoints
// that stubs/ValnovanUniversal calls (/oauth/v1/health_check, /oauth/v1/authorize, /oauth/v1/token).
//
// Usage: dotnet ValnovanService.dll --port N [--data users.json] [--clock-offset SECONDS]
// It listens on https://127.0.0.1:N only (port 0 picks a free one) with the certificate localhost.crt / localhost.key
// and prints "listening on https://localhost:N" when ready.

using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;

// Reads its options in name-value pairs, loads the data file, and serves HTTPS on the loopback
// address over HTTP/1.1, logging each request's method, path and status code after the endpoint
// has answered. Each endpoint built with Handle first reads the query or form parameters and, when
// signed, answers with the signature failure before its body runs; otherwise the body gets the
// matching integration. Service keeps enrollments, transactions, remembered-device tokens and
// authorization codes only in in-memory dictionaries, so none of them outlive the process. The
// --clock-offset seconds shift only the times it reports, not its own expiry checks.
var port = 0;
var dataPath = Path.Combine(AppContext.BaseDirectory, "users.json");
long clockOffset = 0;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": dataPath = args[i + 1]; break;
        case "--clock-offset": clockOffset = long.Parse(args[i + 1]); break;
        default: Console.Error.WriteLine("usage: ValnovanService --port N [--data FILE] [--clock-offset SECONDS]"); return 2;
    }
}

var service = new Service(Data.Load(dataPath), clockOffset);
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
{
    listen.Protocols = HttpProtocols.Http1;
    listen.UseHttps(X509Certificate2.CreateFromPemFile(
        Path.Combine(AppContext.BaseDirectory, "localhost.crt"), Path.Combine(AppContext.BaseDirectory, "localhost.key")));
}));
var app = builder.Build();

app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
});

// Runs an endpoint after reading its parameters and (when signed) checking the signature.
Delegate Handle(bool signed, Func<HttpContext, Integration?, Dictionary<string, string>, Task<IResult>> body) =>
    async Task<IResult> (HttpContext context) =>
    {
        var parameters = await Service.ReadParameters(context.Request);
        Integration? integration = null;
        if (signed)
        {
            var failure = service.CheckSignature(context.Request, parameters, out integration);
            if (failure != null)
            {
                return failure;
            }
        }

        return await body(context, integration, parameters);
    };

app.MapGet("/auth/v2/ping", Handle(false, (c, i, p) => Task.FromResult(Service.Ok(new { time = service.Now() }))));
app.MapGet("/auth/v2/check", Handle(true, (c, i, p) => Task.FromResult(Service.Ok(new { time = service.Now() }))));
app.MapGet("/auth/v2/logo", Handle(true, (c, i, p) => Task.FromResult(i!.Logo
    ? Results.Bytes(Convert.FromBase64String(Service.BlankPng), "image/png")
    : Service.Fail(404, 40401, "Resource not found", "logo"))));
app.MapPost("/auth/v2/enroll", Handle(true, (c, i, p) => Task.FromResult(service.Enroll(c.Request.Host.Value!, p))));
app.MapPost("/auth/v2/enroll_status", Handle(true, (c, i, p) => Task.FromResult(service.EnrollStatus(p))));
app.MapPost("/auth/v2/preauth", Handle(true, (c, i, p) => Task.FromResult(service.Preauth(c.Request.Host.Value!, i!, p))));
app.MapPost("/auth/v2/auth", Handle(true, (c, i, p) => service.Auth(c, i!, p)));
app.MapGet("/auth/v2/auth_status", Handle(true, (c, i, p) => service.AuthStatus(c, p)));
app.MapGet("/activate/{code}", (string code) => service.Activate(code));
app.MapGet("/portal/enroll", () => Results.Text("Enrollment portal of the service stand-in: nothing to do here."));
app.MapGet("/activate/{code}/barcode", () => Results.Bytes(Convert.FromBase64String(Service.BlankPng), "image/png"));
app.MapPost("/oauth/v1/health_check", Handle(true, (c, i, p) => Task.FromResult(Service.Ok(new { timestamp = service.Now() }))));
app.MapGet("/oauth/v1/authorize", Handle(false, (c, i, p) => Task.FromResult(service.Authorize(p))));
app.MapPost("/oauth/v1/token", Handle(true, (c, i, p) => Task.FromResult(service.Token(c.Request.Host.Value!, i!, p))));
app.MapFallback(() => Service.Fail(404, 40401, "Resource not found"));

await app.StartAsync();
var address = new Uri(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
    .Features.Get<IServerAddressesFeature>()!.Addresses.First());
Console.WriteLine($"listening on https://localhost:{address.Port}");
await app.WaitForShutdownAsync();
return 0;

/// <summary>An integration: the key pair a client signs with, and its settings (see users.json).</summary>
sealed class Integration
{
    public string Name { get; set; } = "";
    public string Ikey { get; set; } = "";
    public string Skey { get; set; } = "";
    public bool Logo { get; set; }
    public bool RememberDevices { get; set; }
    public string UnknownUsers { get; set; } = "enroll";
    public int DelayMs { get; set; } = 1000;
    public int TimeoutSecs { get; set; } = 50;
}

/// <summary>A device as preauth reports it.</summary>
sealed class DeviceData
{
    public string Device { get; set; } = "";
    public string Type { get; set; } = "phone";
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public string? Number { get; set; }
    public string[]? Capabilities { get; set; }

    public bool Can(string capability) => this.Capabilities?.Contains(capability) == true;
}

/// <summary>A user of the service, and the valid SMS passcodes last sent to them.</summary>
sealed class User
{
    public string Username { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Status { get; set; } = "active";
    public string Push { get; set; } = "approve";
    public string Phone { get; set; } = "approve";
    public string[] Passcodes { get; set; } = [];
    public string[] SmsPasscodes { get; set; } = [];
    public List<DeviceData> Devices { get; set; } = [];
    public List<string> SentSmsPasscodes { get; } = [];
}

/// <summary>The data file.</summary>
sealed class Data
{
    public List<Integration> Integrations { get; set; } = [];
    public List<User> Users { get; set; } = [];

    public static Data Load(string path) => JsonSerializer.Deserialize<Data>(File.ReadAllText(path), new JsonSerializerOptions
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    })!;
}

/// <summary>An enrollment made by POST /auth/v2/enroll, activated by a GET of its activation URL.</summary>
sealed record Enrollment(User User, string Code, DateTime Expires)
{
    public bool Activated { get; set; }
}

/// <summary>An authentication transaction; its state follows from the time since it started.</summary>
sealed class Transaction
{
    public required string Id { get; init; }
    public required User? User { get; init; }
    public required Integration Integration { get; init; }
    public required string Factor { get; init; }
    public required string Action { get; init; }
    public required DateTime Started { get; init; }
    public required string Host { get; init; }
    public string? Issuer { get; init; }
    public string? Number { get; init; }
    public object? Final { get; set; }
    public string? LastReported { get; set; }
}

/// <summary>The service's answers and its state.</summary>
sealed class Service(Data data, long clockOffset)
{
    public const string BlankPng = "iVBORw0KGgoAAAANSUhEUgAAAEAAAAAgCAIAAAAt/+nTAAAAM0lEQVR42u3PMQ0AAAwDoPo33WrYuQQckD4XAQEBAQEBAQEBAQEBAQEBAQEBAQEBAYGrAX6h6VrZbbgHAAAAAElFTkSuQmCC";
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    static readonly JsonSerializerOptions Out = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    readonly object sync = new();
    readonly List<User> users = data.Users;
    readonly List<Integration> integrations = data.Integrations;
    readonly ConcurrentDictionary<string, Enrollment> enrollments = new();
    readonly ConcurrentDictionary<string, Transaction> transactions = new();
    readonly ConcurrentDictionary<string, (string Ikey, User User)> trustedDevices = new();
    readonly ConcurrentDictionary<string, (string Ikey, User User, string RedirectUri, DateTime Expires)> codes = new();

    public long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + clockOffset;

    public static IResult Ok(object response) => Results.Json(new { stat = "OK", response }, Out);

    public static IResult Fail(int httpStatus, long code, string message, string? detail = null) =>
        Results.Json(new { stat = "FAIL", code, message, message_detail = detail }, Out, statusCode: httpStatus);

    static IResult BadParameter(string name) => Fail(400, 40002, "Invalid request parameters", name);

    static string NewId(string prefix, int length) => prefix + RandomNumberGenerator.GetString(Alphabet, length);

    /// <summary>Reads the query (GET) or the form body (POST).</summary>
    public static async Task<Dictionary<string, string>> ReadParameters(HttpRequest request)
    {
        var pairs = request.HasFormContentType ? (IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>>)await request.ReadFormAsync() : request.Query;
        return pairs.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
    }

    /// <summary>Checks the Authorization header against the canonical request; null when it is right.</summary>
    public IResult? CheckSignature(HttpRequest request, Dictionary<string, string> parameters, out Integration? integration)
    {
        integration = null;
        var date = request.Headers["X-Valnovan-Date"].ToString();
        if (date.Length == 0)
        {
            date = request.Headers.Date.ToString();
        }

        var header = request.Headers.Authorization.ToString();
        string[] credentials;
        try
        {
            credentials = header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
                ? Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2)
                : [];
        }
        catch (FormatException)
        {
            credentials = [];
        }

        if (credentials.Length != 2 || date.Length == 0)
        {
            return Fail(401, 40101, "Missing request credentials");
        }

        integration = this.integrations.FirstOrDefault(candidate => candidate.Ikey == credentials[0]);
        if (integration == null)
        {
            return Fail(401, 40101, "Invalid integration key in request credentials");
        }

        var canonical = string.Join("\n", date, request.Method.ToUpperInvariant(), request.Host.Host.ToLowerInvariant(),
            request.Path.Value, string.Join("&", parameters
                .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))
                .OrderBy(pair => pair, StringComparer.Ordinal)));
        var expected = Convert.ToHexStringLower(HMACSHA1.HashData(Encoding.UTF8.GetBytes(integration.Skey), Encoding.UTF8.GetBytes(canonical)));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(credentials[1])))
        {
            return Fail(401, 40103, "Invalid signature in request credentials");
        }

        return null;
    }

    /// <summary>The user named by user_id or username ("DOMAIN\name" and "name@domain" also match "name").</summary>
    User? FindUser(Dictionary<string, string> parameters)
    {
        lock (this.sync)
        {
            if (parameters.TryGetValue("user_id", out var id))
            {
                return this.users.FirstOrDefault(user => user.UserId == id);
            }

            var name = parameters.GetValueOrDefault("username") ?? "";
            var bare = name.Contains('\\') ? name[(name.IndexOf('\\') + 1)..] : name.Contains('@') ? name[..name.IndexOf('@')] : name;
            return this.users.FirstOrDefault(user => user.Username.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? this.users.FirstOrDefault(user => user.Username.Equals(bare, StringComparison.OrdinalIgnoreCase));
        }
    }

    public IResult Enroll(string host, Dictionary<string, string> parameters)
    {
        var seconds = parameters.TryGetValue("valid_secs", out var text) && double.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 86400;
        var user = new User { UserId = NewId("DU", 18), Status = "pending" };
        lock (this.sync)
        {
            user.Username = parameters.GetValueOrDefault("username") ?? "user-" + RandomNumberGenerator.GetHexString(8, true);
            if (this.users.Any(existing => existing.Username.Equals(user.Username, StringComparison.OrdinalIgnoreCase)))
            {
                return BadParameter("username");
            }

            this.users.Add(user);
        }

        var enrollment = new Enrollment(user, NewId("", 20), DateTime.UtcNow.AddSeconds(seconds));
        this.enrollments[enrollment.Code] = enrollment;
        return Ok(new
        {
            activation_barcode = $"https://{host}/activate/{enrollment.Code}/barcode",
            activation_code = $"https://{host}/activate/{enrollment.Code}",
            expiration = new DateTimeOffset(enrollment.Expires).ToUnixTimeSeconds() + clockOffset,
            username = user.Username,
            user_id = user.UserId,
        });
    }

    public IResult EnrollStatus(Dictionary<string, string> parameters)
    {
        if (!parameters.TryGetValue("user_id", out var userId) || !parameters.TryGetValue("activation_code", out var activation))
        {
            return BadParameter(parameters.ContainsKey("user_id") ? "activation_code" : "user_id");
        }

        var code = activation.TrimEnd('/')[(activation.TrimEnd('/').LastIndexOf('/') + 1)..];
        var status = !this.enrollments.TryGetValue(code, out var enrollment) || enrollment.User.UserId != userId ? "invalid"
            : enrollment.Activated ? "success"
            : enrollment.Expires < DateTime.UtcNow ? "invalid"
            : "waiting";
        return Ok(status);
    }

    /// <summary>GET of the activation URL: the enrolled user gets a phone that approves pushes.</summary>
    public IResult Activate(string code)
    {
        if (!this.enrollments.TryGetValue(code, out var enrollment) || (!enrollment.Activated && enrollment.Expires < DateTime.UtcNow))
        {
            return Results.Text("Unknown or expired activation code.", statusCode: 404);
        }

        lock (this.sync)
        {
            enrollment.Activated = true;
            enrollment.User.Status = "active";
            enrollment.User.Devices = [new DeviceData { Device = "DP" + code[..18], Name = "Activated phone", DisplayName = "Activated phone", Capabilities = ["push", "mobile_otp"] }];
        }

        return Results.Text("Activated. You may close this page.");
    }

    public IResult Preauth(string host, Integration integration, Dictionary<string, string> parameters)
    {
        if (!parameters.ContainsKey("username") && !parameters.ContainsKey("user_id"))
        {
            return BadParameter("username");
        }

        var user = this.FindUser(parameters);
        if (user == null || user.Status == "pending")
        {
            return integration.UnknownUsers switch
            {
                "allow" => Ok(new { result = "allow", status_msg = "Allowing unknown user" }),
                "deny" => Ok(new { result = "deny", status_msg = "User is not enrolled" }),
                _ => Ok(new { result = "enroll", status_msg = "Enroll an authentication device to proceed", enroll_portal_url = $"https://{host}/portal/enroll" }),
            };
        }

        if (parameters.TryGetValue("trusted_device_token", out var token) && integration.RememberDevices
            && this.trustedDevices.TryGetValue(token, out var trusted) && trusted.Ikey == integration.Ikey && trusted.User == user)
        {
            return Ok(new { result = "allow", status_msg = "Remembered device" });
        }

        lock (this.sync)
        {
            return user.Status switch
            {
                "bypass" => Ok(new { result = "allow", status_msg = "Allowing bypass user" }),
                "locked_out" => Ok(new { result = "deny", status_msg = "Your account is disabled" }),
                _ => Ok(new
                {
                    result = "auth",
                    status_msg = "Account is active",
                    devices = user.Devices.Select(device => new
                    {
                        device = device.Device,
                        type = device.Type,
                        name = device.Name,
                        display_name = device.DisplayName,
                        number = device.Number,
                        sms_nextcode = device.Can("sms") && user.SentSmsPasscodes.Count > 0 ? user.SentSmsPasscodes[0][..1] : null,
                        capabilities = device.Capabilities,
                    }).ToArray(),
                }),
            };
        }
    }

    public async Task<IResult> Auth(HttpContext context, Integration integration, Dictionary<string, string> parameters)
    {
        if (!parameters.ContainsKey("username") && !parameters.ContainsKey("user_id"))
        {
            return BadParameter("username");
        }

        var factor = parameters.GetValueOrDefault("factor") ?? "";
        var deviceId = parameters.GetValueOrDefault("device") ?? "auto";
        var passcode = parameters.GetValueOrDefault("passcode");
        var user = this.FindUser(parameters);
        DeviceData? device = null;
        string action;
        if (user == null || user.Status == "pending")
        {
            (factor, action) = ("immediate", integration.UnknownUsers == "allow" ? "allow|bypass|Allowing unknown user" : "deny|deny|User is not enrolled");
        }
        else if (user.Status == "bypass")
        {
            (factor, action) = ("immediate", "allow|bypass|Allowing bypass user");
        }
        else if (user.Status == "locked_out")
        {
            (factor, action) = ("immediate", "deny|locked_out|Your account is disabled");
        }
        else if (factor == "sms" || (factor == "passcode" && passcode == "sms"))
        {
            device = user.Devices.FirstOrDefault(candidate => candidate.Can("sms") && (factor == "passcode" || deviceId == "auto" || candidate.Device == deviceId));
            if (device == null)
            {
                return BadParameter("device");
            }

            lock (this.sync)
            {
                user.SentSmsPasscodes.Clear();
                user.SentSmsPasscodes.AddRange(user.SmsPasscodes);
            }

            Console.WriteLine($"SMS to {user.Username} ({device.Device}): {string.Join(" ", user.SmsPasscodes)}");
            (factor, action) = ("immediate", "deny|sent|New SMS passcodes sent");
        }
        else if (factor == "passcode")
        {
            if (string.IsNullOrEmpty(passcode))
            {
                return BadParameter("passcode");
            }

            bool valid;
            lock (this.sync)
            {
                valid = user.Passcodes.Contains(passcode) || user.SentSmsPasscodes.Remove(passcode);
            }

            (factor, action) = ("passcode", valid ? "allow|allow|Success. Logging you in..." : "deny|deny|Incorrect passcode. Please try again.");
        }
        else if (factor is "push" or "phone" or "auto")
        {
            foreach (var capability in factor == "auto" ? new[] { "push", "phone" } : [factor])
            {
                device = user.Devices.FirstOrDefault(candidate => candidate.Can(capability) && (deviceId == "auto" || candidate.Device == deviceId));
                if (device != null)
                {
                    factor = capability;
                    break;
                }
            }

            if (device == null)
            {
                return BadParameter("device");
            }

            action = factor == "push" ? user.Push : user.Phone;
        }
        else
        {
            return BadParameter("factor");
        }

        var transaction = new Transaction
        {
            Id = Guid.NewGuid().ToString(),
            User = user,
            Integration = integration,
            Factor = factor,
            Action = action,
            Started = DateTime.UtcNow,
            Host = context.Request.Host.Value!,
            Issuer = parameters.GetValueOrDefault("issuer"),
            Number = device?.Number,
        };
        this.transactions[transaction.Id] = transaction;
        if (parameters.GetValueOrDefault("async") == "1")
        {
            return Ok(new { txid = transaction.Id });
        }

        object state;
        while ((state = this.State(transaction)) is Waiting)
        {
            await Task.Delay(50, context.RequestAborted);
        }

        return Ok(state);
    }

    /// <summary>Answers the state of a transaction, holding a waiting answer up to a second until it changes.</summary>
    public async Task<IResult> AuthStatus(HttpContext context, Dictionary<string, string> parameters)
    {
        if (!parameters.TryGetValue("txid", out var id) || !this.transactions.TryGetValue(id, out var transaction))
        {
            return BadParameter("txid");
        }

        var deadline = DateTime.UtcNow.AddSeconds(1);
        var state = this.State(transaction);
        while (state is Waiting waiting && waiting.status == transaction.LastReported && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50, context.RequestAborted);
            state = this.State(transaction);
        }

        transaction.LastReported = (state as Waiting)?.status;
        return Ok(state);
    }

    sealed record Waiting(string result, string status, string status_msg);

    sealed record Done(string result, string status, string status_msg, string? trusted_device_token, string? saml_response);

    /// <summary>The state of a transaction now: Waiting, or its Done result (computed once).</summary>
    object State(Transaction transaction)
    {
        lock (this.sync)
        {
            if (transaction.Final != null)
            {
                return transaction.Final;
            }

            var elapsed = DateTime.UtcNow - transaction.Started;
            var delay = TimeSpan.FromMilliseconds(transaction.Integration.DelayMs);
            var phone = transaction.Factor == "phone";
            string outcome;
            if (transaction.Factor is "immediate" or "passcode")
            {
                outcome = transaction.Action;
            }
            else if (phone && elapsed < delay / 2)
            {
                return new Waiting("waiting", "calling", $"Calling {transaction.Number}...");
            }
            else if (elapsed < delay || (transaction.Action == "wait" && elapsed < TimeSpan.FromSeconds(transaction.Integration.TimeoutSecs)))
            {
                return phone ? new Waiting("waiting", "answered", "Answered. Press any key on your phone to log in.")
                    : new Waiting("waiting", "pushed", "Pushed a login request to your device...");
            }
            else
            {
                outcome = transaction.Action switch
                {
                    "approve" => "allow|allow|Success. Logging you in...",
                    "deny" => "deny|deny|Login request denied.",
                    "fraud" => "deny|fraud|Login request reported as fraudulent.",
                    _ => "deny|timeout|Login request timed out.",
                };
            }

            var parts = outcome.Split('|');
            var allow = parts[0] == "allow";
            string? token = null;
            if (allow && transaction.User != null && transaction.Integration.RememberDevices && parts[1] == "allow")
            {
                token = NewId("TDT", 40);
                this.trustedDevices[token] = (transaction.Integration.Ikey, transaction.User);
            }

            var saml = allow && !string.IsNullOrWhiteSpace(transaction.Issuer)
                ? SamlResponse(transaction.Host, transaction.User?.Username ?? "unknown", transaction.Issuer)
                : null;
            transaction.Final = new Done(parts[0], parts[1], parts[2], token, saml);
            return transaction.Final;
        }
    }

    /// <summary>Base64 of an unsigned SAML 2.0 Response whose saml:Assertion names the user and has the audience.</summary>
    static string SamlResponse(string host, string username, string audience)
    {
        XNamespace samlp = "urn:oasis:names:tc:SAML:2.0:protocol";
        XNamespace saml = "urn:oasis:names:tc:SAML:2.0:assertion";
        var now = DateTime.UtcNow;
        string Instant(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        var issuer = $"https://{host}/saml";
        var response = new XElement(samlp + "Response",
            new XAttribute(XNamespace.Xmlns + "samlp", samlp), new XAttribute(XNamespace.Xmlns + "saml", saml),
            new XAttribute("ID", NewId("_", 32)), new XAttribute("Version", "2.0"), new XAttribute("IssueInstant", Instant(now)),
            new XAttribute("Destination", audience),
            new XElement(saml + "Issuer", issuer),
            new XElement(samlp + "Status", new XElement(samlp + "StatusCode", new XAttribute("Value", "urn:oasis:names:tc:SAML:2.0:status:Success"))),
            new XElement(saml + "Assertion",
                new XAttribute(XNamespace.Xmlns + "saml", saml),
                new XAttribute("ID", NewId("_", 32)), new XAttribute("Version", "2.0"), new XAttribute("IssueInstant", Instant(now)),
                new XElement(saml + "Issuer", issuer),
                new XElement(saml + "Subject",
                    new XElement(saml + "NameID", new XAttribute("Format", "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified"), username),
                    new XElement(saml + "SubjectConfirmation", new XAttribute("Method", "urn:oasis:names:tc:SAML:2.0:cm:bearer"),
                        new XElement(saml + "SubjectConfirmationData", new XAttribute("NotOnOrAfter", Instant(now.AddMinutes(5))), new XAttribute("Recipient", audience)))),
                new XElement(saml + "Conditions", new XAttribute("NotBefore", Instant(now.AddMinutes(-1))), new XAttribute("NotOnOrAfter", Instant(now.AddMinutes(5))),
                    new XElement(saml + "AudienceRestriction", new XElement(saml + "Audience", audience))),
                new XElement(saml + "AuthnStatement", new XAttribute("AuthnInstant", Instant(now)), new XAttribute("SessionIndex", NewId("_", 32)),
                    new XElement(saml + "AuthnContext", new XElement(saml + "AuthnContextClassRef", "urn:oasis:names:tc:SAML:2.0:ac:classes:MobileTwoFactorContract")))));
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(response.ToString(SaveOptions.DisableFormatting)));
    }

    /// <summary>Browser prompt: redirects to redirect_uri with a code (or error) and the state.</summary>
    public IResult Authorize(Dictionary<string, string> parameters)
    {
        var integration = this.integrations.FirstOrDefault(candidate => candidate.Ikey == parameters.GetValueOrDefault("client_id"));
        if (integration == null || !Uri.TryCreate(parameters.GetValueOrDefault("redirect_uri"), UriKind.Absolute, out var redirect)
            || parameters.GetValueOrDefault("response_type") != "code" || !parameters.ContainsKey("state"))
        {
            return Results.Text("Invalid authorization request.", statusCode: 400);
        }

        var user = this.FindUser(new() { ["username"] = parameters.GetValueOrDefault("login_hint") ?? "" });
        var query = "state=" + Uri.EscapeDataString(parameters["state"]);
        if (user != null && (user.Status == "bypass" || (user.Status == "active" && user.Push == "approve")))
        {
            var code = NewId("", 32);
            this.codes[code] = (integration.Ikey, user, redirect.ToString(), DateTime.UtcNow.AddMinutes(5));
            query = "code=" + code + "&" + query;
        }
        else
        {
            query = "error=access_denied&error_description=" + Uri.EscapeDataString(user == null || user.Status == "pending" ? "User is not enrolled"
                : user.Status == "locked_out" ? "Your account is disabled" : "Login request denied.") + "&" + query;
        }

        return Results.Redirect(redirect + (redirect.Query.Length > 0 ? "&" : "?") + query);
    }

    /// <summary>Browser prompt: exchanges a code for the SAML response of its user and the audience.</summary>
    public IResult Token(string host, Integration integration, Dictionary<string, string> parameters)
    {
        if (parameters.GetValueOrDefault("grant_type") != "authorization_code")
        {
            return BadParameter("grant_type");
        }

        var user = this.FindUser(new() { ["username"] = parameters.GetValueOrDefault("username") ?? "" });
        if (!this.codes.TryRemove(parameters.GetValueOrDefault("code") ?? "", out var code) || code.Ikey != integration.Ikey || code.User != user
            || code.Expires < DateTime.UtcNow || (parameters.TryGetValue("redirect_uri", out var redirect)
                && (!Uri.TryCreate(redirect, UriKind.Absolute, out var redirectUri) || redirectUri.ToString() != code.RedirectUri)))
        {
            return BadParameter("code");
        }

        var audience = parameters.GetValueOrDefault("audience");
        return Ok(new { saml_response = SamlResponse(host, code.User.Username, string.IsNullOrWhiteSpace(audience) ? integration.Ikey : audience) });
    }
}
