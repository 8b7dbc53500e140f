using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>
/// Runtime access to the translation catalogs. Keys that Contracts and Net cannot carry (their scenario state holds
/// English) are resolved by the English source text -- see <see cref="Source"/>.
/// </summary>
public static class Loc
{
    public const string Folder = "locales";

    /// <summary>A game catalog. The file name is this tag + <c>.json</c>.</summary>
    public const string SharedFeature = "aldeto";

    /// <summary>Underlay widget words the game HUD uses (death caption, owner unit). Applied on every change.</summary>
    private static void ApplyWidgetWords() => Talnodor.TopDown.UI.UiStrings.Current = new Talnodor.TopDown.UI.UiStrings
    {
        Unavailable = T("widget.unavailable"),
        Follow = T("widget.follow"),
        Following = T("widget.following"),
        FollowBlocked = T("widget.followBlocked"),
        Health = T("widget.health"),
        InspectionHelp = T("widget.inspectionHelp"),
        TraitCap = T("widget.traitCap"),
        MeterMinimum = T("widget.meterMinimum"),
    };

    /// <summary>
    /// Guards catalog swaps, language changes and the Reported set. Lookups read the volatile
    /// fields without locking, so each field is only ever replaced with a new dictionary, never
    /// changed in place.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Key prefixes whose English text is indexed so <see cref="Source"/> can find the key again.
    /// </summary>
    private static readonly string[] SourcePrefixes = ["scenario.", "server.", "content."];

    private static readonly IReadOnlyDictionary<string, string> Empty
        = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Tags are matched case-insensitively, so "EN" and "en" find the same catalog.
    /// </summary>
    private static Dictionary<string, IReadOnlyDictionary<string, string>> _catalogs
        = new(StringComparer.OrdinalIgnoreCase);

