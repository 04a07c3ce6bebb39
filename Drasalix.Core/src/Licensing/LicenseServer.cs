using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drasalix.Core.Licensing;

/// <summary>
/// The small HTTP client the app talks to the license server with.
///
/// Every call is ONE round trip. If the network is down or slow, or the server
/// returns garbage, the call comes back as <see cref="ServerReply.Unreachable"/>
/// and nothing else. There are no retries that freeze the screen.
///
/// What we send: the machine code (a fingerprint, not an identity), the
/// license/proof token and the app version.
/// </summary>
public sealed class LicenseServer
{
    /// <summary>
    /// Production endpoint for trial/activate/checkin/deactivate/refund*/takeover*.
    /// </summary>
    public const string DefaultBaseUrl = "https://api.license-server.example/v1";

    private readonly HttpClient client;
    private readonly string endpoint;

    // App version from the assembly. It is sent on trial / activate / checkin.
    public static string Version => typeof(LicenseServer).Assembly.GetName().Version?.ToString(3) ?? du.en.aU();

    // Why the last call did not yield a reply. It is null when the last call
    // succeeded. Diagnostics only.
    public static string? LastError { get; private set; }

    /// <summary>
    /// One client per LicenseServer instance; redirects stay off so a POST is never silently
    /// re-sent elsewhere.
    /// </summary>
    private static HttpClient CreateClient(HttpMessageHandler? handler)
    {
        var c = new HttpClient(handler ?? new HttpClientHandler {AllowAutoRedirect = false})
        {
            // A slow server waits at most twenty seconds and then surfaces as Unreachable through
            // the catch in Send.
            Timeout = TimeSpan.FromSeconds(20),
            // A sane reply is a handful of fields. Anything past this is not
            // ours, so refuse it rather than buffer a hostile body into memory.
            MaxResponseContentBufferSize = 256 << 10,
        };
        // The version is appended so each request carries the app version in its User-Agent header
        // as well as in the body.
        c.DefaultRequestHeaders.UserAgent.ParseAdd(du.en.at() + Version);
        return c;
    }

    // handler: null means the real thing; a test passes a stub.
    // baseUrl: null means the default.
    public LicenseServer(HttpMessageHandler? handler = null, string? baseUrl = null)
    {
        client = CreateClient(handler);
        // Trimming the trailing slash keeps endpoint plus a path from producing a double slash
        // when the caller passes a base URL ending in '/'.
        endpoint = (baseUrl ?? du.en.aT()).TrimEnd('/');
    }

    /// <summary>
    /// Every endpoint answers in this one shape; fields a given call does not use stay null.
    /// </summary>
    private sealed class Reply
    {
        [JsonPropertyName("status")] public string? Status {get; set;}
        [JsonPropertyName("token")] public string? Token {get; set;}
        [JsonPropertyName("expires")] public string? Expires {get; set;}
        [JsonPropertyName("name")] public string? Name {get; set;}
        [JsonPropertyName("plan")] public string? Plan {get; set;}
        [JsonPropertyName("first")] public string? First {get; set;}
        [JsonPropertyName("emailHint")] public string? EmailHint {get; set;}
    }

    // One endpoint, one JSON in, one JSON out. Never throws: any failure is
    // Unreachable.
    private async Task<ServerReply> Send(string path, Dictionary<string, string?> request)
    {
        // Stays zero until a response arrives, so the catch can tell a failed connection from a
        // failed body.
        int statusCode = 0;
        try
        {
            using var response = await client.PostAsJsonAsync(endpoint + path, request);
            // The HTTP code is not checked here: a 4xx or 5xx with a valid status field still
            // counts as a server answer.
            statusCode = (int) response.StatusCode;
            string json = await response.Content.ReadAsStringAsync();
            // Malformed JSON throws here and ends up Unreachable through the catch.
            Reply? b = JsonSerializer.Deserialize<Reply>(json);

            // A body without a status didn't come from the server's code (a proxy
            // page, an empty 200): treat that as unreachable, not as "denied".
            if (b?.Status == null)
            {
                LicenseServer.LastError = du.en.De() + (int) response.StatusCode + du.en.Dg() + path + du.en.DH();
                return ServerReply.Unreachable;
            }

            // Cleared only on a real reply, so LastError always describes the most recent call.
            LicenseServer.LastError = null;
            return new ServerReply(
                Reached: true, statusCode,
                Status: b.Status, Token: b.Token, Expires: b.Expires,
                Name: b.Name, Plan: b.Plan, First: b.First, EmailHint: b.EmailHint,
                Raw: JsonDocument.Parse(json).RootElement.Clone());
        }
        catch (Exception ex)
        {
            // A zero code means no response was received; otherwise the message names the HTTP
            // code and path.
            string land = statusCode == 0 ? du.en.M() : du.en.Dh() + statusCode + du.en.Dg() + path + du.en.R();
            LicenseServer.LastError = ex.GetType().Name + du.en.DG() + ex.Message + land;
            return ServerReply.Unreachable;
        }
    }

