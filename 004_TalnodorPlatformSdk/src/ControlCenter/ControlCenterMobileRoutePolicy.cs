/*
 * Decides whether a method and request target may pass the authenticated Control Center mobile
 * boundary, and gives the allowed owner actions a kind. IsAllowed first rejects ambiguous targets
 * through IsUnambiguousPath. It then lowercases and splits the route, applies a deny list, and
 * tries a chain of checks, one per route surface, where the first match wins. Classify runs
 * IsAllowed again before it labels anything, so a request that is not allowed always comes out as
 * Other, and it reads subject ids from the segments with their case kept. The using directive
 * supplies NotNullWhen for IsTaskId.
 */
using System.Diagnostics.CodeAnalysis;

namespace Talnodor.Platform.Sdk.ControlCenter;

/// <summary>
/// Owns the authenticated Control Center mobile route boundary.
/// Credential, tunnel, daemon and maintenance routes are never allowed.
/// </summary>
public static class ControlCenterMobileRoutePolicy
{
    /// <summary>Task identifiers are short URL-safe identifiers.</summary>
    public const int MaxTaskIdLength = 64;

    /// <summary>
    /// Return true when the request target is a single, explicit API path. A
    /// caller-supplied absolute URL, protocol-relative URL, dot segment, raw
    /// control character, or percent-encoded separator must not be able to borrow
    /// an allowed path-authority prefix.
    /// </summary>
    public static bool IsUnambiguousPath(string path)
    {
        // Rejects forms that could change which host or route the target names: a scheme-less
        // '//host' prefix, backslashes, fragments, and control characters such as CR or LF. Null
        // also stops here, since IsNullOrWhiteSpace covers it.
        if (string.IsNullOrWhiteSpace(path) || !path.StartsWith('/') || path.StartsWith("//")
            || path.Any(char.IsControl) || path.Contains('\\') || path.Contains('#')) return false;
        // Only the part before the first '?' is checked for encodings and dot segments, so a query
        // string may still carry percent escapes such as %2F.
        var routePart = path.Split('?', 2)[0];
        // Matched case-insensitively, so %2E and %2e are both refused; because %25 is listed, a
        // double-encoded form such as %252f is refused too.
        string[] encoded = ["%2e", "%2f", "%5c", "%25", "%3f", "%23", "%00"];
        // Empty middle segments ('/api//x') and literal '.' or '..' segments are refused; a
        // segment like '..x' is not a dot segment and passes.
        return !encoded.Any(part => routePart.Contains(part, StringComparison.OrdinalIgnoreCase))
            && !routePart.Contains("//") && !routePart.Contains("://")
            && !routePart.Split('/').Any(s => s is "." or "..");
    }

