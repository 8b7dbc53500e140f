/*
 * Decides whether a native client may send a given HTTP method to a given path, using a fixed
 * allowlist. IsAllowed first runs IsUnambiguousPath on the raw string. It then uppercases the
 * method, reduces the path to a lowercase route without query or trailing slash, and splits that
 * route into segments. A deny list of segment names and the maintenance prefix is checked before
 * any allow rule. Fixed routes and the per-area helpers are then tried in turn, and anything
 * unmatched is refused.
 */
namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>Single WP10 allowlist shared by native clients and wrapper tests.</summary>
public static class ControlCenterMobileRoutePolicy
{
    /// <summary>
    /// Rejects ambiguous path spellings before route matching can split or
    /// normalize them into a privileged shape. Exact routes receive this check
    /// through <see cref="IsAllowed"/>; future pattern helpers must do the same.
    /// </summary>
    public static bool IsUnambiguousPath(string path)
    {
        // The path must start with exactly one slash, because a leading "//" reads as a
        // network-path reference naming a host; a backslash or '#' can be split differently by
        // other parsers.
        if (string.IsNullOrWhiteSpace(path) ||
            !path.StartsWith('/') ||
            path.StartsWith("//", StringComparison.Ordinal) ||
            path.Any(char.IsControl) ||
            path.Contains('\\') ||
            path.Contains('#'))
        {
            return false;
        }
        // Only the part before the first '?' is checked below, so encoded or doubled characters
        // inside the query string do not cause rejection.
        var authority = path.Split('?', 2)[0];
        // Percent-encoded dot, slash, backslash, percent, '?', '#' and NUL are refused in any
        // letter case, so "/a/%2E%2E/b" fails even though it has no literal dot segment.
        string[] encodedAmbiguities = ["%2e", "%2f", "%5c", "%25", "%3f", "%23", "%00"];
        if (encodedAmbiguities.Any(ambiguity =>
                authority.Contains(ambiguity, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        // Doubled slashes and "." or ".." segments are refused because Segments drops empty
        // entries, and a dot segment could be resolved into a different route further on.
        return !authority.Contains("//", StringComparison.Ordinal) &&
            !authority.Contains("://", StringComparison.Ordinal) &&
            !authority.Split('/').Any(segment => segment is "." or "..");
    }

    public static bool IsAllowed(string method, string path)
    {
        // This runs on the untrimmed input, so a path with leading whitespace fails here because
        // it does not start with '/'.
        if (!IsUnambiguousPath(path))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(method) || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        // Later comparisons use uppercase literals, so "get " and "GET" are treated alike.
        var normalizedMethod = method.Trim().ToUpperInvariant();
        var route = NormalizePath(path);
        var segments = Segments(route);
        // Deny rules run before every allow rule, so "/api/wisdomkb/creds" is refused even if a
        // helper would otherwise match it. The maintenance check is a prefix match and also
        // catches longer names that start with it.
        if (segments.Any(segment =>
                segment is "creds" or "credentials" or "ngrok" or "daemon") ||
            route.StartsWith("/api/maintenance", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any route of three or more segments under /api/agent-sessions is decided here and never
        // reaches the later helpers. For example, POST /api/agent-sessions/operations/abc/cancel
        // has five segments ending in "cancel", so it is allowed, while GET on the same route is
        // not.
        if (segments.Length >= 3 && segments[0] == "api" && segments[1] == "agent-sessions")
        {
            return (normalizedMethod == "GET" && route == "/api/agent-sessions/capabilities") ||
                ((segments.Length == 3 && segments[2] == "operations") &&
                 normalizedMethod is "GET" or "POST") ||
                (segments.Length == 4 && segments[2] == "operations" &&
                 normalizedMethod == "GET") ||
                (segments.Length == 5 && segments[2] == "operations" &&
                    ((segments[4] == "events" && normalizedMethod == "GET") ||
                     (segments[4] == "cancel" && normalizedMethod == "POST")));
        }

        if (normalizedMethod == "GET" && route is "/health" or "/status" or "/projects")
        {
            return true;
        }

        // && binds tighter than ||, so both branches require GET; the second accepts
        // /api/awp/{any}/prompts.
        if (normalizedMethod == "GET" && route is "/api/prompt-library" ||
            (normalizedMethod == "GET" &&
                segments.Length == 4 && segments[0] == "api" && segments[1] == "awp" &&
                segments[3] == "prompts"))
        {
            return true;
        }

        if (normalizedMethod == "GET" && route == "/v1/events/executions")
        {
            return true;
        }
        if (normalizedMethod == "GET" && route is "/api/doctor" or "/api/doctor/coverage")
        {
            return true;
        }

        // Each helper receives the uppercased method and the lowercased route, so their literal
        // comparisons do not depend on the letter case of the original path.
        return IsWisdomRoute(normalizedMethod, route) ||
               IsTrainerRoute(normalizedMethod, route) ||
               IsDocumenterRoute(normalizedMethod, route) ||
               IsDesktopAgentRoute(normalizedMethod, route) ||
               IsSessionRoute(normalizedMethod, route) ||
               IsProjectActionRoute(normalizedMethod, route);
    }

    private static bool IsWisdomRoute(string method, string path)
    {
        var segments = Segments(path);
        // Both "wisdomkb" and "weisdom" are accepted as the second segment and share the same
        // rules.
        if (segments.Length < 3 || segments[0] != "api" ||
            segments[1] is not ("wisdomkb" or "weisdom"))
        {
            return false;
        }
        // These three leaf names return directly, so a POST to them is refused instead of falling
        // through to the rules below.
        if (segments.Length == 3 && segments[2] is "categories" or "status" or "pending")
        {
            return method == "GET";
        }
        // Allowed shapes are: POST ask; POST engines/{id}/start or stop; GET or POST train; GET
        // train/{id}; POST train/{id}/comment or save; GET ask/{id}; and POST ask/{id}/decide.
        return (segments[2] == "ask" && segments.Length == 3 && method == "POST") ||
               (segments[2] == "engines" && segments.Length == 5 &&
                segments[4] is "start" or "stop" && method == "POST") ||
               (segments[2] == "train" &&
                (segments.Length == 3 ? method is "GET" or "POST" :
                 segments.Length == 4 ? method == "GET" :
                 segments.Length == 5 && segments[4] is "comment" or "save" && method == "POST")) ||
               (segments[2] == "ask" && segments.Length == 4 &&
                method == "GET") ||
               (segments[2] == "ask" && segments.Length == 5 &&
                segments[4] == "decide" && method == "POST");
    }

    private static bool IsTrainerRoute(string method, string path)
    {
        var segments = Segments(path);
        if (segments.Length < 3 || segments[0] != "api" || segments[1] != "trainer")
        {
            return false;
        }
        // Under /api/trainer, three-segment leaves split into read-only and post-only sets;
        // train/{id} is readable, and its comment, save or review children accept POST.
        return (segments.Length == 3 && segments[2] is "state" or "decisions" or "rules" && method == "GET") ||
               (segments.Length == 3 && segments[2] is "checkin" or "preview" or "outcome" && method == "POST") ||
               (segments.Length == 3 && segments[2] == "train" && method is "GET" or "POST") ||
               (segments.Length == 4 && segments[2] == "train" && method == "GET") ||
               (segments.Length == 4 && segments[2] == "session" && segments[3] == "next" && method == "GET") ||
               (segments.Length == 5 && segments[2] == "train" && segments[4] is "comment" or "save" or "review" && method == "POST");
    }

    /// <summary>
    /// The prefix test together with exactly four segments admits only /api/documenter/runs/{id}.
    /// The trailing slash is already stripped, so /api/documenter/runs itself does not match the
    /// prefix.
    /// </summary>
    private static bool IsDocumenterRoute(string method, string path) =>
        method == "GET" &&
        (path == "/api/documenter/status" ||
         path == "/api/documenter/logs" ||
         (path.StartsWith("/api/documenter/runs/", StringComparison.OrdinalIgnoreCase) &&
          Segments(path).Length == 4));

    private static bool IsDesktopAgentRoute(string method, string path)
    {
        var segments = Segments(path);
        if (segments.Length < 3 || segments[0] != "api" || segments[1] != "desktop-agent")
        {
            return false;
        }
        // A bare leaf is mapped per name to its permitted methods; unknown leaves fall to false.
        if (segments.Length == 3)
        {
            return segments[2] switch
            {
                "apps" or "diagnostics" => method == "GET",
                "arm" => method is "GET" or "POST",
                "disarm" or "detections" or "jobs" => method == "POST",
                _ => false
            };
        }
        return segments[2] == "arm" && segments.Length == 4 &&
                   segments[3] == "challenge" && method == "POST" ||
               segments[2] == "detections" && segments.Length == 5 &&
                   segments[4] == "preview" && method == "GET" ||
               (segments[2] == "jobs" &&
                (segments.Length == 4 && method == "GET" ||
                 segments.Length == 5 && segments[4] is "events" or "preview" && method == "GET" ||
                 segments.Length == 5 && segments[4] == "cancel" && method == "POST"));
    }

    /// <summary>
    /// WP10A is intentionally narrow: only durable history and bounded task
    /// recovery surfaces are reachable from the client.
    /// </summary>
    private static bool IsSessionRoute(string method, string path)
    {
        // This compares against the normalized route, so "/V1/History/" also matches.
        if (path == "/v1/history")
        {
            return method == "GET";
        }
        var segments = Segments(path);
        if (segments.Length < 2 || segments[0] != "v1")
        {
            return false;
        }
        if (segments[1] == "tasks")
        {
            // Allows GET /v1/tasks/{id} and POST /v1/tasks/{id}/confirm or retry; /v1/tasks alone
            // is refused.
            return (segments.Length == 3 && method == "GET") ||
                   (segments.Length == 4 && segments[3] is "confirm" or "retry" &&
                    method == "POST");
        }
        return false;
    }

    private static bool IsProjectActionRoute(string method, string path)
    {
        if (method != "POST")
        {
            return false;
        }
        var segments = Segments(path);
        // The third segment of /api/awp/{id} is not checked; only the action name after it
        // matters.
        return (segments.Length == 4 && segments[0] == "api" && segments[1] == "awp" &&
                segments[3] is "export" or "share" or "process") ||
               (segments.Length == 5 && segments[0] == "api" && segments[1] == "awp" &&
                segments[3] == "analyzer" && segments[4] == "smell");
    }

    private static string NormalizePath(string path)
    {
        var trimmed = path.Trim();
        // Query and fragment are cut before trimming and lowercasing, so "/API/Trainer/State/?x=1"
        // becomes "/api/trainer/state".
        var queryStart = trimmed.IndexOfAny(['?', '#']);
        if (queryStart >= 0)
        {
            trimmed = trimmed[..queryStart];
        }
        if (!trimmed.StartsWith('/'))
        {
            trimmed = "/" + trimmed;
        }
        // Root stays "/". Only TrimEnd on non-root paths to avoid "" vs "/" mismatches.
        if (trimmed.Length <= 1)
        {
            return trimmed;
        }
        return trimmed.TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>
    /// Empty entries are dropped and each entry is trimmed, so the leading slash yields no segment
    /// and "/api/trainer/state" gives three segments.
    /// </summary>
    private static string[] Segments(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries |
            StringSplitOptions.TrimEntries);
}