    // The background update notice. It never throws. When the machine is
    // offline, the server is down or the body is torn, it returns null and stays
    // quiet. A notice that fails its check is also null. LastError is for
    // diagnostics only, never a user sentence.
    public async Task<UpdateNotice?> Latest()
    {
        try
        {
            using var m = await client.GetAsync(endpoint + du.en.DE());

            Reply? b = JsonSerializer.Deserialize<Reply>(await m.Content.ReadAsStringAsync());
            // Only one exact status counts as a notice; anything else, including a missing body,
            // is null.
            if (b?.Status != du.en.am())
            {
                LicenseServer.LastError = du.en.De() + (int) m.StatusCode + du.en.DF();
                return null;
            }

            // The token must pass UpdateNotice.Read before it is shown; a failure is recorded but
            // stays silent.
            UpdateNotice? notice = UpdateNotice.Read(b.Token);
            if (notice == null)
                LicenseServer.LastError = du.en.Df();
            else
                LicenseServer.LastError = null;

            return notice;
        }
        catch (Exception ex)
        {
            LicenseServer.LastError = ex.GetType().Name + du.en.DG() + ex.Message;
            return null;
        }
    }

    // Asks the server for a link to `file`, proven by the proof token.
    public Task<ServerReply> UpdateUrl(string proofToken, string machine, string file) =>
        this.Send(du.en.au(), new() {[du.en.aV()] = proofToken, [du.en.av()] = machine, [du.en.aW()] = file});

    /// <summary>
    /// Trial, Activate and Checkin send the version; Deactivate and the refund and takeover calls
    /// do not.
    /// </summary>
    public Task<ServerReply> Trial(string machine) =>
        this.Send(du.en.aw(), new() {[du.en.av()] = machine, [du.en.aX()] = Version});

    public Task<ServerReply> Activate(string code, string machine) =>
        this.Send(du.en.ax(), new() {[du.en.aY()] = code, [du.en.av()] = machine, [du.en.aX()] = Version});

    public Task<ServerReply> Checkin(string token, string machine) =>
        this.Send(du.en.ay(), new() {[du.en.aV()] = token, [du.en.av()] = machine, [du.en.aX()] = Version});

    public Task<ServerReply> Deactivate(string token, string machine) =>
        this.Send(du.en.aZ(), new() {[du.en.aV()] = token, [du.en.av()] = machine});

    // — REFUND —
    public Task<ServerReply> RefundQuote(string code) =>
        this.Send(du.en.az(), new() {[du.en.aY()] = code});

    /// <summary>
    /// RefundStart and RefundConfirm are two steps: the second carries the one-time code the first
    /// caused to be issued.
    /// </summary>
    public Task<ServerReply> RefundStart(string code) =>
        this.Send(du.en.BA(), new() {[du.en.aY()] = code});

    public Task<ServerReply> RefundConfirm(string code, string otp) =>
        this.Send(du.en.Ba(), new() {[du.en.aY()] = code, [du.en.BB()] = otp});

    // — TAKEOVER: "move my license to this computer" —
    public Task<ServerReply> TakeoverStart(string code, string machine) =>
        this.Send(du.en.Bb(), new() {[du.en.aY()] = code, [du.en.av()] = machine});

    /// <summary>
    /// Confirm repeats the code and machine from TakeoverStart along with the one-time code.
    /// </summary>
    public Task<ServerReply> TakeoverConfirm(string code, string machine, string otp) =>
        this.Send(du.en.BC(), new() {[du.en.aY()] = code, [du.en.av()] = machine, [du.en.BB()] = otp});
}
