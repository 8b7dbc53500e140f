using System;
using System.Collections.Generic;

namespace Talnodor.TopDown.Aldeto;

/// <summary>
/// Aldeto' weapon roster. CombatCore's <c>WeaponType</c> is the family AND the
/// reach at once, so naming this axis by taking that type's name would conflate
/// the two: clip choice keys on the family, the damage bar on the reach.
/// <c>Of</c> maps on the family deliberately, so that a longer blade later is a
/// reach change and never a missing clip.
/// </summary>
public static class WeaponFamily {
    /// <summary>
    /// Empty, so Locomotion emits bare clip names such as "idle" with no suffix.
    /// </summary>
    public const string Unarmed = "";
    public const string Sword = "sword";
    public const string Dagger = "dagger";
    public const string Greatsword = "greatsword";
    public const string Axe = "axe";
    public const string Mace = "mace";
    public const string Spear = "spear";
    public const string Staff = "staff";
    public const string Bow = "bow";
    public const string Claw = "claw";

    /// <summary>Unarmed has no wielding wire form; every other family does.</summary>
    public static string Of(CombatCore.Attacks.WeaponType type) => type switch {
        CombatCore.Attacks.WeaponType.Bow => Bow,
        CombatCore.Attacks.WeaponType.Spear => Spear,
        CombatCore.Attacks.WeaponType.Unarmed => Unarmed,
        CombatCore.Attacks.WeaponType.Claw => Claw,
        // An axe is its own family with its own clip pair.
        CombatCore.Attacks.WeaponType.Axe => Axe,
        _ => Sword,
    };

    /// <summary>The inverse of <see cref="WieldingTable.Label"/>: the same spellings the
    /// operator already learned, plus <c>unarmed</c> which the label gives to the
    /// empty string. Null for anything that is not a family, so a rejected name
    /// never becomes a stance change.</summary>
    public static string? Parse(string? name) {
        // "unarmed" is matched by name because the empty Unarmed value cannot be typed; the loop
        // skips it for the same reason.
        if (string.IsNullOrWhiteSpace(name)) return null;
        if (string.Equals(name, "unarmed", StringComparison.OrdinalIgnoreCase)) return Unarmed;
        foreach (string family in All)
            if (family.Length > 0 && string.Equals(family, name, StringComparison.OrdinalIgnoreCase)) return family;
        return null;
    }

    /// <summary>Whether the family is a held weapon; bare hands, bows and claws are not.</summary>
    public static bool IsWielded(string family) => family switch {
        Sword or Spear or Staff or Dagger or Greatsword or Axe or Mace => true,
        _ => false,
    };

    /// <summary>Every family that can be held, unarmed first. Owned in source rather than inferred from the
    /// <see cref="UnitClipSelector.SwingStyles"/> keys.</summary>
    public static IReadOnlyList<string> All { get; } = [Unarmed, Sword, Dagger, Greatsword, Axe, Mace, Spear, Staff, Bow, Claw];
}
