using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

/// <summary>A resident decision model's answer: how the call went and, when it did, its proposal.</summary>
public sealed record ResidentDecisionResult(ModelPlanStatus Status, ResidentDecisionProposal? Proposal);
