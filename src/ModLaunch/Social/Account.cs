using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Social;

/// <summary>Who is signed in, as the sign-in left it in the setting "account" (uid, name, email, idToken, refreshToken,
/// expires). Token() renews the id token with the refresh token when it runs out.</summary>
public static class Account
{
    static JsonObject? Data => Settings.Data["account"] as JsonObject;

    public static bool SignedIn => Data.Str("uid") is { Length: > 0 } && Data.Str("refreshToken") is { Length: > 0 };

    public static string? Uid => SignedIn ? Data.Str("uid") : null;

    /// <summary>The signed-in person is the owner of the services the setting "firebase" names.</summary>
    public static bool Owner => SignedIn && Settings.Data["firebase"].Str("owner") == Uid;

    public static AccountInfo Get() => SignedIn
        ? new AccountInfo(Uid, Data.Str("name") is { Length: > 0 } n ? CleanName(n) : null, Data.Str("email"), true)
        : new AccountInfo(null, null, null, false);

    /// <summary>The uid and a fresh id token; renews it through the secure-token service a minute before it runs out.</summary>
    public static async Task<(string Uid, string Token)> Token()
    {
        var a = Data ?? throw new InvalidOperationException("not signed in");
        if (a.Str("idToken") is { Length: > 0 } token && a.Long("expires") > DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeSeconds())
            return (a.Str("uid")!, token);
        var key = Settings.Data["firebase"].Str("apiKey") ?? throw new InvalidOperationException("firebase is not configured");
        var res = await Http.PostJson("https://securetoken.googleapis.com/v1/token?key=" + Uri.EscapeDataString(key),
            new JsonObject { ["grant_type"] = "refresh_token", ["refresh_token"] = a.Str("refreshToken") }, null, default);
        token = res.Str("id_token") ?? throw new InvalidOperationException("no token");
        a["idToken"] = token;
        a["refreshToken"] = res.Str("refresh_token") ?? a.Str("refreshToken");
        a["expires"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + res.Long("expires_in", 3600);
        Settings.Save();
        return (a.Str("uid")!, token);
    }

    /// <summary>A new account with this name; it is signed in after.</summary>
    public static Task SignUp(string name, string email, string password) =>
        Auth("accounts:signUp", new JsonObject { ["email"] = email.Trim(), ["password"] = password, ["displayName"] = CleanName(name), ["returnSecureToken"] = true });

    public static Task SignIn(string email, string password) =>
        Auth("accounts:signInWithPassword", new JsonObject { ["email"] = email.Trim(), ["password"] = password, ["returnSecureToken"] = true });

    public static void SignOut()
    {
        Settings.Data.Remove("account");
        Settings.Save();
    }

    /// <summary>Asks the identity service and keeps the session in the setting "account"; its error message
    /// (EMAIL_EXISTS, INVALID_LOGIN_CREDENTIALS…) comes back as a ServiceError code.</summary>
    static async Task Auth(string what, JsonObject body)
    {
        if (!Firebase.Configured) throw new ServiceError("NOT_CONFIGURED");
        var r = await Firebase.Send($"https://identitytoolkit.googleapis.com/v1/{what}?key={Uri.EscapeDataString(Firebase.ApiKey)}", HttpMethod.Post, body, null, null);
        if ((int)r.Status is < 200 or >= 300) throw new ServiceError(Firebase.Reason(r).Split(' ')[0], Firebase.Reason(r));
        Settings.Data["account"] = new JsonObject
        {
            ["uid"] = r.Body.Str("localId"), ["name"] = r.Body.Str("displayName") is { Length: > 0 } n ? n : body.Str("displayName") ?? body.Str("email"),
            ["email"] = r.Body.Str("email"), ["idToken"] = r.Body.Str("idToken"), ["refreshToken"] = r.Body.Str("refreshToken"),
            ["expires"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + long.Parse(r.Body.Str("expiresIn") ?? "3600", System.Globalization.CultureInfo.InvariantCulture),
        };
        Settings.Save();
    }

    /// <summary>A display name fit to show: no control characters, spaces collapsed, at most 32 characters.</summary>
    public static string CleanName(string name)
    {
        var clean = string.Join(' ', new string([.. name.Where(ch => !char.IsControl(ch))]).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return clean.Length > 32 ? clean[..32].TrimEnd() : clean;
    }
}
