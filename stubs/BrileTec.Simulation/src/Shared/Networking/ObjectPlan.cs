// A stand-in for the BrileTec simulation engine's object-plan transport, written from the callers in this repository.
namespace BrileTec.Shared.Networking;

/// <summary>Whether a snapshot carries the arena's object plan whole or refers to one the client holds.</summary>
public enum ObjectPlanTransportMode
{
    Full,
    Reference,
}

/// <summary>The client's acknowledgement of a plan; -1 as the client id means not yet acknowledged.</summary>
public sealed record ObjectPlanReceipt(int ClientId, int Revision, string Hash);

/// <summary>The plan a Reference snapshot points at.</summary>
public sealed record ObjectPlanStateReference(int Revision, string Hash);
