using System.Net;
using System.Text.Json;

namespace Talnodor.Platform.Sdk.Auth;

/// <summary>A platform call answered with a failure status; Message holds the platform's error text.</summary>
public sealed class TalnodorApiException(HttpStatusCode statusCode, string message, string? errorCode = null, string? submissionState = null)
    : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public string? ErrorCode { get; } = errorCode;
    public string? SubmissionState { get; } = submissionState;
}

public static class TalnodorIdentityClient
{
    /// <summary>The "error" text of a platform error body, or a generic message when there is none.</summary>
    public static string ReadError(string? body)
    {
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                if (JsonSerializer.Deserialize(body, SdkJsonContext.Default.TalnodorError)?.Error is { Length: > 0 } error) return error;
            }
            catch (JsonException) { }
        }
        return "The platform request failed.";
    }
}
