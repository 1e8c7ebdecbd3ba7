/*
 * Exception for response data that is missing or not in the expected shape; its Reason defaults to
 * "rejected".
 */
using System;

namespace Dravidor.Gib;

/// <summary>
/// Yanıtın içindeki veri beklenen şekilde yok.
/// </summary>
public sealed class EBelgeDataException : Exception
{
    public string Reason { get; }

    public EBelgeDataException(string message, string reason = "rejected") : base(message)
        => Reason = reason;

    public EBelgeDataException() : this("e-Belge yanıtında beklenen veri yok.", "rejected")
    {
    }

    /// <summary>
    /// This wrapping constructor always sets Reason to "rejected" and cannot take another value.
    /// </summary>
    public EBelgeDataException(string message, Exception inner) : base(message, inner)
        => Reason = "rejected";
}
