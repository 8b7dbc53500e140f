namespace Talnodor.Platform.Sdk.Galtarex;

/// <summary>
/// Refused-shape error payload for Galtarex responses. Failures surface as
/// <see cref="GaltarexResponse{T}"/> with its error populated rather than
/// throwing from the primitive.
/// </summary>
public sealed record GaltarexError(string Code, string Message, string? FixHint = null);

/// <summary>
/// Galtarex uniform response envelope. Schema-version is fixed at 1.
/// </summary>
public sealed record GaltarexResponse<T>(T? Value, GaltarexError? Error)
{
    public int SchemaVersion => 1;

    /// <summary>
    /// Success depends only on Error being null; a successful Value may still be null.
    /// </summary>
    public bool IsSuccess => Error is null;

    public static GaltarexResponse<T> Success(T value) => new(value, null);

    /// <summary>
    /// Value stays default, so check IsSuccess before reading it.
    /// </summary>
    public static GaltarexResponse<T> Refused(string code, string message, string? fixHint = null)
        => new(default, new GaltarexError(code, message, fixHint));
}
