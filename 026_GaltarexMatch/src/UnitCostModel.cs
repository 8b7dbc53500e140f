namespace Galtarex.Match;

/// <summary>
/// Deterministic unit cost from stat block (per story 0050). Higher HP, damage, and move
/// speed cost more; the shape is a stable whole-number value suitable for a point budget.
/// </summary>
public static class UnitCostModel
{
    /// <summary>
    /// Cost = maxHealth / 15 + (attackDamage / 2) * (moveSpeed / 3.2), rounded to the nearest
    /// whole number, floored at 1.
    /// </summary>
    public static int Evaluate(float maxHealth, float attackDamage, float moveSpeed)
    {
        // Negative stats count as zero, and speed is held at 0.1 or above.
        var health = MathF.Max(0f, maxHealth);
        var dps = MathF.Max(0f, attackDamage);
        var speed = MathF.Max(0.1f, moveSpeed);
        // Example: health 150, damage 8, speed 3.2 gives 10 + 4 * 1 = 14.
        var raw = health / 15f + (dps / 2f) * (speed / 3.2f);
        // MathF.Round uses banker's rounding, so 2.5 rounds to 2; the floor keeps every unit
        // priced at least 1.
        return Math.Max(1, (int)MathF.Round(raw));
    }
}
