/*
 * Immutable records carry feedback data: items with status, assignee and version, reports with
 * evidence samples, evidence completion and receipt messages, and item events.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Feedback;

public sealed record FeedbackItemView(
    Guid Id, int ProjectId, string GameId, string Title, string Category, string Status, string AssigneeUserId, long Version,
    DateTimeOffset UpdatedUtc, bool CanManage, Guid? AttemptId = null, string WorkReference = null);
/// <summary>
/// EvidencePending defaults to false when omitted and is a separate flag from EvidenceTruncated.
/// </summary>
public sealed record FeedbackReportView(
    Guid Id, string Comment, string Origin, string BuildSha256, string RunId, string ScenarioId, DateTimeOffset CreatedUtc,
    bool EvidenceTruncated, IReadOnlyList<FeedbackSample> Samples, bool EvidencePending = false);
/// <summary>
/// Only the attachment ids are carried.
/// </summary>
public sealed record FeedbackEvidenceCompletion(IReadOnlyList<Guid> AttachmentIds);
public sealed record FeedbackEvidenceReceipt(Guid SubmissionId, int ReceivedScreenshots);
/// <summary>
/// Delivery is optional and defaults to null.
/// </summary>
public sealed record FeedbackEventView(long Id, Guid ItemId, string Kind, string Detail, DateTimeOffset CreatedUtc, string Delivery = null);