    public static bool IsAllowed(string method, string path)
    {
        // The ambiguity check runs first, so every later step can assume a rooted path without
        // control characters, fragments or dot segments.
        if (!IsUnambiguousPath(path)) return false;
        // The path was already vetted above; this mainly catches a null or blank method before
        // Trim is called on it.
        if (string.IsNullOrWhiteSpace(method) || string.IsNullOrWhiteSpace(path)) return false;
        // Method matching ignores case and surrounding spaces: ' get ' becomes GET.
        var m = method.Trim().ToUpperInvariant();
        // Normalization drops the query, trailing slashes and case, so '/API/Input/Requests/?x=1'
        // is matched as '/api/input/requests'.
        var normalized = NormalizePath(path);
        var segments = Segments(normalized);
        // The deny list runs before every allow rule and matches whole segments anywhere in the
        // path, so '/api/x/daemon' is refused even if a later rule would accept it; the
        // maintenance check is a prefix test and also blocks '/api/maintenance-foo'.
        if (segments.Any(segment => segment is "creds" or "credentials" or "ngrok" or "daemon")
            || normalized.StartsWith("/api/maintenance", StringComparison.OrdinalIgnoreCase)) return false;
        // Any path under /api/agent-sessions with at least three segments is decided entirely here
        // and never reaches the later rules; the operation id in the fourth segment is not checked
        // against any format.
        if (segments.Length >= 3
            && segments[0] == "api"
            && segments[1] == "agent-sessions")
        {
            var capabilities = m == "GET" && normalized == "/api/agent-sessions/capabilities";
            // 'm is "GET" or "POST"' is a single pattern on m, so this allows GET or POST on
            // /api/agent-sessions/operations.
            var intakeOrList = segments.Length == 3 && segments[2] == "operations" && m is "GET" or "POST";
            var operationRead = segments.Length == 4 && segments[2] == "operations" && m == "GET";
            var operationEventsOrCancel = segments.Length == 5
                && segments[2] == "operations"
                && ((segments[4] == "events" && m == "GET") || (segments[4] == "cancel" && m == "POST"));
            return capabilities || intakeOrList || operationRead || operationEventsOrCancel;
        }
        // Exact root-level reads; '/health/' also matches because trailing slashes were trimmed.
        if (m == "GET" && normalized is "/health" or "/status" or "/projects") return true;
        // Anything under /api/input/ is decided here: only the seven listed exact routes pass, and
        // deeper paths or other methods fail without trying later rules.
        if (normalized.StartsWith("/api/input/", StringComparison.Ordinal))
        {
            return m switch
            {
                "GET" => normalized is "/api/input/requests" or "/api/input/history" or "/api/input/events",
                "POST" => normalized is "/api/input/prepare" or "/api/input/answer"
                    or "/api/input/challenge" or "/api/input/pause",
                _ => false
            };
        }
        // The third segment of /api/awp/{x}/prompts may be any value.
        if (m == "GET"
            && (normalized == "/api/prompt-library"
                || (segments.Length == 4 && segments[0] == "api"
                    && segments[1] == "awp" && segments[3] == "prompts")))
            return true;
        if (m == "GET" && normalized == "/v1/events/executions") return true;
        if (m == "GET" && normalized is "/api/doctor" or "/api/doctor/coverage" or "/api/doctor/latest") return true;
        // The remaining surfaces are tried in order and the first true result allows the request;
        // each receives the uppercased method and the lowercased path.
        if (IsWisdomRoute(m, normalized)) return true;
        if (IsTrainerRoute(m, normalized)) return true;
        if (IsDocumenterRoute(m, normalized)) return true;
        if (IsDesktopAgentRoute(m, normalized)) return true;
        // Session checks also get the case-preserved segments, so a task id is validated on the
        // text as sent.
        if (IsSessionRoute(m, normalized, OriginalSegments(path))) return true;
        if (IsProjectActionRoute(m, normalized)) return true;
        if (IsSupervisorRoute(m, normalized)) return true;
        if (IsApprovalsProjectionRoute(m, normalized)) return true;
        return IsOwnerDeviceRoute(m, normalized);
    }

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits and hyphens, such as 'task-42'; null, empty, a
    /// 65-character value, or one containing '_' or '.' is rejected. NotNullWhen lets callers treat
    /// value as non-null after a true result.
    /// </summary>
    public static bool IsTaskId([NotNullWhen(true)] string? value) =>
        !string.IsNullOrEmpty(value) && value.Length <= MaxTaskIdLength
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    /// <summary>Classifies the owner-facing route surface. The value is a stable
    /// discriminator, not a replacement for the authenticated route check.</summary>
    public static ControlCenterMobileRouteKind Classify(
        string method,
        string path,
        out string? subjectId)
    {
        // Cleared first so every return path, including the early Other, leaves the out value
        // defined.
        subjectId = null;
        // Only allowed requests are classified; allowed routes that have no specific kind below,
        // such as GET /health, also come out as Other.
        if (!IsAllowed(method, path)) return ControlCenterMobileRouteKind.Other;
        var m = method.Trim().ToUpperInvariant();
        var segments = Segments(NormalizePath(path));
        // Arms compare the lowercased segments exactly, and the first matching arm wins.
        var kind = m switch
        {
            "POST" when segments is { Length: 3 } && segments[0] == "api" && segments[1] == "desktop-agent"
                && segments[2] == "arm"
                => ControlCenterMobileRouteKind.DesktopAgentArmRedeem,
            "POST" when segments is { Length: 4 } && segments[0] == "api" && segments[1] == "desktop-agent"
                && segments[2] == "arm" && segments[3] == "challenge"
                => ControlCenterMobileRouteKind.DesktopAgentArmChallenge,
            "POST" when segments is { Length: 3 } && segments[0] == "api" && segments[1] == "owner-device" && segments[2] == "challenge"
                => ControlCenterMobileRouteKind.OwnerDeviceChallenge,
            "POST" when segments is { Length: 4 } && segments[0] == "api" && segments[1] == "approvals"
                && segments[2] == "hub" && segments[3] == "challenge"
                => ControlCenterMobileRouteKind.HubApprovalChallenge,
            "POST" when segments is { Length: 4 } && segments[0] == "api" && segments[1] == "approvals"
                && segments[2] == "hub" && segments[3] == "arm"
                => ControlCenterMobileRouteKind.HubApprovalArm,
            "POST" when segments is { Length: 4 } && segments[0] == "api" && segments[1] == "approvals"
                && segments[2] == "hub" && segments[3] == "decide"
                => ControlCenterMobileRouteKind.HubApprovalDecision,
            "POST" when segments is { Length: 3 } && segments[0] == "api" && segments[1] == "input" && segments[2] == "prepare"
                => ControlCenterMobileRouteKind.TerminalInputPrepare,
            "POST" when segments is { Length: 3 } && segments[0] == "api" && segments[1] == "input" && segments[2] == "answer"
                => ControlCenterMobileRouteKind.TerminalInputAnswer,
            "POST" when segments is { Length: 3 } && segments[0] == "api" && segments[1] == "input" && segments[2] == "challenge"
                => ControlCenterMobileRouteKind.TerminalInputChallenge,
            "POST" when segments is { Length: 3 } && segments[0] == "api" && segments[1] == "input" && segments[2] == "pause"
                => ControlCenterMobileRouteKind.TerminalInputPause,
            "GET" when segments is { Length: 3 } && segments[0] == "api" && segments[1] == "input"
                && segments[2] is "requests" or "history" or "events"
                => ControlCenterMobileRouteKind.TerminalInputRead,
            "GET" when segments is { Length: 3 } && segments[0] == "api" && segments[1] == "approvals"
                && segments[2] == "mobile"
                => ControlCenterMobileRouteKind.ApprovalsProjection,
            "GET" when segments is { Length: 3 } && segments[0] == "api" && segments[1] == "supervisor"
                && segments[2] == "questions"
                => ControlCenterMobileRouteKind.SupervisorQuestions,
            "POST" when segments is { Length: 3 } && segments[0] == "api" && segments[1] == "supervisor"
                && segments[2] == "answer-challenge"
                => ControlCenterMobileRouteKind.SupervisorAnswerChallenge,
            "POST" when segments is { Length: 4 } && segments[0] == "api" && segments[1] == "supervisor"
                && segments[2] == "devices" && segments[3] == "enroll"
                => ControlCenterMobileRouteKind.SupervisorEnroll,
            "POST" when segments is { Length: 5 } && segments[0] == "api" && segments[1] == "supervisor"
                && segments[2] == "questions" && segments[4] == "answer"
                => ControlCenterMobileRouteKind.SupervisorAnswer,
            "POST" when segments is { Length: 4 } && segments[0] == "v1" && segments[1] == "tasks"
                && segments[3] == "confirm"
                => ControlCenterMobileRouteKind.ExecConfirm,
            "POST" when segments is { Length: 4 } && segments[0] == "v1" && segments[1] == "tasks"
                && segments[3] == "cancel"
                => ControlCenterMobileRouteKind.TaskCancel,
            _ => ControlCenterMobileRouteKind.Other
        };
        // Task ids come from the path without lowercasing, so their case survives; for these two
        // kinds IsAllowed has already passed the id through IsTaskId in IsSessionRoute. For POST
        // '/v1/tasks/Ab-1/confirm' the subject is 'Ab-1'.
        if (kind is ControlCenterMobileRouteKind.ExecConfirm or ControlCenterMobileRouteKind.TaskCancel)
            subjectId = OriginalSegments(path)[2];
        // For /api/supervisor/questions/{id}/answer the fourth segment is the question id, also
        // case-preserved and not format-checked.
        if (kind == ControlCenterMobileRouteKind.SupervisorAnswer)
            subjectId = OriginalSegments(path)[3];
        return kind;
    }

