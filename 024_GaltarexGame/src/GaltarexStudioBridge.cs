/*
 * Turns a Studio scenario request into a room launch and reports runtime counters back. Launch
 * accepts either "battlefield" or a "<catalog>:<role>" target. It validates the target, loads the
 * catalog scenario and hands a launch plan to the rooms, and each rejection returns an error code
 * with recovery text. Snapshot reads the rooms' unit diagnostics, tick and network link without
 * changing them.
 */
using System;
using System.Collections.Generic;
using TalvoVia;
using Galtarex.Contracts;

namespace Galtarex.Game;

public static class GaltarexStudioBridge{
    public static StudioBridgeResult Launch(MatchRooms rooms,StudioScenarioRequest request){
        var target=request.Name?.Trim()??string.Empty;
        // Matching ignores case and surrounding whitespace, so " Battlefield " qualifies; passing
        // null to LaunchFromStudio requests the Battlefield room itself.
        if(string.Equals(target,"battlefield",StringComparison.OrdinalIgnoreCase)){
            if(!rooms.CanOpenBattlefield)
                return StudioBridgeResult.Error("BATTLEFIELD_UNAVAILABLE","Launch Galtarex without --scenario or --join to review the Battlefield room.");
            if(!rooms.LaunchFromStudio(null))
                return StudioBridgeResult.Error("NAVIGATION_IN_PROGRESS","Wait for the current room transition, then retry.");
            return StudioBridgeResult.Ok(new{launched="battlefield"});
        }

        // The last colon splits the target, so a catalog name may contain colons:
        // "arena:v2:Master" gives catalog "arena:v2" and role "master". A leading colon, a
        // trailing colon or no colon at all is rejected.
        var separator=target.LastIndexOf(':');
        if(separator<=0||separator==target.Length-1)
            return StudioBridgeResult.Error("SCENARIO_FORMAT_INVALID","Use 'battlefield' or '<catalog-name>:master|challenger'.");
        var catalogName=target[..separator];
        var role=target[(separator+1)..].ToLowerInvariant();
        if(role is not "master" and not "challenger")
            return StudioBridgeResult.Error("SCENARIO_ROLE_INVALID","Choose ':master' or ':challenger'.");
        var loaded=ScenarioLoader.TryLoadByName(catalogName);
        if(loaded.Scenario is not{} scenario)
            return StudioBridgeResult.Error(loaded.ErrorCode??"SCENARIO_NOT_FOUND",loaded.RecoveryText+" Catalog scenario '"+catalogName+"' was not loaded.");
        // A negative seed means no fixed seed; the plan returns to the Battlefield only if that
        // room can be opened now.
        var plan=new MatchLaunchPlan{Scenario=scenario,Role=role,Name="Studio",Seed=request.Seed<0?null:(ulong)request.Seed,ReturnToBattlefield=rooms.CanOpenBattlefield};
        if(!rooms.LaunchFromStudio(plan))
            return StudioBridgeResult.Error("NAVIGATION_IN_PROGRESS","Wait for the current room transition, then retry.");
        return StudioBridgeResult.Ok(new{catalog=catalogName,role,seed=request.Seed});
    }

    public static StudioRuntimeSnapshot Snapshot(TalvoVia.Game game,MatchRooms rooms){
        var unit=rooms.UnitLayer?.Diagnostics??null;
        // The local director's tick takes priority over the remote one, and with neither the tick
        // is 0; unit counters also read 0 without a unit layer.
        var tick=rooms.Director?.CurrentTick??rooms.Remote?.CurrentTick??0;
        var values=new Dictionary<string,double>(StringComparer.Ordinal){
            ["match.tick"]=tick,
            ["units.visible"]=unit?.Visible??0,
            ["units.culled"]=unit?.Culled??0,
            ["units.posed"]=unit?.Posed??0,
            ["units.fallback"]=unit?.Fallback??0,
            ["rig.bones"]=unit?.Bones??0,
            ["rig.vertices"]=unit?.Vertices??0,
            ["rig.batchRuns"]=unit?.BatchRuns??0};
        // Link counters appear only for remote matches.
        if(rooms.Remote is not null){
            values["link.pingMs"]=rooms.Remote.PingMilliseconds;
            values["link.pingPeakMs"]=rooms.Remote.PeakPingMilliseconds;
            values["link.snapshotsReceived"]=rooms.Remote.SnapshotsReceived;
            values["link.snapshotsCoalesced"]=rooms.Remote.SnapshotsCoalesced;
            values["link.bytesReceived"]=rooms.Remote.BytesReceived;
        }
        return new(rooms.ActiveLocalPlan?.Scenario?.Name??rooms.Remote?.ScenarioName,game.ActiveRoom?.RoomName,values,DateTimeOffset.UtcNow);
    }
}
