// STAND-IN for the MIVOVO service: what it knows, kept in memory only - accounts, sessions, who is
// online - and the account requests themselves. Friends, direct messages, hosted servers and the
// rest are in the MivovoState.*.cs files beside this one. The caller holds the lock on the state
// for each request.

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Mivovo.Models;

namespace Mivovo.StandIns;

/// <summary>The answer to a request whose reply is a <c>*_result</c>: ChatClient's ResultPayload.</summary>
public readonly record struct Outcome(bool Success, string Message, string? UserId = null, string? SessionToken = null);

/// <summary>A request's payload, the JSON object in its Text, read leniently: what is missing reads as empty.</summary>
public sealed class Body
{
    private readonly JsonElement _root;

    public Body(string? text)
    {
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            _root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
        }
    }

    private JsonElement Get(string name) =>
        _root.ValueKind == JsonValueKind.Object && _root.TryGetProperty(name, out var value) ? value : default;

    public string Str(string name) => Get(name) is { ValueKind: JsonValueKind.String } value ? value.GetString()! : "";

    public bool Bool(string name) => Get(name).ValueKind == JsonValueKind.True;

    public long Long(string name) => LongOrNull(name) ?? 0;

    public long? LongOrNull(string name) => Get(name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var n) ? n : null;

    public T? As<T>(string name)
    {
        try
        {
            return Get(name).ValueKind is JsonValueKind.Object or JsonValueKind.Array ? Get(name).Deserialize<T>() : default;
        }
        catch (JsonException)
        {
            return default;
        }
    }
}

/// <summary>One account.</summary>
public sealed class Account
{
    public string Id { get; init; } = "";
    public string Username { get; init; } = "";
    public string Email { get; init; } = "";
    public string DisplayName { get; set; } = "";
    public string NameColor { get; set; } = "#5865F2";
    public string Status { get; set; } = "online";
    public string? Avatar { get; set; }
    public byte[] Salt { get; private set; } = [];
    public byte[] PasswordHash { get; private set; } = [];
    public HashSet<string> Friends { get; } = new();
    /// <summary>The ids of those who asked to be friends and have no answer yet.</summary>
    public HashSet<string> RequestsFrom { get; } = new();
    public HashSet<string> Blocked { get; } = new();
    public List<ServerInviteInfo> Invites { get; } = new();
    public Dictionary<string, int> Fleet { get; set; } = new();
    public string CardBack { get; set; } = "";
    /// <summary>The app version it last logged in or resumed with; empty when it didn't say.</summary>
    public string AppVersion { get; set; } = "";

    public void SetPassword(string password)
    {
        Salt = RandomNumberGenerator.GetBytes(16);
        PasswordHash = Hash(password, Salt);
    }

    public bool HasPassword(string password) => CryptographicOperations.FixedTimeEquals(Hash(password, Salt), PasswordHash);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32);
}

public sealed partial class MivovoState(int firstServerPort)
{
    private const int ProtocolVersion = MivovoProtocol.Version;
    private const int MinPasswordLength = 6;
    private static readonly string[] Statuses = ["online", "away", "busy", "invisible"];

    private readonly Dictionary<string, Account> _accounts = new();    // by id
    private readonly Dictionary<string, string> _sessions = new();     // token -> account id
    private readonly Dictionary<string, int> _openLinks = new();       // account id -> connections acting for it

    public static string NewId() => Guid.NewGuid().ToString("N");

    private static Outcome Ok(string message) => new(true, message);

    private static Outcome No(string message) => new(false, message);

    public Account? ById(string? id) => id is null ? null : _accounts.GetValueOrDefault(id);

    public Account? ByName(string name) =>
        _accounts.Values.FirstOrDefault(a => string.Equals(a.Username, name.Trim(), StringComparison.OrdinalIgnoreCase));

    public Account? BySession(string? token) => token is not null && _sessions.TryGetValue(token, out var id) ? ById(id) : null;

    /// <summary>A connection acts for this account from now on: it counts as online.</summary>
    public void Arrive(HashSet<string> present, Account account)
    {
        if (present.Add(account.Id))
        {
            _openLinks[account.Id] = _openLinks.GetValueOrDefault(account.Id) + 1;
        }
    }

    public void Leave(HashSet<string> present, string accountId)
    {
        if (present.Remove(accountId) && --_openLinks[accountId] == 0)
        {
            _openLinks.Remove(accountId);
        }
    }

    public void LeaveAll(HashSet<string> present)
    {
        foreach (var id in present.ToList())
        {
            Leave(present, id);
        }
    }

    /// <summary>Online to others: connected, and not showing as invisible.</summary>
    public bool Online(Account account) => _openLinks.ContainsKey(account.Id) && account.Status != "invisible";

