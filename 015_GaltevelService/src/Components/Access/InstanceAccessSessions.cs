/*
 * Holds the instance password hash on disk and the browser sessions that unlock it in memory. The
 * constructor loads the hash, and a missing file leaves the instance open. Read turns a request
 * cookie into an "open", "unlocked" or "locked" admission whose token is cancelled when that
 * access ends. Unlock and ChangePassword check the password through the throttled Verify under
 * _credentials, then take _gate to change the session table; _credentials is always taken before
 * _gate. The cookie name comes from the hash, so a new password leaves old cookies unread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Galtevel.Abstractions.Components.FileSystem;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;

namespace Galtevel.Service.Components.Access;

public sealed class InstanceAccessSessions
{
    /// <summary>
    /// Serves as the session token timeout, the Expires deadline and the cookie MaxAge.
    /// </summary>
    internal static readonly TimeSpan Lifetime = TimeSpan.FromHours(12);

    internal enum Result
    {
        Success,
        InvalidPassword,
        TooManyAttempts,
        InvalidNewPassword,
        Conflict
    }

    /// <summary>
    /// The token source cancels itself after Lifetime on _clock; Read also checks Expires.
    /// </summary>
    private sealed record Session(CancellationTokenSource Lifetime, DateTimeOffset Expires, string HttpsOrigin);
    /// <summary>
    /// State is "open", "unlocked" or "locked"; a locked admission carries the default token, which
    /// is never cancelled.
    /// </summary>
    internal readonly record struct Admission(string State, CancellationToken Revoked, string HttpsOrigin = null);

    private readonly string _file;
    private readonly TimeProvider _clock;
    private readonly PasswordHasher<object> _hasher = new(Microsoft.Extensions.Options.Options.Create(new PasswordHasherOptions { IterationCount = 210_000 }));
    /// <summary>
    /// Guards the session table, _hash, _cookieName and _openAccess against concurrent reads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serialises password checks and changes, including every access to _failures.
    /// </summary>
    private readonly object _credentials = new();
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly List<(string Address, DateTimeOffset At)> _failures = new();
    private string _hash;
    private string _cookieName;
    /// <summary>
    /// Token source handed out while no password is set; ChangePassword revokes and replaces it.
    /// </summary>
    private CancellationTokenSource _openAccess = new();

    public InstanceAccessSessions(string dataDirectory, TimeProvider clock)
    {
        _clock = clock;
        _file = AppDataStorage.InstanceAccess.GetPath(dataDirectory, "password.hash");
        // A missing file or directory leaves _hash null, which means open access; other IO errors
        // propagate.
        try { UseHash(File.ReadAllText(_file)); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    private void UseHash(string hash)
    {
        _hash = hash;
        // The name is "Galtevel.Access." followed by the first 24 hex characters (12 bytes) of the
        // SHA-256 of the hash text.
        _cookieName = hash is null ? null : "Galtevel.Access." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hash)))[..24];
    }

    internal Admission Read(HttpRequest request)
    {
        lock (_gate)
        {
            if (_hash is null) return new("open", _openAccess.Token);
            var token = request.Cookies[_cookieName];
            // A cookie counts only if its token is in the table, not past Expires and not
            // cancelled.
            if (token is not null && _sessions.TryGetValue(token, out var session) && _clock.GetUtcNow() < session.Expires && !session.Lifetime.IsCancellationRequested)
                return new("unlocked", session.Lifetime.Token, session.HttpsOrigin);
            return new("locked", default);
        }
    }

    /// <summary>
    /// Callers hold _credentials. Old failures are dropped first, then the limits apply before the
    /// password is checked, so even a correct password is refused while throttled. Example: 8
    /// failures from one address within the last minute give TooManyAttempts until the oldest is a
    /// minute old. Empty or over-1024-character passwords count as failures.
    /// </summary>
    private Result Verify(string password, string address)
    {
        var now = _clock.GetUtcNow();
        _failures.RemoveAll(failure => now - failure.At >= TimeSpan.FromMinutes(1));
        if (_failures.Count >= 60 || _failures.Count(failure => failure.Address == address) >= 8) return Result.TooManyAttempts;
        if (password is { Length: > 0 and <= 1024 } && _hasher.VerifyHashedPassword(this, _hash, password) != PasswordVerificationResult.Failed)
            return Result.Success;
        _failures.Add((address, now));
        return Result.InvalidPassword;
    }

    internal Result Unlock(HttpContext context, string password)
    {
        lock (_credentials)
        {
            // With no password set, unlocking succeeds and issues no session.
            if (_hash is null) return Result.Success;
            var result = Verify(password, context.Connection.RemoteIpAddress?.ToString());
            if (result == Result.Success)
                lock (_gate) IssueSession(context);
            return result;
        }
    }

    internal Result ChangePassword(HttpContext context, string current, string replacement, bool disable)
    {
        // Input is checked before any lock; with disable set the replacement is ignored.
        if (!disable && (string.IsNullOrWhiteSpace(replacement) || replacement.Length > 1024)) return Result.InvalidNewPassword;
        lock (_credentials)
        {
            // With no password set, disabling or supplying a current password is a Conflict.
            if (_hash is null && (disable || !string.IsNullOrEmpty(current))) return Result.Conflict;
            if (_hash is not null)
            {
                // A wrong current password is logged as a failure and counts toward the limits.
                var proof = Verify(current, context.Connection.RemoteIpAddress?.ToString());
                if (proof != Result.Success) return proof;
            }
            // Never publish the weakened open state before the secret itself is durable.
            var hash = disable ? null : _hasher.HashPassword(this, replacement);
            if (hash is null) File.Delete(_file);
            else Save(hash);
            lock (_gate)
            {
                // The cookie is deleted under its old name before UseHash switches to the new one.
                if (_cookieName is not null) context.Response.Cookies.Delete(_cookieName, CookieOptions(context));
                UseHash(hash);
                // Every session and the open token are cancelled, so holders of an earlier
                // Admission.Revoked see the change.
                foreach (var session in _sessions.Values) Revoke(session.Lifetime);
                _sessions.Clear();
                Revoke(_openAccess);
                _openAccess = new();
                // Setting or replacing the password leaves the caller with a fresh session under
                // the new cookie name.
                if (!disable) IssueSession(context);
            }
            _failures.Clear();
            return Result.Success;
        }
    }

    internal void Lock(HttpContext context)
    {
        // Only the session of the presented cookie is revoked; other sessions remain.
        lock (_gate)
        {
            if (_cookieName is null) return;
            var token = context.Request.Cookies[_cookieName];
            // The cookie is deleted even when it matched no session.
            if (token is not null && _sessions.Remove(token, out var session)) Revoke(session.Lifetime);
            context.Response.Cookies.Delete(_cookieName, CookieOptions(context));
        }
    }

    /// <summary>
    /// Callers hold _gate. The caller's previous session is revoked before its replacement is
    /// added, and at 256 sessions one entry is evicted and revoked to make room.
    /// </summary>
    private void IssueSession(HttpContext context)
    {
        if (context.Items.ContainsKey(InstanceAccessMiddleware.DeviceKey)) return;
        // Cancelled sessions are pruned here; no background sweeper exists.
        foreach (var stale in _sessions.Where(item => item.Value.Lifetime.IsCancellationRequested).Select(item => item.Key).ToArray())
        {
            _sessions[stale].Lifetime.Dispose();
            _sessions.Remove(stale);
        }
        if (context.Request.Cookies[_cookieName] is { } previous && _sessions.Remove(previous, out var oldSession)) Revoke(oldSession.Lifetime);
        if (_sessions.Count >= 256)
        {
            var oldest = _sessions.First();
            _sessions.Remove(oldest.Key);
            Revoke(oldest.Value.Lifetime);
        }
        // 32 random bytes, sent as a 64-character hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var options = CookieOptions(context);
        // The HTTPS origin is only recorded for secure cookies.
        _sessions[token] = new(new(Lifetime, _clock), _clock.GetUtcNow() + Lifetime, options.Secure ? context.Request.Headers.Origin.ToString() : null);
        // MaxAge is set only on the issued cookie; the deletion options leave it unset.
        options.MaxAge = Lifetime;
        context.Response.Cookies.Append(_cookieName, token, options);
    }

    /// <summary>
    /// Deletions reuse these options so their Path and Secure match the cookie being removed.
    /// </summary>
    private static CookieOptions CookieOptions(HttpContext context) => new()
    {
        // Secure is set whenever the current request or its Origin is HTTPS.
        HttpOnly = true,
        SameSite = SameSiteMode.Strict,
        Path = "/",
        IsEssential = true,
        Secure = context.Request.IsHttps || Uri.TryCreate(context.Request.Headers.Origin.ToString(), UriKind.Absolute, out var origin) && origin.Scheme == Uri.UriSchemeHttps
    };
    /// <summary>
    /// Cancelling before disposing means tokens already handed out stay cancelled.
    /// </summary>
    private static void Revoke(CancellationTokenSource source) { source.Cancel(); source.Dispose(); }

    /// <summary>
    /// A throw here reaches ChangePassword before it changes any in-memory state.
    /// </summary>
    private void Save(string hash)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var temporary = _file + "." + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew fails instead of reusing an existing file, and on Unix the file is
            // readable and writable only by its owner.
            var fileOptions = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) fileOptions.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temporary, fileOptions))
            {
                stream.Write(Encoding.UTF8.GetBytes(hash));
                // Flush(true) forces the bytes to disk before the rename replaces the old file.
                stream.Flush(true);
            }
            File.Move(temporary, _file, overwrite: true);
        }
        finally { File.Delete(temporary); }
    }
}