    private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);

    private static volatile bool _initialized;
    private static volatile IReadOnlyDictionary<string, string> _active = Empty;
    private static volatile IReadOnlyDictionary<string, string> _english = Empty;
    private static volatile IReadOnlyDictionary<string, string> _bySource = Empty;
    /// <summary>
    /// Ordered longest English text first. Template takes the first pattern that matches.
    /// </summary>
    private static volatile (string Key, Regex Pattern, string[] Groups)[] _templates = [];
    /// <summary>
    /// Not volatile. It is replaced as a whole tuple, and a Version mismatch throws away everything
    /// cached under the old language.
    /// </summary>
    private static (int Version, Dictionary<string, string> Values) _templateCache
        = (-1, new Dictionary<string, string>(StringComparer.Ordinal));

    public static string? SelectedTag { get; private set; }
    public static string Language { get; private set; } = "en";
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Incremented on every language change so consumers can refresh cached strings.</summary>
    public static int Version { get; private set; }

    public static string DefaultDirectory
        => Path.Combine(AppContext.BaseDirectory, "content", Folder);

    /// <summary>
    /// Loads every catalog from disk and selects <paramref name="selectedTag"/>.
    /// </summary>
    public static void Initialize(string directory, string? selectedTag)
    {
        var catalogs = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var language in GameLanguages.All)
        {
            catalogs[language.Tag] = LoadCatalog(directory, language.Tag);
        }

        Initialize(catalogs, selectedTag);
    }

    /// <summary>Loads already-built catalogs.</summary>
    public static void Initialize(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> catalogs, string? selectedTag)
    {
        lock (Sync)
        {
            // Copied so later edits to the caller's dictionary cannot change the loaded catalogs.
            _catalogs = new Dictionary<string, IReadOnlyDictionary<string, string>>(catalogs, StringComparer.OrdinalIgnoreCase);
            // With no "en" catalog, English fallback is empty and every key missing from the
            // active language comes back as the key itself.
            var english = _catalogs.TryGetValue("en", out var loaded) ? loaded : Empty;
            _english = english;
            _bySource = IndexBySource(english);
            _templates = CompileTemplates(english);
            // New catalogs may close or open gaps, so each missing key is reported again once.
            Reported.Clear();
            // Set before SetLanguage, because ApplyWidgetWords calls T, and T must not re-enter
            // Initialize through EnsureInitialized.
            _initialized = true;
        }

        SetLanguage(selectedTag);
    }

    public static void SetLanguage(string? tag)
    {
        EnsureInitialized();
        lock (Sync)
        {
            SelectedTag = GameLanguages.Normalize(tag);
            // A null or unrecognised tag leaves SelectedTag null, so the choice stays "follow the
            // system" while Language still gets a concrete tag.
            Language = SelectedTag ?? GameLanguages.DetectSystem();
            // A language without a catalog gets Empty, so every lookup falls through to English.
            _active = _catalogs.TryGetValue(Language, out var language) ? language : Empty;
            Culture = CultureFor(Language);
            // Bumping Version invalidates the Template cache and tells consumers to refresh cached
            // strings.
            Version++;
        }

        // Runs after the swap so the widget words are read from the new catalog.
        ApplyWidgetWords();
    }

    /// <summary>Returns <paramref name="tag"/>'s own entries, for checks that only speak about that language.</summary>
    public static IReadOnlyDictionary<string, string> Catalog(string tag)
    {
        EnsureInitialized();
        return _catalogs.TryGetValue(tag, out var catalog) ? catalog : Empty;
    }

    /// <summary>
    /// Looks up a game catalog key. Falls back to English, then to the key itself, reporting each failure once.
    /// </summary>
    public static string T(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        EnsureInitialized();
        // An empty value counts as untranslated, not as intentionally blank.
        if (_active.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
        {
            return value;
        }

        if (_english.TryGetValue(key, out var fallback) && !string.IsNullOrEmpty(fallback))
        {
            // When English is selected both fields hold the same catalog instance, and a miss
            // there is not a translation gap.
            if (!ReferenceEquals(_active, _english))
            {
                Report(key, Language);
            }

            return fallback;
        }

        // Returning the key makes the gap visible on screen instead of showing blank text.
        Report(key, "en");
        return key;
    }

    public static string T(string key, params (string Name, object Value)[] values)
        => Fill(T(key), Culture, values);

    public static bool Has(string key)
    {
        EnsureInitialized();
        // Unlike T, an entry with an empty value still counts as present.
        return _active.ContainsKey(key) || _english.ContainsKey(key);
    }

    /// <summary>
    /// The default singular rule is exactly one; French also treats zero as singular and Turkish never uses it.
    /// </summary>
    public static bool IsSingular(string language, int count) => language switch
    {
        "fr" => count is 0 or 1,
        "tr" => false,
        _ => count == 1,
    };

    /// <summary>Picks <c>.one</c> when <see cref="IsSingular"/> holds for the selected language, otherwise <c>.many</c>.</summary>
    public static string N(string key, int count, params (string Name, object Value)[] values)
    {
        var suffix = IsSingular(Language, count) ? ".one" : ".many";
        var placed = new (string Name, object Value)[values.Length + 1];
        // Fill replaces in array order, so this count wins over any "count" the caller passes.
        // Example: N("x", 3) in English reads "x.many" and renders {count} as "3" in the active
        // culture.
        placed[0] = ("count", count);
        values.CopyTo(placed, 1);
        return Fill(T($"{key}{suffix}"), Culture, placed);
    }

    /// <summary>
    /// Content messages still arrive from the server as English. Match them by source text until Contracts and Net
    /// carry keys; a translated template cannot match and stays as the server sent it.
    /// </summary>
    public static string Content(string key, string source)
    {
        EnsureInitialized();
        // Only an exact ordinal match with the English text is translated. Any other server
        // wording is shown as received.
        if (!_english.TryGetValue(key, out var english) || !string.Equals(english, source, StringComparison.Ordinal))
        {
            return source;
        }

        return T(key);
    }

    /// <summary>
    /// Maps a well-known English display string to the active language. Unknown English is returned unchanged.
    /// </summary>
    public static string Source(string english)
    {
        if (string.IsNullOrEmpty(english))
        {
            return string.Empty;
        }

        EnsureInitialized();
        if (ReferenceEquals(_active, _english))
        {
            return english;
        }

        // If several keys share one English text, the first one indexed is used.
        return _bySource.TryGetValue(english, out var key) && _active.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value)
            ? value
            : english;
    }

    /// <summary>
    /// Translates a server-authored English message template. Templates carry their placeholders in the game catalog
    /// under the same key with a <c>say.</c> prefix (<c>net.objective.course.alive</c> becomes
    /// <c>say.objective.course.alive</c>); the captured values are filled in as the server sent them.
    /// </summary>
    public static string Template(string english)
    {
        if (string.IsNullOrEmpty(english))
        {
            return string.Empty;
        }

        EnsureInitialized();
        var cache = _templateCache;
        if (cache.Version == Version && cache.Values.TryGetValue(english, out var cached))
        {
            return cached;
        }

        var result = english;
        foreach (var (key, pattern, groups) in _templates)
        {
            var match = pattern.Match(english);
            if (!match.Success)
            {
                continue;
            }

            var values = new (string Name, object Value)[groups.Length];
            for (var index = 0; index < groups.Length; index++)
            {
                values[index] = (groups[index], match.Groups[groups[index]].Value);
            }

            // Example: "net.objective.course.alive" becomes "say.objective.course.alive".
            var sayKey = SayPrefix + key.Substring(TemplatePrefix.Length);
            // Without a say. key, the English template is filled with its own captures, which
            // reproduces the server text.
            result = Fill(Has(sayKey) ? T(sayKey) : english, Culture, values);
            break;
        }

        // The cache holds at most 128 messages. When full, it is dropped whole rather than evicted
        // entry by entry.
        if (cache.Version != Version || cache.Values.Count >= 128)
        {
            cache = (Version, new Dictionary<string, string>(StringComparer.Ordinal));
            _templateCache = cache;
        }

        // Unmatched messages are cached too, so they are not run against every pattern again.
        cache.Values[english] = result;
        return result;
    }

    public const string TemplatePrefix = "net.";
    public const string SayPrefix = "say.";

    public static string Upper(string text) => text.ToUpper(Culture);

    public static string Number(int value) => value.ToString("N0", Culture);

    /// <summary>Resolves a key against two dictionaries alone; used by validation, which must not depend on game state.</summary>
    public static string Resolve(
        IReadOnlyDictionary<string, string> active,
        IReadOnlyDictionary<string, string> english,
        string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        return active.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value)
            ? value
            : english.TryGetValue(key, out var fallback) && !string.IsNullOrEmpty(fallback)
                ? fallback
                : key;
    }

    public static string Fill(string template, CultureInfo culture, params (string Name, object? Value)[] values)
    {
        if (values.Length == 0 || template.IndexOf('{') < 0)
        {
            return template;
        }

        var builder = new StringBuilder(template);
        foreach (var (name, value) in values)
        {
            var rendered = value switch
            {
                null => string.Empty,
                string text => text,
                IFormattable formattable => formattable.ToString(null, culture),
                _ => value.ToString() ?? string.Empty,
            };
            // Replaces every occurrence. Values later in the array also apply to text inserted by
            // earlier ones.
            builder.Replace("{" + name + "}", rendered);
        }

        return builder.ToString();
    }

    /// <summary>Every distinct <c>{name}</c> placeholder a template contains, in ordinal order.</summary>
    public static IReadOnlyList<string> Placeholders(string template)
    {
        var names = new SortedSet<string>(StringComparer.Ordinal);
        var index = 0;
        while ((index = template.IndexOf('{', index)) >= 0)
        {
            // A brace with no closing brace after it ends the scan.
            var end = template.IndexOf('}', index + 1);
            if (end < 0)
            {
                break;
            }

            var name = template[(index + 1)..end];
            // Braces holding anything other than letters, digits, ':' or '_' (such as "{ }") are
            // not placeholders.
            if (name.Length > 0 && name.All(c => char.IsLetterOrDigit(c) || c is ':' or '_'))
            {
                names.Add(name);
            }

            index = end + 1;
        }

        return names.ToArray();
    }

    public static IReadOnlyDictionary<string, string> LoadCatalog(string directory, string tag)
    {
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        // The base file is read first, and TryAdd keeps its value when the shared file repeats a
        // key.
        foreach (var name in new[] { $"{tag}.json", $"{tag}.{SharedFeature}.json" })
        {
            var path = Path.Combine(directory, name);
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                // A JSON null document loads as an empty catalog.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                    ?? new Dictionary<string, string>();
                foreach (var entry in loaded)
                {
                    merged.TryAdd(entry.Key, entry.Value);
                }
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
            {
                // Only the failing file is skipped. The other file for the same tag still loads.
                LoggingBootstrap.Warn($"Language file '{name}' could not be read ({exception.GetType().Name}); its text falls back to English.");
            }
        }

        return merged;
    }

    private static CultureInfo CultureFor(string language)
    {
        try
        {
            return CultureInfo.GetCultureInfo(GameLanguages.Find(language).CultureName);
        }
        catch (CultureNotFoundException)
        {
            // A tag without a known culture still formats, using invariant rules.
            return CultureInfo.InvariantCulture;
        }
    }

    private static IReadOnlyDictionary<string, string> IndexBySource(IReadOnlyDictionary<string, string> english)
    {
        var index = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in english)
        {
            // Only these prefixes are indexed, and empty values are never indexed.
            if (!string.IsNullOrEmpty(pair.Value) && SourcePrefixes.Any(prefix => pair.Key.StartsWith(prefix, StringComparison.Ordinal)))
            {
                index.TryAdd(pair.Value, pair.Key);
            }
        }

        return index;
    }

    private static (string Key, Regex Pattern, string[] Groups)[] CompileTemplates(IReadOnlyDictionary<string, string> english)
    {
        var compiled = new List<(string Key, Regex Pattern, string[] Groups, int Length)>();
        foreach (var pair in english)
        {
            if (!pair.Key.StartsWith(TemplatePrefix, StringComparison.Ordinal) || string.IsNullOrEmpty(pair.Value))
            {
                continue;
            }

            // Placeholders containing ':' are not captured, so the server text must contain them
            // literally.
            var groups = Placeholders(pair.Value).Where(name => !name.Contains(':')).ToArray();
            // Escaping turns "{" into "\{", which is why the replacement below searches for
            // "\\{name}".
            var pattern = Regex.Escape(pair.Value);
            foreach (var group in groups)
            {
                // Lazy between groups so two of them can share one letter; the last template segment takes the rest.
                pattern = pattern.Replace("\\{" + group + "}", "(?<" + group + ">.+?)", StringComparison.Ordinal);
            }

            try
            {
                // Anchored at both ends so a template must match the whole message. Singleline
                // lets captures span line breaks. Matching is capped at 50 ms.
                compiled.Add((pair.Key, new Regex("^" + pattern + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)), groups, pair.Value.Length));
            }
            catch (ArgumentException)
            {
            }
        }

        // The longest matching template wins, so a specific line is never shadowed by a generic one.
        return compiled.OrderByDescending(entry => entry.Length).Select(entry => (entry.Key, entry.Pattern, entry.Groups)).ToArray();
    }

    private static void EnsureInitialized()
    {
        if (!_initialized)
        {
            // Used without Initialize, the default directory loads with English selected.
            Initialize(DefaultDirectory, "en");
        }
    }

    private static void Report(string key, string language)
    {
        lock (Sync)
        {
            // Reported at most once per language and key until the next Initialize.
            if (!Reported.Add(language + ':' + key))
            {
                return;
            }
        }

        LoggingBootstrap.Warn($"Missing text '{key}' for language '{language}'.");
    }
}
