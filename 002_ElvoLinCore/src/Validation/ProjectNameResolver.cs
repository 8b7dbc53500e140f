/*
 * Maps a caller-supplied name onto an existing key of a project's clip, stance or bone-mask
 * dictionary, or onto a bone name, while tolerating surrounding whitespace and letter-case
 * differences. Every public entry point funnels into TryResolveKey. That method prefers an exact
 * ordinal match and otherwise accepts a case-insensitive match only when exactly one exists. Bone
 * resolution also accepts "origin" in any casing, even when no bone has that name. The OrDefault
 * variants fall back to the first key in dictionary enumeration order and return null only when
 * the dictionary is empty.
 */
namespace ElvoLin.Core.Validation;
using System;
using System.Collections.Generic;
using System.Linq;
using ElvoLin.Core.Models;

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

    public static bool TryResolveClipName(ElvoLinProject project, string? requestedName, out string resolvedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        return TryResolveDictionaryKey(project.Clips, requestedName, out resolvedName);
    }

    public static bool TryResolveStanceName(ElvoLinProject project, string? requestedName, out string resolvedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        return TryResolveDictionaryKey(project.Stances, requestedName, out resolvedName);
    }

    public static bool TryResolveBoneMaskName(ElvoLinProject project, string? requestedName, out string resolvedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        return TryResolveDictionaryKey(project.BoneMasks, requestedName, out resolvedName);
    }

    public static bool TryResolveBoneName(
        IReadOnlyCollection<BoneDefinition> bones,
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
        // A null bone collection turns into a null key sequence, which TryResolveKey treats as
        // empty, so only the origin fallback below can then succeed.
        if (TryResolveKey(bones?.Select(bone => bone.Name), requestedName, out resolvedName))
        {
            return true;
        }

        string? normalized = requestedName?.Trim();
        if (!string.IsNullOrWhiteSpace(normalized) &&
            normalized.Equals("origin", StringComparison.OrdinalIgnoreCase))
        {
            // The canonical lowercase spelling is returned instead of the caller's text, so "
            // ORIGIN " resolves to "origin".
            resolvedName = "origin";
            return true;
        }

        resolvedName = string.Empty;
        return false;
    }

    public static string? ResolveClipNameOrDefault(ElvoLinProject project, string? requestedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (TryResolveClipName(project, requestedName, out string resolvedName))
        {
            return resolvedName;
        }

        // This is reached for a blank, unknown or ambiguous request.
        return project.Clips.Keys.FirstOrDefault();
    }

    public static string? ResolveStanceNameOrDefault(ElvoLinProject project, string? requestedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (TryResolveStanceName(project, requestedName, out string resolvedName))
        {
            return resolvedName;
        }

        return project.Stances.Keys.FirstOrDefault();
    }

    public static string? ResolveBoneMaskNameOrDefault(ElvoLinProject project, string? requestedName)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (TryResolveBoneMaskName(project, requestedName, out string resolvedName))
        {
            return resolvedName;
        }

        return project.BoneMasks.Keys.FirstOrDefault();
    }

    private static bool TryResolveKey(
        IEnumerable<string>? keys,
        string? requestedName,
        out string resolvedName)
    {
        // Assigned first so every failing path leaves the out value empty rather than partially
        // set.
        resolvedName = string.Empty;
        if (string.IsNullOrWhiteSpace(requestedName))
        {
            return false;
        }

        string normalized = requestedName.Trim();
        var caseInsensitiveMatches = new List<string>();
        foreach (string key in keys ?? Enumerable.Empty<string>())
        {
            // An exact match returns immediately, even if case-insensitive matches were collected
            // from earlier keys.
            if (key.Equals(normalized, StringComparison.Ordinal))
            {
                resolvedName = key;
                return true;
            }

            if (key.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                caseInsensitiveMatches.Add(key);
            }
        }

        // Ambiguity is rejected instead of guessed. With keys "Walk" and "WALK", a request for
        // "walk" collects two matches and fails, while "Walk" succeeds through the exact branch.
        if (caseInsensitiveMatches.Count == 1)
        {
            resolvedName = caseInsensitiveMatches[0];
            return true;
        }

        return false;
    }
}