    /// <summary>
    /// Allows GET /api/approvals/mobile and POST to the hub's challenge, arm and decide steps, the
    /// paths HubApprovalClient sends through its proxy.
    /// </summary>
    private static bool IsApprovalsProjectionRoute(string method, string path)
    {
        var segments = Segments(path);
        var projection = method == "GET" && segments?.Length == 3 && segments[0] == "api"
            && segments[1] == "approvals" && segments[2] == "mobile";
        var hubAction = method == "POST" && segments?.Length == 4 && segments[0] == "api"
            && segments[1] == "approvals" && segments[2] == "hub"
            && segments[3] is "challenge" or "arm" or "decide";
        return projection || hubAction;
    }

    private static bool IsOwnerDeviceRoute(string method, string path)
    {
        var segments = Segments(path);
        return method == "POST" && segments?.Length == 3 && segments[0] == "api"
            && segments[1] == "owner-device" && segments[2] == "challenge";
    }

    /// <summary>
    /// Accepts both 'wisdomkb' and 'weisdom' as the second segment. The three-segment reads are
    /// settled first; the switch then keys on the third segment, with guards on length and the
    /// fifth segment, so '/api/wisdomkb/engines/e1/start' allows only POST and the fourth segment
    /// is never inspected.
    /// </summary>
    private static bool IsWisdomRoute(string method, string path)
    {
        var s = Segments(path);
        if (s.Length < 3 || s[0] != "api" || s[1] is not ("wisdomkb" or "weisdom")) return false;
        if (s.Length == 3 && s[2] is "categories" or "status" or "pending")
            return method == "GET";
        // Arms for the same third segment differ by length: a three-segment 'ask' is a POST, while
        // 'ask/{id}' is a GET.
        return s[2] switch
        {
            "ask" when s.Length == 3 => method == "POST",
            "engines" when s.Length == 5 && s[4] == "configuration" =>
                method is "GET" or "PUT",
            "engines" when s.Length == 5 && s[4] == "logs" => method == "GET",
            "engines" when s.Length == 5 && s[4] == "lifecycle" =>
                method is "GET" or "POST",
            "engines" when s.Length == 5 && s[4] is "start" or "stop" or "restart" =>
                method == "POST",
            "train" when s.Length == 3 => method is "GET" or "POST",
            "train" when s.Length == 4 => method == "GET",
            "train" when s.Length == 5 && s[4] is "comment" or "save" =>
                method == "POST",
            "ask" when s.Length == 4 => method == "GET",
            "ask" when s.Length == 5 && s[4] == "decide" => method == "POST",
            "ask" when s.Length == 5 && s[4] is "cancel" or "feedback" => method == "POST",
            _ => false
        };
    }

