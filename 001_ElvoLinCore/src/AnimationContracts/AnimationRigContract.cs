/*
 * Describes what a host's animation import must match and fingerprints it with SHA-256.
 * FromProject copies bones, clips and stances from a project, then calls Seal, which stores
 * ComputeHash in ContractHash. The hash reflects the contract only as it was at the last Seal, so
 * any later change to these collections needs another Seal.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ElvoLin.Core.Models;

namespace ElvoLin.Core.AnimationContracts;

/// <summary>
/// Import contract between a host and a game rig. The contract fingerprint
/// covers the skeleton, clips, stances and runtime limits.
/// </summary>
public sealed class AnimationRigContract
{
    /// <summary>Stable host key, for example "example-host".</summary>
    public required string AssetKey { get; init; }

    /// <summary>Target rig schema key.</summary>
    public required string TargetRigId { get; init; }

    /// <summary>Schema version shared by host and game.</summary>
    public required int ContractVersion { get; init; }

    public List<BoneDefinition> TargetSkeleton { get; init; } = new();
    public Dictionary<string, AnimationClipContract> Clips { get; init; } = new(StringComparer.Ordinal);
    public HashSet<string> RequiredStances { get; init; } = new(StringComparer.Ordinal);
    public HashSet<string> AllowedTranslationBones { get; init; } = new(StringComparer.Ordinal);
    public List<string> ReviewClips { get; init; } = new();
    public List<float> ReviewAnglesDegrees { get; init; } = new() { 0, 45, 90 };
    public AnimationRuntimeLimits RuntimeLimits { get; init; } = new();
    public string ContractHash { get; set; } = "";

    /// <summary>
    /// Every field is hashed with a length prefix: four bytes from BitConverter, then the UTF-8
    /// bytes. This keeps neighbouring fields apart, so "ab","c" and "a","bc" give different
    /// digests. Null is written as the text &lt;null&gt;. The result is 64 lowercase hex
    /// characters.
    /// </summary>
    public string ComputeHash()
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        static void Add(string? value, IncrementalHash hash)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "<null>");
            hash.AppendData(BitConverter.GetBytes(bytes.Length));
            hash.AppendData(bytes);
        }
        // Floats are hashed by bit pattern as eight hex digits, for example 1.0f as 3f800000, so
        // 0.0 and -0.0 give different hashes.
        static void AddFloat(float value, IncrementalHash hash) => Add(BitConverter.SingleToInt32Bits(value).ToString("x8", CultureInfo.InvariantCulture), hash);
        Add(AssetKey, hash); Add(TargetRigId, hash);
        Add(ContractVersion.ToString(CultureInfo.InvariantCulture), hash);
        // Bones are hashed in list order, so reordering the skeleton changes the hash.
        foreach (var bone in TargetSkeleton)
        {
            Add(bone.Name, hash);
            Add(bone.Parent, hash);
            foreach (var value in bone.Offset ?? Array.Empty<float>()) AddFloat(value, hash);
            // Offset and rest rotation values are not length-prefixed as arrays, so this marker
            // separates the two sequences.
            Add("rest", hash);
            foreach (var value in bone.RestRotationDegrees ?? Array.Empty<float>()) AddFloat(value, hash);
            int exactLength = bone.Length is { } lengthValue ? BitConverter.SingleToInt32Bits(lengthValue) : 0;
            // A null length is hashed as the null marker; otherwise its bit pattern is hashed, and
            // the 0 fallback is never used.
            Add(bone.Length is null ? null : exactLength.ToString("x8", CultureInfo.InvariantCulture), hash);
            Add(bone.RenderOrder.ToString(CultureInfo.InvariantCulture), hash);
        }
        // Clips and events are sorted by ordinal key, so dictionary insertion order does not
        // change the hash, while phases keep their stored order.
        foreach (var (name, clip) in Clips.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            Add(name, hash);
            AddFloat(clip.TotalDurationSeconds, hash);
            Add(clip.Loop ? "1" : "0", hash);
            foreach (var pair in clip.Events.OrderBy(pair => pair.Key, StringComparer.Ordinal)) { Add(pair.Key, hash); AddFloat(pair.Value, hash); }
            foreach (var phase in clip.Phases) { Add(phase.Stance, hash); AddFloat(phase.Fraction, hash); Add(phase.Ease, hash); }
            var attack = clip.AttackPhases;
            // The marker tells a clip with no attack phases apart from one whose fractions happen
            // to match.
            Add(attack is null ? "no-attack" : "attack", hash);
            if (attack is not null) { AddFloat(attack.WindupFraction, hash); AddFloat(attack.StrikeFraction, hash); AddFloat(attack.RecoveryFraction, hash); AddFloat(attack.HitFraction, hash); }
        }
        // The sets are sorted before hashing, while ReviewClips and ReviewAnglesDegrees are hashed
        // in list order.
        foreach (var value in RequiredStances.Order(StringComparer.Ordinal)) Add(value, hash);
        foreach (var value in AllowedTranslationBones.Order(StringComparer.Ordinal)) Add(value, hash);
        foreach (var value in ReviewClips) Add(value, hash);
        foreach (var value in ReviewAnglesDegrees) AddFloat(value, hash);
        Add(RuntimeLimits.MaxProjectBytes.ToString(CultureInfo.InvariantCulture), hash);
        Add(RuntimeLimits.MaxSourceFileBytes.ToString(CultureInfo.InvariantCulture), hash);
        Add(RuntimeLimits.MaxExtractedArchiveBytes.ToString(CultureInfo.InvariantCulture), hash);
        Add(RuntimeLimits.MaxArchiveEntries.ToString(CultureInfo.InvariantCulture), hash);
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    public void Seal() => ContractHash = ComputeHash();

    public static AnimationRigContract FromProject(string assetKey, string targetRigId, int contractVersion,
        ElvoLinProject project, IEnumerable<string>? allowedTranslationBones = null, IEnumerable<string>? reviewClips = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        var contract = new AnimationRigContract { AssetKey = assetKey, TargetRigId = targetRigId, ContractVersion = contractVersion };
        if (project.Bones is not null) contract.TargetSkeleton.AddRange(project.Bones);
        // Every stance used by any clip phase becomes required, and repeats collapse in the set.
        foreach (var (name, clip) in project.Clips)
        {
            contract.Clips[name] = AnimationClipContract.FromClip(clip);
            foreach (var stance in clip.Phases) contract.RequiredStances.Add(stance.Stance);
        }
        if (allowedTranslationBones is not null) contract.AllowedTranslationBones.UnionWith(allowedTranslationBones);
        // With no review list given, all clip names are used, sorted ordinally.
        contract.ReviewClips.AddRange(reviewClips ?? project.Clips.Keys.Order(StringComparer.Ordinal));
        // Sealing comes last, so the hash covers every field set above.
        contract.Seal();
        return contract;
    }
}
