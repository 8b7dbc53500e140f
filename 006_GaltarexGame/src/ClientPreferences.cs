using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using SFML.Window;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>
/// What one session draws the game at — the window's own size and mode — and
/// the Data directory, plus the player's pacing, language and movement keys.
/// </summary>
public sealed record ClientSettings(
  int WindowWidth,
  int WindowHeight,
  bool Fullscreen,
  string Directory)
{
  /// <summary>
  /// The solo pacing choice: how long a wave stays locked after it is cleared,
  /// for someone playing at their own time.
  /// </summary>
  public LocalPacingMode SoloPacing { get; init; } = LocalPacingMode.ReadyBetweenWaves;

  /// <summary>
  /// The language the words are drawn in, by tag (see <see cref="GameLanguages"/>).
  /// Held in the same file as the rest of the settings. Null is unset.
  /// </summary>
  public string? Language { get; init; }

  /// <summary>
  /// The fixed resolutions the settings screen steps through, from the desktop
  /// default (0,0) through the common 16:9 and ultrawide sizes up to 4K.
  /// </summary>
  public static readonly (int W, int H)[] ResolutionPresets =
    [(0, 0), (1280, 720), (1600, 900), (1920, 1080), (2560, 1440), (3440, 1440), (3840, 2160)];

  /// A label the HUD shows for this size; a width of zero or less reads as the
  /// desktop default.
  public string ResolutionLabel => WindowWidth <= 0 ? "desktop default" : $"{WindowWidth} x {WindowHeight}";

  /// <summary>
  /// The preset matching this window's own size — the row a settings screen opens
  /// on and the index stepping starts from. A size with no matching preset opens
  /// on the third preset.
  /// </summary>
  public int NearestPresetIndex()
  {
    // Both sides must match. The desktop default (0,0) matches index 0.
    for (var i = 0; i < ResolutionPresets.Length; i++)
      if (ResolutionPresets[i].W == WindowWidth && ResolutionPresets[i].H == WindowHeight)
        return i;
    // Index 2 is 1600 x 900.
    return 2;
  }

  /// <summary>
  /// The movement keys, by layout name (see <see cref="KeyboardLayout"/>). Held in
  /// the same file as the rest of the settings.
  /// </summary>
  public string? MovementKeys { get; init; }
}

/// <summary>
/// Reads and writes the presentation keys in the shared <c>galtarex.config.json</c>.
/// Missing or malformed values fall back to the shipped defaults.
/// </summary>
public static class ClientSettingsStore
{
  /// <summary>The shared client configuration path.</summary>
  public static string DefaultPath =>
    Path.Combine(AppContext.BaseDirectory, "galtarex.config.json");

  /// <summary>
  /// The startup settings: window values from <paramref name="config"/>,
  /// then <c>client</c> values from <paramref name="path"/>. The
  /// directory is the config's, or <paramref name="bootDirectory"/>.
  /// </summary>
  /// <param name="config">The parsed server/match half of the file.</param>
  /// <param name="bootDirectory">
  /// The Data directory to use when the file names none.
  /// </param>
  public static ClientSettings Load(
    string path,
    GaltarexClientConfig config,
    string bootDirectory)
  {
    // These defaults stand when the file is missing, unreadable, not a JSON object, or lacks the
    // key.
    var directory = bootDirectory;
    var soloPacing = LocalPacingMode.ReadyBetweenWaves;
    string? language = null;
    string? movementKeys = null;
    try
    {
      if (File.Exists(path)
          && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root)
      {
        // A blank or whitespace-only value keeps the boot directory. Otherwise it is trimmed.
        if (root["client"]?["directory"]?.GetValue<string>() is { } configured
            && !string.IsNullOrWhiteSpace(configured))
          directory = configured.Trim();
        // Unknown values keep the shipped default rather than guessing.
        if (root["client"]?["soloPacing"] is JsonValue p
            && p.TryGetValue<string>(out var pacing) && pacing == nameof(LocalPacingMode.Authored))
          soloPacing = LocalPacingMode.Authored;
        // TryGetValue skips a value that isn't a string instead of throwing.
        if (root["client"]?["language"] is JsonValue l && l.TryGetValue<string>(out var tag))
          language = GameLanguages.Normalize(tag);
        if (root["client"]?["movementKeys"] is JsonValue k && k.TryGetValue<string>(out var keys))
          movementKeys = KeyboardLayout.Normalize(keys);
      }
    }
    catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { }
    // Window size and fullscreen always come from config, never from the client section read here.
    return new ClientSettings(
      config.WindowWidth,
      config.WindowHeight,
      config.Fullscreen,
      directory) { SoloPacing = soloPacing, Language = language, MovementKeys = movementKeys };
  }

  /// <summary>
  /// The language choice on its own, so the first screens can already use it.
  /// Null when unset or the file can't be read.
  /// </summary>
  public static string? LoadLanguage(string path)
  {
    try
    {
      if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root
          && root["client"]?["language"] is JsonValue l && l.TryGetValue<string>(out var language))
        return GameLanguages.Normalize(language);
    }
    catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { }
    return null;
  }

  /// <summary>
  /// The movement keys on their own. Same shape as <see cref="LoadLanguage"/>.
  /// </summary>
  public static string? LoadMovementKeys(string path)
  {
    try
    {
      if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root
          && root["client"]?["movementKeys"] is JsonValue k && k.TryGetValue<string>(out var keys))
        return KeyboardLayout.Normalize(keys);
    }
    catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { }
    return null;
  }

  /// <summary>
  /// Writes the presentation half of the file (client.* keys) without
  /// disturbing anything else. A failure here is never fatal — the
  /// settings just don't persist. Returns the player-facing text when the
  /// file could not be written, null otherwise.
  /// </summary>
  public static string? TrySave(string path, ClientSettings settings)
  {
    try
    {
      JsonObject root;
      // Starting from the existing file keeps every other section. A missing file, or one whose
      // root isn't an object, is replaced by one holding only client.
      if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject existing)
        root = existing;
      else
        root = new JsonObject();
      // A client value that isn't an object is overwritten with a fresh one.
      if (root["client"] is not JsonObject client)
      {
        client = new JsonObject();
        root["client"] = client;
      }
      client["windowWidth"] = settings.WindowWidth;
      client["windowHeight"] = settings.WindowHeight;
      client["fullscreen"] = settings.Fullscreen;
      client["directory"] = settings.Directory;
      // Writes the enum name, which Load compares against nameof(LocalPacingMode.Authored).
      client["soloPacing"] = settings.SoloPacing.ToString();
      // Absent means "not decided yet" — omitted rather than written as a blank.
      if (settings.Language is { } language) client["language"] = language;
      else client.Remove("language");
      if (settings.MovementKeys is { } keys) client["movementKeys"] = keys;
      else client.Remove("movementKeys");
      // The whole file is rewritten each time.
      File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
      return null;
    }
    catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
    {
      // The log gets the full path and the exception type; the player text names only the file.
      LoggingBootstrap.Warn($"Settings were not saved to {path}: {e.GetType().Name}: {e.Message}");
      return Loc.T("settings.saveFailed", ("file", "galtarex.config.json"));
    }
  }
}

/// <summary>
/// The game's button, taken as it is from the engine's UI button.
/// </summary>
internal sealed class UiButton : Talnodor.TopDown.Talnodor.UI.UiButton;