    /// <summary>
    /// Same shape as the wisdom check: fixed three-segment reads first, then method rules per
    /// route; a 'train' id in the fourth segment is unchecked.
    /// </summary>
    private static bool IsTrainerRoute(string method, string path)
    {
        var s = Segments(path);
        if (s.Length < 3 || s[0] != "api" || s[1] != "trainer") return false;
        if (s.Length == 3 && s[2] is "state" or "decisions" or "rules" or "readiness")
            return method == "GET";
        return s[2] switch
        {
            "checkin" or "preview" or "outcome" when s.Length == 3 => method == "POST",
            "session" when s.Length == 4 && s[3] == "next" => method == "GET",
            "train" when s.Length == 3 => method is "GET" or "POST",
            "train" when s.Length == 4 => method == "GET",
            "train" when s.Length == 5 && s[4] is "comment" or "save" or "review" =>
                method == "POST",
            _ => false
        };
    }

    /// <summary>
    /// GET only: status, logs, or exactly one run id under runs, so '/api/documenter/runs' and
    /// '/api/documenter/runs/r1/x' both fail.
    /// </summary>
    private static bool IsDocumenterRoute(string method, string path)
    {
        if (method != "GET") return false;
        return path is "/api/documenter/status" or "/api/documenter/logs"
            || (path.StartsWith("/api/documenter/runs/", StringComparison.OrdinalIgnoreCase)
                && Segments(path).Length == 4);
    }

