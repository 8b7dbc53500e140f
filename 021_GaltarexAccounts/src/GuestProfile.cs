using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galtarex.Accounts;

/// <summary>
/// A local (offline / single-player) identity: a <c>name</c> plus a stable
/// 32-hex-char random key. This is the offline counterpart of the Talnodor
/// identity and carries the same shape (name + key).
///
/// <para>Generated on first use, then persisted to <see cref="GuestProfileStore.FileName"/>
/// so every later offline launch keeps the same identity.</para>
/// </summary>
public record GuestProfile
{
    /// <summary>What the offline identity looks like to the rest of the game: an
    /// <c>Offline-</c> handle built from the machine name (or random digits when that is
    /// unavailable). Generated on first run, then kept. Human-editable in <c>guest.json</c>.</summary>
    public string Name { get; init; } = "";

    /// <summary>Stable 32 hex chars. Keeps this offline identity stable across launches.</summary>
    public string Key { get; init; } = "";
}

/// <summary>The offline identity store: loads <c>guest.json</c>, or generates
/// + persists a fresh one on first use. A missing/corrupt file just yields a new identity.</summary>
public sealed class GuestProfileStore
{
    /// <summary>The offline identity file.</summary>
    public const string FileName = "guest.json";

    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    readonly string _directory;
    readonly string _path;

    /// <summary><paramref name="directory"/> is where <see cref="FileName"/> lives.</summary>
    public GuestProfileStore(string directory)
    {
        _directory = directory;
        _path = Path.Combine(directory, FileName);
    }

    /// <summary>Load the persisted offline identity, or generate and persist a fresh one.
    /// Never throws: an unreadable/corrupt file is simply replaced with a new identity.</summary>
    public GuestProfile LoadOrCreate()
    {
        try
        {
            if (File.Exists(_path))
            {
                var json = File.ReadAllText(_path);
                var existing = JsonSerializer.Deserialize<GuestProfile>(json, JsonOptions);
                // A stored profile is kept only if it has a non-blank name and a key Guid.TryParse
                // accepts; any other content falls through and is overwritten by a new identity.
                if (existing is not null
                    && !string.IsNullOrWhiteSpace(existing.Name)
                    && Guid.TryParse(existing.Key, out _))
                {
                    return existing;
                }
            }
        }
        catch
        {
            // Corrupt/unreadable — fall through and mint a fresh identity below.
        }

        // Reached on a missing file, a null or invalid profile, or any read/parse exception, so
        // the returned identity is always persisted before use.
        var fresh = Generate();
        Persist(fresh);
        return fresh;
    }

    /// <summary>Rename the identity, keeping its key — so the stable identity survives a
    /// rename. Returns the saved profile.</summary>
    public GuestProfile SetName(string name)
    {
        // Trimming first means a whitespace-only name counts as empty and leaves the stored
        // profile unchanged.
        var trimmed = name.Trim();
        // Loading first keeps the existing key, or creates one if none is stored yet.
        var current = LoadOrCreate();
        if (trimmed.Length == 0) return current;
        // A record "with" copy replaces only Name, so Key stays the same across renames.
        var renamed = current with { Name = trimmed };
        Persist(renamed);
        return renamed;
    }

    void Persist(GuestProfile profile)
    {
        try
        {
            // The directory is created first so a first run in a fresh location can still write
            // the file.
            Directory.CreateDirectory(_directory);
            File.WriteAllText(_path, JsonSerializer.Serialize(profile, JsonOptions));
        }
        catch
        {
            // Best-effort: an unwritable guest file just means a new identity next launch.
        }
    }

    static GuestProfile Generate()
    {
        // D4 pads to four digits, e.g. 42 becomes "Offline-0042"; this is the fallback name.
        var name = "Offline-" + Random.Shared.Next(0, 10000).ToString("D4");
        try
        {
            var machine = Environment.MachineName;
            if (!string.IsNullOrWhiteSpace(machine))
            {
                // Machine names are cut to 16 characters, e.g. a 20-character name keeps its first
                // 16.
                name = "Offline-" + (machine.Length > 16 ? machine.Substring(0, 16) : machine);
            }
        }
        catch
        {
            // No machine name available — keep the random handle.
        }

        // The "N" format gives 32 hex digits without hyphens, which Guid.TryParse accepts when
        // reloading.
        return new GuestProfile
        {
            Name = name,
            Key = Guid.NewGuid().ToString("N"),
        };
    }
}
