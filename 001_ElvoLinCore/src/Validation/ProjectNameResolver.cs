/*
 * Maps a requested name onto the exact spelling of an existing key for clips, stances, bone masks
 * or bones. Every resolver funnels into TryResolveKey. That method trims the request and prefers
 * an exact ordinal match. Failing that, it accepts a case-insensitive match only when exactly one
 * key fits. Bone lookups also accept "origin" when no bone key matches. The OrDefault variants
 * fall back to the project dictionary's first key. No state is kept between calls.
 */
using System.Linq;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.Validation;

public static class ProjectNameResolver
{
    public static bool TryResolveDictionaryKey<TValue>(
        IReadOnlyDictionary<string, TValue> values,
        string? requestedName,
        out string resolvedName)
    {
        ArgumentNullException.ThrowIfNull(values);
        return TryResolveKey(values.Keys, requestedName, out resolvedName);
    }

    public static bool TryResolveClipName(
        ElvoLinProject project,
        string? requestedName,
        out string resolvedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        return TryResolveDictionaryKey(project.Clips, requestedName, out resolvedName);
    }

    public static bool TryResolveStanceName(
        ElvoLinProject project,
        string? requestedName,
        out string resolvedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        return TryResolveDictionaryKey(project.Stances, requestedName, out resolvedName);
    }

    public static bool TryResolveBoneMaskName(
        ElvoLinProject project,
        string? requestedName,
        out string resolvedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        return TryResolveDictionaryKey(project.BoneMasks, requestedName, out resolvedName);
    }

    public static bool TryResolveBoneName(
        IReadOnlyCollection<BoneDefinition>? bones,
        string? requestedName,
        out string resolvedName)
    {
        return TryResolveBoneLikeName(bones, requestedName, out resolvedName);
    }

    public static bool TryResolveBoneLikeName(
        IReadOnlyCollection<BoneDefinition>? bones,
        string? requestedName,
        out string resolvedName)
    {
        // A null bone collection reaches TryResolveKey as null, which is treated as an empty key
        // set, so only the "origin" fallback below can then succeed.
        if (TryResolveKey(bones?.Select(bone => bone.Name), requestedName, out resolvedName))
        {
            return true;
        }

        // Only reached when no bone key matched, so an actual bone named "Origin" is returned with
        // its own spelling first; otherwise " ORIGIN " resolves to lowercase "origin".
        var trimmed = requestedName?.Trim();
        if (!string.IsNullOrWhiteSpace(trimmed) && trimmed.Equals("origin", StringComparison.OrdinalIgnoreCase))
        {
            resolvedName = "origin";
            return true;
        }

        resolvedName = string.Empty;
        return false;
    }

    public static string? ResolveClipNameOrDefault(
        ElvoLinProject project,
        string? requestedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        // When resolution fails, this yields the first clip key in the dictionary's enumeration
        // order, or null if the project has no clips.
        return TryResolveClipName(project, requestedName, out var resolvedName)
            ? resolvedName
            : project.Clips.Keys.FirstOrDefault();
    }

    public static string? ResolveStanceNameOrDefault(
        ElvoLinProject project,
        string? requestedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        return TryResolveStanceName(project, requestedName, out var resolvedName)
            ? resolvedName
            : project.Stances.Keys.FirstOrDefault();
    }

    public static string? ResolveBoneMaskNameOrDefault(
        ElvoLinProject project,
        string? requestedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        return TryResolveBoneMaskName(project, requestedName, out var resolvedName)
            ? resolvedName
            : project.BoneMasks.Keys.FirstOrDefault();
    }

    private static bool TryResolveKey(
        IEnumerable<string>? keys,
        string? requestedName,
        out string resolvedName)
    {
        // Set before any check so that every false return leaves resolvedName empty rather than
        // unassigned.
        resolvedName = string.Empty;
        if (string.IsNullOrWhiteSpace(requestedName))
        {
            return false;
        }

        var trimmedRequest = requestedName.Trim();
        var ordinalMatches = new List<string>();
        // An exact match returns immediately, even after case-insensitive matches were collected.
        // With keys "Walk" and "walk", a request of "walk" returns "walk", while "WALK" finds two
        // case-insensitive matches and fails.
        foreach (var key in keys ?? Enumerable.Empty<string>())
        {
            if (key.Equals(trimmedRequest, StringComparison.Ordinal))
            {
                resolvedName = key;
                return true;
            }

            if (key.Equals(trimmedRequest, StringComparison.OrdinalIgnoreCase))
            {
                ordinalMatches.Add(key);
            }
        }

        // More than one case-insensitive match is ambiguous, so resolution fails instead of
        // picking one.
        if (ordinalMatches.Count == 1)
        {
            resolvedName = ordinalMatches[0];
            return true;
        }

        return false;
    }
}
