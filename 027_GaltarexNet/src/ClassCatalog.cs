namespace Galtarex.Net;

/// <summary>
/// Settles the class a challenger seat plays from the classes the content carries.
/// </summary>
public static class ClassCatalog
{
    /// <summary>
    /// The requested class in the catalog's own spelling when the catalog carries it; otherwise
    /// (none requested, or one the catalog lacks) the default kit, the first listed class; empty
    /// when the catalog is empty.
    /// </summary>
    public static string Resolve(string? requested, IReadOnlyList<string> available)
    {
        if (!string.IsNullOrWhiteSpace(requested))
        {
            foreach (var classId in available)
            {
                if (string.Equals(classId, requested.Trim(), StringComparison.OrdinalIgnoreCase)) return classId;
            }
        }

        return available.Count > 0 ? available[0] : string.Empty;
    }
}
