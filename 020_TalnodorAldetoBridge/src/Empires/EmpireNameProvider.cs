using Talnodor.Aldeto.Bridge.Content;

namespace Talnodor.Aldeto.Bridge.Empires;

/// <summary>
/// Resolution order: (1) <paramref name="accountEmpireName"/> explicit override;
/// (2) a human-name pool selected by declared account <paramref name="culture"/>;
/// (3) the pool stored under <see cref="DefaultPoolKey"/>;
/// (4) the built-in default colour-army list ("Army Blue" for a blue empire).
/// Indexes mod pool size. Unknown <c>culture</c> values fall through to the default pool.
/// </summary>
public sealed class EmpireNameProvider
{
    /// <summary>Key in <c>content.empireNames.pools</c> used when no culture matches.</summary>
    public const string DefaultPoolKey = "__default";

    /// <summary>
    /// Built-in default colour-army pool, indexed by slot.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultColorArmies =
    [
        "Army Red", "Army Blue", "Army Green", "Army Gold", "Army Black",
        "Army White", "Army Purple", "Army Orange", "Army Teal", "Army Grey",
    ];

    private readonly EmpireNamePools _pools;

    public EmpireNameProvider(EmpireNamePools? pools = null) => _pools = pools ?? new EmpireNamePools();

    /// <summary>
    /// Slot may be any int, including negative; it only picks an index within the chosen pool.
    /// </summary>
    public string Resolve(int slot, string? accountEmpireName = null, string? culture = null)
    {
        // Never echo an empty or whitespace-only name back as a resolved name.
        if (!string.IsNullOrWhiteSpace(accountEmpireName))
        {
            // Returned as given, without trimming.
            return accountEmpireName;
        }

        // Culture lookup uses the pools dictionary's own key comparer; an empty pool falls through
        // instead of dividing by zero.
        if (culture is not null && _pools.Pools.TryGetValue(culture, out var named) && named.Count > 0)
        {
            return named[Mod(slot, named.Count)];
        }

        if (_pools.Pools.TryGetValue(DefaultPoolKey, out var defaultPool) && defaultPool.Count > 0)
        {
            return defaultPool[Mod(slot, defaultPool.Count)];
        }

        return DefaultColorArmies[Mod(slot, DefaultColorArmies.Count)];
    }

    private static int Mod(int value, int count)
    {
        // C# % keeps the dividend's sign: -1 % 10 is -1, so adding count gives 9 and the index
        // stays in range.
        var m = value % count;
        return m < 0 ? m + count : m;
    }
}