    private static string? Outdated(Body q) =>
        q.Long("CurrentVersion") < ProtocolVersion ? "This version of MIVOVO is too old for this service - update it first." : null;

    public Outcome Register(Body q)
    {
        var name = q.Str("Username").Trim();
        var password = q.Str("Password");
        if (Outdated(q) is { } old) return No(old);
        if (!Regex.IsMatch(name, "^[A-Za-z0-9_.-]{3,32}$")) return No("A username is 3 to 32 letters, digits, dots, dashes or underscores.");
        if (ByName(name) is not null) return No("That username is taken.");
        if (password.Length < MinPasswordLength) return No($"A password needs at least {MinPasswordLength} characters.");

        var account = new Account { Id = NewId(), Username = name, DisplayName = name, Email = q.Str("Email").Trim() };
        account.SetPassword(password);
        _accounts[account.Id] = account;
        return SignIn(account, "Your account is ready.", q);
    }

    public Outcome Login(Body q)
    {
        if (Outdated(q) is { } old) return No(old);
        var account = ByName(q.Str("Username"));
        return account is not null && account.HasPassword(q.Str("Password"))
            ? SignIn(account, "Logged in.", q)
            : No("That username and password don't match an account.");
    }

    private Outcome SignIn(Account account, string message, Body q)
    {
        account.AppVersion = q.Str("AppVersion");
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _sessions[token] = account.Id;
        return new(true, message, account.Id, token);
    }

    public Outcome Resume(string? token, Body q)
    {
        if (Outdated(q) is { } old) return No(old);
        if (BySession(token) is not { } account) return No("That session has ended - log in again.");
        account.AppVersion = q.Str("AppVersion");
        return new(true, "Welcome back.", account.Id);
    }

    public Outcome Logout(string token, HashSet<string> present)
    {
        var id = _sessions[token];
        _sessions.Remove(token);
        Leave(present, id);
        return Ok("Logged out.");
    }

    public Outcome GoingOffline(Account me, HashSet<string> present)
    {
        Leave(present, me.Id);
        return Ok("");
    }

    public Outcome SetStatus(Account me, Body q)
    {
        var status = q.Str("Status");
        if (!Statuses.Contains(status)) return No("That isn't a status.");
        me.Status = status;
        return Ok("");
    }

    public object Profile(Account me) => new
    {
        UserId = me.Id,
        me.Username,
        me.DisplayName,
        me.NameColor,
        me.Status,
        AvatarBase64 = me.Avatar ?? "",
    };

    public Outcome SetDisplayName(Account me, Body q)
    {
        var name = q.Str("DisplayName").Trim();
        if (name.Length is 0 or > 32 || name.Any(char.IsControl)) return No("A display name is 1 to 32 characters.");
        me.DisplayName = name;
        return Ok("Display name saved.");
    }

    public Outcome SetNameColor(Account me, Body q)
    {
        var color = q.Str("NameColor");
        if (!Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$")) return No("A name color is written #RRGGBB.");
        me.NameColor = color.ToUpperInvariant();
        return Ok("Name color saved.");
    }

    public Outcome SetAvatar(Account me, Body q)
    {
        var avatar = q.Str("AvatarBase64");
        if (avatar.Length == 0)
        {
            me.Avatar = null;
            return Ok("Picture removed.");
        }

        var bytes = new byte[avatar.Length];
        if (!Convert.TryFromBase64String(avatar, bytes, out var length) || PictureKind(bytes.AsSpan(0, length)) is null)
        {
            return No("That isn't a picture.");
        }

        if (length > 2 * 1024 * 1024) return No("A profile picture can be 2 MB at most.");
        me.Avatar = avatar;
        return Ok("Picture saved.");
    }

    public Outcome ChangePassword(Account me, string token, Body q)
    {
        var fresh = q.Str("NewPassword");
        if (!me.HasPassword(q.Str("CurrentPassword"))) return No("Your current password isn't right.");
        if (fresh.Length < MinPasswordLength) return No($"The new password needs to be at least {MinPasswordLength} characters.");
        me.SetPassword(fresh);

        // Every other session of the account ends: whoever had the old password is out.
        foreach (var other in _sessions.Where(s => s.Value == me.Id && s.Key != token).Select(s => s.Key).ToList())
        {
            _sessions.Remove(other);
        }

        return Ok("Your password has been changed.");
    }

    /// <summary>"png", "jpeg", "gif" or "webp" from the first bytes, or null for anything else.</summary>
    internal static string? PictureKind(ReadOnlySpan<byte> data) =>
        data.Length >= 4 && data[0] == 0x89 && data[1..4].SequenceEqual("PNG"u8) ? "png"
        : data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF ? "jpeg"
        : data.StartsWith("GIF8"u8) ? "gif"
        : data.Length >= 12 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8) ? "webp"
        : null;
}