    /// <summary>
    /// Three-segment actions are settled by name; deeper paths pass only for the arm challenge, a
    /// detection preview, and per-job reads and cancel, where the id segment is unchecked.
    /// </summary>
    private static bool IsDesktopAgentRoute(string method, string path)
    {
        var s = Segments(path);
        if (s.Length < 3 || s[0] != "api" || s[1] != "desktop-agent") return false;
        if (s.Length == 3)
            return s[2] switch
            {
                "apps" or "diagnostics" => method == "GET",
                "arm" => method is "GET" or "POST",
                "disarm" or "detections" or "jobs" => method == "POST",
                _ => false
            };
        if (s[2] == "arm" && s.Length == 4 && s[3] == "challenge")
            return method == "POST";
        if (s[2] == "detections" && s.Length == 5 && s[4] == "preview")
            return method == "GET";
        // Every other four- or five-segment desktop-agent path fails here.
        if (s[2] != "jobs") return false;
        return s.Length switch
        {
            4 => method == "GET",
            5 when s[4] is "events" or "preview" => method == "GET",
            5 when s[4] == "cancel" => method == "POST",
            _ => false
        };
    }

    /// <summary>
    /// Covers state and question reads, pause, stop and answer-challenge, device enrolment, and
    /// answering question {id}; Classify gives the last three their own kinds.
    /// </summary>
    private static bool IsSupervisorRoute(string method, string path)
    {
        var s = Segments(path);
        if (s.Length < 3 || s[0] != "api" || s[1] != "supervisor") return false;
        return s.Length switch
        {
            3 => s[2] switch
            {
                "state" or "questions" => method == "GET",
                "pause" or "stop" or "answer-challenge" => method == "POST",
                _ => false
            },
            4 when s[2] == "devices" && s[3] == "enroll" && method == "POST" => true,
            5 when s[2] == "questions" && s[4] == "answer" && method == "POST" => true,
            _ => false
        };
    }

    /// <summary>
    /// '/v1/history' must match exactly; otherwise only reads, retry, confirm and cancel on
    /// /v1/tasks/{id} pass.
    /// </summary>
    private static bool IsSessionRoute(string method, string path, string[] originalSegments)
    {
        if (path == "/v1/history") return method == "GET";
        var s = Segments(path);
        if (s.Length < 2 || s[0] != "v1") return false;
        if (s[1] != "tasks") return false;
        var taskRead = s.Length == 3 && method == "GET";
        var retry = s.Length == 4 && s[3] == "retry" && method == "POST";
        // Only confirm and cancel validate the id with IsTaskId, read from the original segments
        // at the same index; reads and retry accept any third segment.
        var submit = s.Length == 4 && s[3] is "confirm" or "cancel" && method == "POST"
            && IsTaskId(originalSegments[2]);
        return taskRead || retry || submit;
    }

    /// <summary>
    /// POST only, for /api/awp/{x}/export, share or process and for /api/awp/{x}/analyzer/smell.
    /// </summary>
    private static bool IsProjectActionRoute(string method, string path)
    {
        if (method != "POST") return false;
        var s = Segments(path);
        var awp = s.Length == 4 && s[0] == "api" && s[1] == "awp"
            && s[3] is "export" or "share" or "process";
        var smell = s.Length == 5 && s[0] == "api" && s[1] == "awp" &&
                    s[3] == "analyzer" && s[4] == "smell";
        return awp || smell;
    }

    /// <summary>
    /// A route of length 0 or 1 is returned as is, so '/' stays '/' rather than trimming to empty;
    /// longer routes lose trailing slashes and are lowercased invariantly.
    /// </summary>
    private static string NormalizePath(string path)
    {
        var route = RoutePart(path);
        return route.Length <= 1 ? route : route.TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>
    /// Trims whitespace, cuts at the first '?' or '#', and roots the result: ' api/x?y ' becomes
    /// '/api/x'.
    /// </summary>
    private static string RoutePart(string path)
    {
        var route = path.Trim();
        var i = route.IndexOfAny(['?', '#']);
        if (i >= 0) route = route[..i];
        return route.StartsWith('/') ? route : '/' + route;
    }

    /// <summary>
    /// Splits the route without lowercasing; lowercasing and trailing-slash trimming never change
    /// which segments remain, so its indexes line up with the normalized split.
    /// </summary>
    private static string[] OriginalSegments(string path) => Segments(RoutePart(path));

    /// <summary>
    /// Empty and whitespace-only pieces are dropped and the rest trimmed, so '/api/x/' gives
    /// ['api','x'] and s[0] is the first real segment.
    /// </summary>
    private static string[] Segments(string path) => path.Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
