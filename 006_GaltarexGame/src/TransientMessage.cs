namespace Galtarex.Game;

/// <summary>
/// A HUD line that expires by wall clock rather than by repeating a frame: a rejected roster
/// snapshot stays readable across several local roster refreshes instead of flickering once,
/// and an unrelated HUD repaint cannot cut it short.
/// </summary>
internal struct TransientMessage
{
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromSeconds(5);
    private string _text;
    private DateTime _expiresUtc;

    /// <summary>
    /// A default instance has null text, so Value is null until Set is called.
    /// </summary>
    public readonly string Value
        => _text is not null && DateTime.UtcNow < _expiresUtc ? _text : null;

    public void Set(string text, TimeSpan? lifetime = null)
    {
        _text = text;
        // Null text clears the message at once. The lifetime defaults to five seconds.
        _expiresUtc = text is null ? DateTime.MinValue : DateTime.UtcNow + (lifetime ?? DefaultLifetime);
    }
}
