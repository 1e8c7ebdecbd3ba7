/*
 * Immutable records for an e-Belge client: endpoint options, account credentials, a login outcome,
 * and a generic call result that carries either data or an error with a retry flag, HTTP status,
 * raw body and reason, plus recipient, send receipt and queue step records.
 */
namespace Dravidor.Gib;

public sealed record EBelgeOptions(string LoginUrl, string BaseUrl);

/// <summary>Hesap bilgileri.</summary>
public sealed record EBelgeCredentials(
    string HolderTitle,
    string Username,
    string Password,
    string? CustomerId = null);

/// <summary>Login sonucu.</summary>
public sealed record EBelgeAccessResult(string? Token, string? Error, bool Retryable, string? Reason = null)
{
    /// <summary>
    /// Token is left null, so a failed login carries only the error, retry flag and reason.
    /// </summary>
    public static EBelgeAccessResult Fail(string error, bool retry, string? reason)
        => new(null, error, retry, reason);
}

/// <summary>Bir servis çağrısının sonucu.</summary>
public sealed record EBelgeResult<T>(
    T? Data,
    string? Error,
    bool Retryable,
    int? HttpStatus,
    string? Raw,
    string? Reason = null)
{
    /// <summary>
    /// Success depends only on Error being null, so Ok with null data still counts as success.
    /// </summary>
    public bool Success => Error is null;

    public static EBelgeResult<T> Ok(T data, int? status, string? raw)
        => new(data, null, false, status, raw);

    public static EBelgeResult<T> Fail(string error, bool retry, string? reason = null, int? status = null, string? raw = null)
        => new(default, error, retry, status, raw, reason);

    /// <summary>
    /// Drops Data and keeps every other field, so a failure can be returned under a different
    /// result type.
    /// </summary>
    public EBelgeResult<TOther> As<TOther>() => new(default, Error, Retryable, HttpStatus, Raw, Reason);
}

public sealed record EBelgeRecipient(bool Registered, string? Alias, string? Title);

public sealed record EBelgeSendReceipt(string RequestId);

public sealed record EBelgeQueueStep(string? StepName, string? Status, string? Message, string? QueueResponseCode);
