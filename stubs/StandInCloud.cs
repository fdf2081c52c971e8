// Stand-in for the cloud account server, which is outside and cannot be reached here. It is an
// HttpMessageHandler handed to CloudSyncService's internal constructor and serves the program's
// cloud protocol in memory: accounts with one-time connection codes, settings sections with
// revisions, relayed donations, iPhone pairing links with a lifetime, stream chat settings with
// revisions and TikFinity events. What only the real service computes (game statistics, live chat
// from TikTok, Twitch and YouTube) gets a plain "unavailable" answer. Only the tests use it.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

internal sealed class StandInCloud : HttpMessageHandler
{
    internal sealed class Account(string id)
    {
        public string Id { get; } = id;
        public string? Token { get; set; }
        public bool Forwarding { get; set; }
        public Dictionary<string, (JToken Value, long Revision)> Sections { get; } = new();
        public List<JObject> Donations { get; } = [];
        public JObject Chat { get; set; } = new()
        {
            ["tiktok"] = new JObject { ["enabled"] = false, ["channel"] = "" },
            ["twitch"] = new JObject { ["enabled"] = false },
            ["youtube"] = new JObject { ["enabled"] = false, ["video"] = "" },
            ["design"] = new JObject { ["theme"] = "clean", ["fontSize"] = 18, ["width"] = 420, ["height"] = 600, ["lifetime"] = 0 },
        };
        public long ChatRevision { get; set; } = 1;
        public JObject? Gaming { get; set; }
        public List<JObject> TikTokEvents { get; } = [];
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _codes = new();
    private readonly List<Account> _accounts = [];
    private long _nextDonation;

    /// <summary>How long a pairing link stays valid.</summary>
    public TimeSpan PairingLifetime { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Creates an account (or reuses one) and returns a one-time code for the site's "connect Windows".</summary>
    public string IssueCode(Account account)
    {
        lock (_gate)
        {
            if (!_accounts.Contains(account)) _accounts.Add(account);
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(5));
            _codes[code] = account;
            return code;
        }
    }

    /// <summary>What the site does when the user edits a section there.</summary>
    public void EditOnSite(Account account, string section, JToken value)
    {
        lock (_gate) account.Sections[section] = (value.DeepClone(), account.Sections.GetValueOrDefault(section).Revision + 1);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var body = request.Content is null ? new JObject() : JObject.Parse(await request.Content.ReadAsStringAsync(token) is { Length: > 0 } text ? text : "{}");
        lock (_gate) return Handle(request, body);
    }

