// Stand-in for the AlnoRex cloud's account service: sign-up, log-in (OAuth-style tokens), token renewal, user info.
// TEST-ONLY request (the program never sends it): POST /test/plus_expiration_date with email and date (ISO 8601)
// sets the account's paid-subscription end; without it an account answers unpaid (its creation date).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

public static partial class CloudService
{
    static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, (Account Account, DateTime Expires)> AccessTokens = new Dictionary<string, (Account, DateTime)>();
    static readonly Dictionary<string, Account> RefreshTokens = new Dictionary<string, Account>();

    static void AddAccountRoutes()
    {
        Add("POST", "/api/users", false, SignUp);
        Add("POST", "/oauth/token", false, Token);
        Add("GET", "/api/user", true, c => Reply(c, 200, UserInfo(c.Account)));
        Add("POST", "/test/plus_expiration_date", false, SetPlusExpiration);
    }

    public static Account FindAccountByToken(string token)
    {
        lock (Sync)
        {
            (Account Account, DateTime Expires) entry;
            return token != null && AccessTokens.TryGetValue(token, out entry) && entry.Expires > DateTime.UtcNow ? entry.Account : null;
        }
    }

    static object UserInfo(Account account)
    {
        return new
        {
            id = account.Id,
            name = account.Name,
            email = account.Email,
            plus_expiration_date = account.PlusExpiration.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
        };
    }

    static void SignUp(Call call)
    {
        string name = call.Param("name"), email = call.Param("email"), password = call.Param("password");
        if (string.IsNullOrWhiteSpace(name) || email == null || email.IndexOf('@') < 1 || password == null || password.Length < 6)
        {
            Reply(call, 400, Error("invalid_request", "name, a valid email and a password of 6 or more characters are required"));
            return;
        }
        Account account;
        lock (Sync)
        {
            if (Accounts.ContainsKey(email))
            {
                Reply(call, 409, Error("email_taken", email));
                return;
            }
            DateTime now = DateTime.UtcNow;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            account = new Account { Id = (Accounts.Count + 1).ToString(), Name = name, Email = email, Password = password, Language = call.Param("language"), Created = now, PlusExpiration = now };
            Accounts[email] = account;
        }
        Reply(call, 201, UserInfo(account));
    }

    static void Token(Call call)
    {
        Account account = null;
        string access, refreshToken;
        lock (Sync)
        {
            if (call.Param("grant_type") == "password")
            {
                string email = call.Param("username") ?? "";
                if (Accounts.TryGetValue(email, out account) && account.Password != call.Param("password"))
                    account = null;
            }
            else if (call.Param("grant_type") == "refresh_token")
            {
                string refresh = call.Param("refresh_token") ?? "";
                if (RefreshTokens.TryGetValue(refresh, out account))
                    RefreshTokens.Remove(refresh);
            }
            else
            {
                Reply(call, 400, Error("unsupported_grant_type", call.Param("grant_type")));
                return;
            }
            if (account == null)
            {
                Reply(call, 401, Error("invalid_grant", "wrong e-mail, password or refresh token"));
                return;
            }
            access = NewToken();
            refreshToken = NewToken();
            AccessTokens[access] = (account, DateTime.UtcNow.AddSeconds(TokenLifetime));
            RefreshTokens[refreshToken] = account;
        }
        Reply(call, 200, new { access_token = access, expires_in = TokenLifetime.ToString(), refresh_token = refreshToken, token_type = "bearer" });
    }

    static void SetPlusExpiration(Call call)
    {
        Account account;
        DateTime date;
        lock (Sync)
        {
            if (!Accounts.TryGetValue(call.Param("email") ?? "", out account)
                || !DateTime.TryParse(call.Param("date"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
            {
                Reply(call, 404, Error("not_found", "unknown email or unreadable date"));
                return;
            }
            account.PlusExpiration = date;
        }
        Reply(call, 200, UserInfo(account));
    }

    static string NewToken()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
    }
}
