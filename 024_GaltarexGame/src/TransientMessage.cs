using System;

namespace Galtarex.Game;

/// <summary>Display-only status text with a fixed lifetime. The engine draws every frame, so the message
/// stays readable without requiring input or forcing page-specific text to expire.</summary>
internal struct TransientMessage
{
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromSeconds(5);
    private string? _text;
    private DateTime _expiresUtc;

    /// <summary>
    /// Expiry is checked on each read, so no update call is needed to clear the text.
    /// </summary>
    public readonly string? Value => _text is not null && DateTime.UtcNow < _expiresUtc ? _text : null;
    public void Set(string? text, TimeSpan? lifetime = null)
    {
        _text = text;
        // Clearing stores MinValue so Value reads null at once; the lifetime is measured from the
        // time of Set.
        _expiresUtc = text is null ? DateTime.MinValue : DateTime.UtcNow + (lifetime ?? DefaultLifetime);
    }
}