    private HttpResponseMessage Handle(HttpRequestMessage request, JObject body)
    {
        var path = request.RequestUri!.AbsolutePath;
        var method = request.Method.Method;
        if (method == "POST" && path == "/api/desktop/connect")
        {
            if (!_codes.Remove((string?)body["code"] ?? "", out var owner)) return Reply(HttpStatusCode.BadRequest, new JObject { ["error"] = "invalid_code" });
            owner.Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return Reply(HttpStatusCode.OK, new JObject { ["account_id"] = owner.Id, ["token"] = owner.Token });
        }
        var account = _accounts.FirstOrDefault(a => a.Token is not null && request.Headers.Authorization?.Parameter == a.Token);
        if (account is null) return Reply(HttpStatusCode.Unauthorized, new JObject { ["error"] = "unauthorized" });
        var query = System.Web.HttpUtility.ParseQueryString(request.RequestUri.Query);
        switch (method, path)
        {
            case ("GET", "/api/desktop/settings"):
                return Reply(HttpStatusCode.OK, new JObject { ["sections"] = new JObject(account.Sections.Select(s => new JProperty(s.Key, new JObject { ["value"] = s.Value.Value.DeepClone(), ["revision"] = s.Value.Revision }))) });
            case ("PUT", _) when path.StartsWith("/api/desktop/settings/", StringComparison.Ordinal):
            {
                var section = Uri.UnescapeDataString(path["/api/desktop/settings/".Length..]);
                var current = account.Sections.GetValueOrDefault(section);
                if ((long)body["revision"]! != current.Revision) return Reply(HttpStatusCode.Conflict, new JObject { ["value"] = current.Value?.DeepClone(), ["revision"] = current.Revision });
                account.Sections[section] = (body["value"]!.DeepClone(), current.Revision + 1);
                return Reply(HttpStatusCode.OK, new JObject { ["revision"] = current.Revision + 1 });
            }
            case ("POST", "/api/desktop/forwarding"):
                account.Forwarding = (bool)body["enabled"]!;
                return Reply(HttpStatusCode.OK, new JObject { ["enabled"] = account.Forwarding });
            case ("POST", "/api/desktop/donations"):
            {
                // A retried send of the same donation is stored once.
                var existing = account.Donations.FirstOrDefault(d => (string?)d["installation_id"] == (string?)body["installation_id"] && (string?)d["key"] == (string?)body["id"]);
                if (existing is null)
                {
                    var donation = (JObject)body["donation"]!.DeepClone();
                    donation["id"] = ++_nextDonation; donation["key"] = body["id"]; donation["installation_id"] = body["installation_id"];
                    account.Donations.Add(existing = donation);
                }
                return Reply(HttpStatusCode.OK, new JObject { ["id"] = existing["id"] });
            }
            case ("GET", "/api/desktop/donations"):
            {
                var after = long.Parse(query["after"] ?? "0");
                var rows = account.Donations.Where(d => (long)d["id"]! > after && (string?)d["installation_id"] != query["installation_id"]);
                return Reply(HttpStatusCode.OK, new JObject { ["donations"] = new JArray(rows.Select(d => d.DeepClone())) });
            }
            case ("POST", "/api/desktop/iphone/pair"):
                return Reply(HttpStatusCode.OK, new JObject { ["url"] = "https://stream-hub.example/ios/pair#" + Guid.NewGuid().ToString("N"), ["expires_in"] = (long)PairingLifetime.TotalSeconds });
            case ("POST", "/api/desktop/gaming/check"):
            {
                var provider = (string)body["provider"]!;
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                account.Gaming = new JObject { ["config"] = body["config"]!.DeepClone(), [provider] = new JObject { ["status"] = "unavailable", ["reason"] = "provider_unavailable", ["revision"] = 1, ["updated_at"] = now, ["next_refresh_at"] = now + 60_000 } };
                return Reply(HttpStatusCode.OK, account.Gaming);
            }
            case ("GET", "/api/desktop/gaming"):
                return account.Gaming is null ? Reply(HttpStatusCode.NotFound, new JObject()) : Reply(HttpStatusCode.OK, account.Gaming);
            case ("GET", "/api/desktop/chat"):
                return Reply(HttpStatusCode.OK, ChatState(account));
            case ("PUT", "/api/desktop/chat"):
                if ((long)body["revision"]! != account.ChatRevision) return Reply(HttpStatusCode.Conflict, new JObject { ["error"] = "stale_revision" });
                account.Chat = (JObject)body["value"]!.DeepClone(); account.ChatRevision++;
                return Reply(HttpStatusCode.OK, ChatState(account));
            case ("POST", "/api/desktop/chat/link"):
                return Reply(HttpStatusCode.OK, new JObject { ["url"] = "https://stream-hub.example/chat/" + account.Id });
            case ("POST", "/api/desktop/chat/close"):
                return Reply(HttpStatusCode.OK, new JObject());
            case ("GET", "/api/desktop/tiktok"):
                return Reply(HttpStatusCode.OK, new JObject { ["channel"] = account.Chat["tiktok"]!["channel"]!.DeepClone(), ["config"] = new JObject { ["enabled"] = account.Chat["tiktok"]!["enabled"]!.DeepClone(), ["source"] = "local" } });
            case ("POST", "/api/desktop/tiktok/events"):
                account.TikTokEvents.AddRange(((JArray)body["events"]!).OfType<JObject>());
                return Reply(HttpStatusCode.OK, new JObject { ["ok"] = true });
        }
        return Reply(HttpStatusCode.NotFound, new JObject { ["error"] = "not_found" });
    }

    /// <summary>No live chat reaches this stand-in, so every enabled platform waits for output.</summary>
    private static JObject ChatState(Account account) => new()
    {
        ["value"] = account.Chat.DeepClone(), ["revision"] = account.ChatRevision,
        ["available"] = new JObject { ["tiktok"] = true, ["twitch"] = true, ["youtube"] = true }, ["messages"] = new JArray(),
    };

    private static HttpResponseMessage Reply(HttpStatusCode status, JObject body) =>
        new(status) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
}
