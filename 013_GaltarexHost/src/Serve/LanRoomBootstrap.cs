namespace Galtarex.Host.Serve;

using System.Text;
using System.Text.Json;

/// <summary>
///     One private-LAN capability handed from the battlefield host to the exact room
///     process it launched. The grant is the whole authority.
/// </summary>
public sealed class LanRoomBootstrap
{
    public string RoomId { get; init; } = "";
    public string Grant { get; init; } = "";
    public string Role { get; init; } = "";

    /// <summary>
    ///     The grant is one room's authority. It must never surface through
    ///     reflective ToString formatting.
    /// </summary>
    public override string ToString() => "Private LAN room bootstrap";

    /// <summary>
    ///     The household safe-default: ten seconds to receive one bounded bootstrap
    ///     line, or the room exits closed.
    /// </summary>
    public static async Task<LanRoomBootstrap> ReadAsync(TextReader input, string roomId)
    {
        // One ten-second budget covers the whole line, not each character.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var text = new StringBuilder();
        var character = new char[1];
        // Reading one character at a time consumes nothing past the newline. End of stream also
        // ends the line, and a 1025th character before the newline throws.
        while (await input.ReadAsync(character, timeout.Token) != 0 && character[0] != '\n')
            if (text.Length >= 1024)
                throw new InvalidOperationException("LAN bootstrap exceeds its bound.");
            else text.Append(character[0]);

        // Malformed or empty text throws a JSON exception. The literal null yields null, which the
        // check below rejects.
        var bootstrap = JsonSerializer.Deserialize<LanRoomBootstrap>(text.ToString());
        // An empty roomId always fails. Uri.IsHexDigit accepts both cases, unlike
        // IsCanonicalSha256. Every mismatch gives the same message.
        if (bootstrap is null || string.IsNullOrEmpty(roomId) || bootstrap.RoomId != roomId ||
            bootstrap.Grant is null or { Length: not 64 } ||
            bootstrap.Grant.Any(c => !Uri.IsHexDigit(c)) ||
            bootstrap.Role is not "master" and not "challenger")
            throw new InvalidOperationException("LAN bootstrap does not match this room.");
        return bootstrap;
    }
}
