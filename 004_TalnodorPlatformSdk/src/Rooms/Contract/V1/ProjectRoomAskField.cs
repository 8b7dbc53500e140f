/*
 * Pairs an ask field name with a route; EffectiveProxyName uses ProxyName when set, otherwise
 * Name.
 */
#nullable disable
#pragma warning disable 1591

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomAskField(string Name, ProjectRoomAskFieldRoute Route, string ProxyName = null)
{
    public string EffectiveProxyName => ProxyName ?? Name;
}
