namespace Talnodor.Platform.Sdk.Feedback;

/// <summary>Receipt for claiming one feedback item.</summary>
public sealed record FeedbackClaimReceipt(
    Guid ItemId,
    Guid AttemptId,
    long Version,
    DateTimeOffset ExpiresUtc);

/// <summary>One member in a reusable feedback team.</summary>
public sealed record FeedbackTeamMember(
    string UserId,
    string DisplayName,
    string Role,
    bool EmailSubscribed);

/// <summary>Read model for a reusable feedback team.</summary>
public sealed record FeedbackTeamView(
    Guid Id,
    string Name,
    IReadOnlyList<FeedbackTeamMember> Members,
    long Version = 1,
    IReadOnlyList<int>? ProjectIds = null);

/// <summary>Input for creating a reusable feedback team.</summary>
public sealed record FeedbackTeamCreate(Guid OperationId, string Name);

/// <summary>Input for adding or updating one team member.</summary>
public sealed record FeedbackTeamMemberUpdate(
    Guid OperationId,
    long Version,
    string UserId,
    string Role,
    bool EmailSubscribed);

/// <summary>Input for attaching a reusable team to a project.</summary>
public sealed record FeedbackProjectBinding(
    Guid OperationId,
    int ProjectId,
    Guid TeamId,
    string OwnerUserId,
    string GameId,
    Guid? RunnerInstanceId = null,
    long TeamVersion = 1);
