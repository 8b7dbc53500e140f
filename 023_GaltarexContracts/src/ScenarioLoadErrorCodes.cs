/*
 * Holds fixed string codes for the ways a scenario load can fail; as constants, their values are
 * copied into any code that references them at compile time.
 */
namespace Galtarex.Contracts;

public static class ScenarioLoadErrorCodes
{
    public const string NotFound = "SCENARIO_NOT_FOUND";
    public const string InvalidContent = "SCENARIO_INVALID_CONTENT";
    public const string AccessDenied = "SCENARIO_ACCESS_DENIED";
    public const string IoFailure = "SCENARIO_IO_FAILURE";
    public const string InvalidPath = "SCENARIO_INVALID_PATH";
    public const string CatalogUnavailable = "SCENARIO_CATALOG_UNAVAILABLE";
}
