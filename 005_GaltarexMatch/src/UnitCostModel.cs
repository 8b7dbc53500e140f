namespace Galtarex.Match;

/// <summary>The income cost of a hired unit — resolved when the hire enqueues its spawn.</summary>
public static class UnitCostModel
{
    /// <summary>Income cost from the creature's published profile: tank + (damage × speed-weight), rounded, minimum 1.</summary>
    public static int Evaluate(float maxHealth, float attackDamage, float moveSpeed)
    {
        var health = MathF.Max(0f, maxHealth);
        var damage = MathF.Max(0f, attackDamage);
        // A missing/zero speed still weighs the damage term at a small floor.
        var speedWeight = MathF.Max(0.1f, moveSpeed);
        // With health 150, damage 10 and speed 3.2, the raw cost is 150/15 + 5×1 = 15.
        var raw = (health / 15f) + ((damage / 2f) * (speedWeight / 3.2f));
        // MathF.Round rounds midpoints to even, so a raw 2.5 costs 2.
        return Math.Max(1, (int)MathF.Round(raw));
    }
}
