/*
 * Provides small value types and string helpers for weapon families. It converts combat weapon
 * types and free-text names into family strings, and it decides which families count as wielded.
 * ClipChoice pairs a preferred clip name with a fallback, plus an optional gait and a ground speed
 * that defaults to NaN. SwingPick records an actor, a start tick and a previous value.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talnodor.TopDown.Aldeto;

public readonly record struct ClipChoice(string Preferred,string Fallback,string? Gait=null,float GroundSpeed=float.NaN);
public static class WeaponFamily
{
    public const string Unarmed="", Sword="sword", Dagger="dagger", Greatsword="greatsword", Axe="axe", Mace="mace", Spear="spear", Staff="staff", Bow="bow", Crossbow="crossbow", Claw="claw";
    /// <summary>
    /// Only Bow, Spear, Claw, Axe and Unarmed have their own mapping; any other weapon type becomes
    /// Sword.
    /// </summary>
    public static string Of(CombatCore.Attacks.WeaponType type)=>type switch{CombatCore.Attacks.WeaponType.Bow=>Bow,CombatCore.Attacks.WeaponType.Spear=>Spear,CombatCore.Attacks.WeaponType.Claw=>Claw,CombatCore.Attacks.WeaponType.Axe=>Axe,CombatCore.Attacks.WeaponType.Unarmed=>Unarmed,_=>Sword};
    /// <summary>
    /// Blank input gives null and "unarmed" gives Unarmed. Other names must match a non-empty All
    /// entry, ignoring case, and unknown names give null.
    /// </summary>
    public static string? Parse(string? name)=>string.IsNullOrWhiteSpace(name)?null:string.Equals(name,"unarmed",System.StringComparison.OrdinalIgnoreCase)?Unarmed:All.FirstOrDefault(x=>x.Length>0&&string.Equals(x,name,System.StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Bow, Crossbow, Claw and Unarmed are not wielded.
    /// </summary>
    public static bool IsWielded(string family)=>family is Sword or Spear or Staff or Dagger or Greatsword or Axe or Mace;
    public static IReadOnlyList<string> All { get; } = new[] { Unarmed, Sword, Dagger, Greatsword, Axe, Mace, Spear, Staff, Bow, Claw, Crossbow };
}
public readonly record struct SwingPick(int ActorId,int StartTick,string Previous);
