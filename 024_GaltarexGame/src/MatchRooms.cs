/*
 * Builds the battlefield lobby and match rooms of a game session and moves play between them. Each
 * constructor sets up one mode: a local scenario, a direct join to a remote host, or a
 * directory-backed battlefield. Navigate and LaunchFromStudio go through Transition, which shuts
 * down the running directors, stores the next plan in Pending, and loads a room or closes the
 * game. SetDesign then takes Pending and builds the director, input, HUD, legend and layers for
 * that room. A _navigating flag refuses further transitions until SetDesign clears it.
 * MatchVerbBar lists the verbs and key chords shown to a master or challenger seat.
 */
using System;
using System.Collections.Generic;
using TalvoVia;
using Galtarex.Accounts;
using Galtarex.Contracts;

namespace Galtarex.Game;

public sealed class MatchRooms:RoomData
{
    /// <summary>
    /// Room names listed by GetRooms, passed to LoadRoom by Transition and compared in SetDesign.
    /// </summary>
    public const string Battlefield="battlefield",Match="match";
    private readonly ScenarioDefinition? _scenario;
    private readonly ulong? _seedOverride;
    private readonly GaltarexTelemetryConfig _telemetry;
    private readonly long _pot;
    private readonly GaltarexSocialConfig _social;
    /// <summary>
    /// Set only by the join constructor; when present, the Match room connects remotely even if the
    /// pending plan names no host.
    /// </summary>
    private readonly (string Host,int Port,string Role,string Name,string ClassId,string? TalnodorUserId,string? IdentityKind)? _join;
    /// <summary>
    /// Set only by the directory constructor; together with _accounts it is required to open the
    /// Battlefield room.
    /// </summary>
    private readonly (string Host,int Port)? _directory;
    private readonly AccountService? _accounts;
    private readonly LocalSeatPlan? _localSeatPlan;
    /// <summary>
    /// Plan used for the Match room when it is designed with no pending plan; only the scenario
    /// constructor sets it.
    /// </summary>
    private readonly MatchLaunchPlan? _localBasePlan;
    private readonly GaltarexPilotsConfig _pilots=new();
    private readonly IReadOnlyList<string> _localScenarios=Array.Empty<string>();
    private readonly GaltarexClientConfig _clientConfig=new();
    public LocalBattlefieldHost LocalHost{get;}=new();
    public bool BrowseRequested{get;set;}
    public bool HostRequested{get;set;}
    public bool BrowsePublic{get;set;}
    public (string Host,int Port)? SelectedDirectory{get;set;}
    public MatchRooms(ScenarioDefinition scenario,ulong? seedOverride=null,GaltarexTelemetryConfig? telemetry=null,long pot=1000,GaltarexSocialConfig? social=null,string role="master",string classId="",GaltarexPilotsConfig? pilots=null){_scenario=scenario;_seedOverride=seedOverride;_telemetry=telemetry??new();_pot=pot;_social=social??new();_pilots=pilots??new();_localSeatPlan=LocalSeatPlan.Create(role,classId,null);_localBasePlan=new MatchLaunchPlan{Scenario=scenario,Seed=seedOverride,Pot=pot,Role=role,ClassId=classId};}
    public MatchRooms(string host,int port,string role,string displayName,string classId="",string? talnodorUserId=null,string? identityKind=null){_join=(host,port,role,displayName,classId,talnodorUserId,identityKind);_telemetry=new();_social=new();}
    /// <summary>
    /// Directory mode keeps a fixed pot of 1000 and leaves the scenario, seat plan and base plan
    /// unset.
    /// </summary>
    public MatchRooms(string directoryHost,int directoryPort,AccountService accounts,IReadOnlyList<string> localScenarios,GaltarexTelemetryConfig? telemetry=null,GaltarexSocialConfig? social=null,GaltarexClientConfig? clientConfig=null,GaltarexPilotsConfig? pilots=null){_directory=(directoryHost,directoryPort);_accounts=accounts;_localScenarios=localScenarios;_telemetry=telemetry??new();_pot=1000;_clientConfig=clientConfig??new();_social=social??new();_pilots=pilots??new();}
    public MatchLaunchPlan? Pending{get;set;}
    public MatchLaunchPlan? ActiveLocalPlan{get;private set;}
    public bool BattlefieldLaunched{get;private set;}
    public bool CanOpenBattlefield=>_directory is not null&&_accounts is not null;
    public bool CanReplay=>MatchReplayPolicy.CanReplay(ActiveLocalPlan,Remote is not null);
    public bool CanReplayAsMaster(MatchOutcome outcome)=>MatchReplayPolicy.CanReplayAsMaster(ActiveLocalPlan,Remote is not null,outcome);
    /// <summary>
    /// Set by Transition and cleared only in SetDesign, so while a room change is in flight
    /// Navigate and LaunchFromStudio return false.
    /// </summary>
    private bool _navigating;
    public bool Navigate(MatchNavigationAction action,MatchOutcome outcome=MatchOutcome.Pending)
    {
        if(_navigating)return false;
        // Replay reuses the active plan unchanged, ReplayAsMaster copies it with the master role
        // and an empty class, Leave yields null, and any other action or failed guard also yields
        // null.
        var plan=action switch{MatchNavigationAction.Replay when CanReplay=>ActiveLocalPlan,MatchNavigationAction.ReplayAsMaster when CanReplayAsMaster(outcome)=>ActiveLocalPlan!with{Role="master",ClassId=string.Empty},MatchNavigationAction.Leave=>null,_=>(MatchLaunchPlan?)null};
        // Only Leave may continue with a null plan; a refused replay returns false without
        // shutting anything down.
        if(action!=MatchNavigationAction.Leave&&plan is null)return false;
        // Leaving returns to the Battlefield when the current match was launched from it,
        // otherwise the null room closes the game; a plan always loads Match.
        return Transition(plan,plan is null?(BattlefieldLaunched?Battlefield:null):Match);
    }
    /// <summary>
    /// A null plan means opening the battlefield, which needs a directory and accounts.
    /// </summary>
    public bool LaunchFromStudio(MatchLaunchPlan? plan){if(plan is null&&!CanOpenBattlefield)return false;return Transition(plan,plan is null?Battlefield:Match);}
    private bool Transition(MatchLaunchPlan? next,string? room)
    {
        if(_navigating)return false;
        _navigating=true;
        // All three directors are shut down before the room changes; whichever are null are
        // skipped.
        Director?.Shutdown();Remote?.Shutdown();BattlefieldDirector?.Shutdown();
        // Pending is set before the room loads so SetDesign can read it.
        Pending=next;
        if(room is not null)TalvoVia.Game.ActiveGame.LoadRoom(room);else TalvoVia.Game.ActiveGame.Close();
        return true;
    }
    public MatchDirector? Director{get;private set;}
    public MasterTool? SmokeInitialTool{get;set;}
    public string? SmokeBattlefieldPanel{get;set;}
    public string? RigOverridePath{get;set;}
    public RemoteMatchDirector? Remote{get;private set;}
    public BattlefieldDirector? BattlefieldDirector{get;private set;}
    public UnitLayer? UnitLayer{get;private set;}
    public override IReadOnlyList<string> GetRooms()=>new[]{Battlefield,Match};
    public override void SetDesign(string roomName)
    {
        // Clearing the guard and every director reference first means a room never exposes objects
        // from the previous one.
        _navigating=false;
        Director=null;Remote=null;BattlefieldDirector=null;UnitLayer=null;
        if(roomName==Battlefield)
        {
            // A directory picked at runtime overrides the one given to the constructor.
            var endpoint=SelectedDirectory??_directory!.Value;
            var battlefield=new BattlefieldDirector(this,endpoint.Host,endpoint.Port,_accounts!,_localScenarios,_clientConfig);
            BattlefieldDirector=battlefield;
            var screen=new BattlefieldScreen(battlefield);
            battlefield.Screen=screen;
            if(SmokeBattlefieldPanel is{} panel)battlefield.OpenPanelForSmoke(panel);
            // Battlefield director at depth -1000, screen at -800 and legend at -1100, the same
            // depths the Match room uses for its director, HUD and legend.
            PutInstance(battlefield,(short)-1000);
            PutInstance(screen,(short)-800);
            var battlefieldLegend=new ControlLegendOverlay(()=>ControlAudience.Battlefield);
            battlefield.Legend=battlefieldLegend;
            PutInstance(battlefieldLegend,(short)-1100);
            return;
        }
        if(roomName!=Match)return;
        var plan=Pending;
        // Pending is consumed once, so a later redesign without a new transition falls back to the
        // constructor's defaults.
        Pending=null;
        // With no plan this is false, so a later Leave closes the game instead of reopening the
        // battlefield.
        BattlefieldLaunched=plan?.ReturnToBattlefield??false;
        IMatchView view;MasterHud hud;ControlLegendOverlay legend;
        // Remote play is chosen when the plan names a host or the join constructor was used; a
        // plan host takes precedence over _join.
        if(plan?.Host!=null||_join is not null)
        {
            var remote=plan?.Host!=null
                ?new RemoteMatchDirector(plan.Host,plan.Port,plan.Role,plan.Name,plan.ClassId,plan.TalnodorUserId,plan.IdentityKind,plan.PublicAdmission,plan.PublicClient)
                :new RemoteMatchDirector(_join!.Value.Host,_join.Value.Port,_join.Value.Role,_join.Value.Name,_join.Value.ClassId,_join.Value.TalnodorUserId,_join.Value.IdentityKind);
            // Clearing the local plan keeps replay from relaunching an earlier local match.
            Remote=remote;ActiveLocalPlan=null;
            if(SmokeInitialTool is{} initialTool)remote.ActiveTool=initialTool;
            view=(IMatchView)remote;hud=new MasterHud(view,this);
            // The audience is read through the view on every call, so the legend follows the seat
            // as it changes.
            legend=new ControlLegendOverlay(()=>view.IsMasterSeat?ControlAudience.Master:ControlAudience.Challenger);
            PutInstance(remote,(short)-1000);
            // Only the exact role "master" gets MasterInput; any other role string gets challenger
            // input.
            if((plan?.Role??_join!.Value.Role)=="master")PutInstance(new MasterInput(remote,remote,this,hud,legend),(short)-900);else PutInstance(new ChallengerInputReader(remote,remote,this,hud,legend),(short)-900);
        }
        else
        {
            // Without a plan the constructor's seat plan is used, falling back to a master seat
            // when none was built.
            var local=plan is null?(_localSeatPlan??LocalSeatPlan.Create("master")):LocalSeatPlan.Create(plan.Role,plan.ClassId,plan.Name);
            // Recording the plan that was launched lets Replay and ReplayAsMaster relaunch it.
            ActiveLocalPlan=plan??_localBasePlan!;
            var director=plan is null?new MatchDirector(_scenario!,_seedOverride,_telemetry,_pot,_social,local,_pilots):new MatchDirector(plan.Scenario,plan.Seed,_telemetry,plan.Pot,_social,local,_pilots);
            Director=director;
            if(SmokeInitialTool is{} initialTool)director.ActiveTool=initialTool;
            view=(IMatchView)director;
            hud=new MasterHud(view,this);
            legend=new ControlLegendOverlay(()=>view.IsMasterSeat?ControlAudience.Master:ControlAudience.Challenger);
            PutInstance(director,(short)-1000);
            // Unlike the remote path, the input class here follows the director's seat rather than
            // the role string.
            if(director.IsMasterSeat)PutInstance(new MasterInput(director,director,this,hud,legend),(short)-900);else PutInstance(new ChallengerInputReader(director,director,this,hud,legend),(short)-900);
        }
        // Arena, trap, unit and camera layers are built from the view the same way for both paths.
        PutInstance(new ArenaLayer(view),1000);PutInstance(new TrapLayer(view),500);
        var units=new UnitLayer(view,RigOverridePath);UnitLayer=units;PutInstance(units,0);
        PutInstance(new CameraRig(view,hud.Inspection),-500);PutInstance(hud,(short)-800);PutInstance(legend,(short)-1100);
    }
}

public static class MatchVerbBar
{
    /// <summary>
    /// Builds the ordered verb list: seat-specific verbs first, then ready, help and leave for both
    /// seats.
    /// </summary>
    public static IReadOnlyList<MatchVerb> For(bool isMaster,IReadOnlyList<string> creatorSlots,MasterTool activeTool,bool returnsToBattlefield)
    {
        var verbs=new List<MatchVerb>();
        if(!isMaster)
        {
            verbs.Add(new MatchVerb("move",ControlLegend.Move.Chord,"move"));
            verbs.Add(new MatchVerb("run",ControlLegend.Run.Chord,"run"));
            verbs.Add(new MatchVerb("jump",ControlLegend.Jump.Chord,"jump"));
            verbs.Add(new MatchVerb("swing",ControlLegend.ChallengerPrimary.Chord,"swing"));
            verbs.Add(new MatchVerb("cast",ControlLegend.Cast.Chord,"cast"));
            verbs.Add(new MatchVerb("camera","MMB/wheel","pan/zoom"));
        }
        else
        {
            // Triggers are capped at the smaller count; with 5 creator slots and 3 trigger keys
            // only trigger-0 to trigger-2 are added.
            int triggerCount=Math.Min(creatorSlots.Count,ControlLegend.Triggers.Keys.Count);
            // Each trigger's key text is its one-based index and its label is the slot name, so
            // slot 0 shows key "1".
            for(int index=0;index<triggerCount;index++)verbs.Add(new MatchVerb($"trigger-{index}",$"{index+1}",creatorSlots[index],true));
            // The primary label follows the active tool: Spawn places a unit, Trap places a trap,
            // and every other tool possesses.
            string primaryLabel=activeTool switch{MasterTool.Spawn=>"place unit",MasterTool.Trap=>"place trap",_=>"possess"};
            verbs.Add(new MatchVerb("primary",ControlLegend.MasterPrimary.Chord,primaryLabel));
            verbs.Add(new MatchVerb("release",ControlLegend.Release.Chord,"release",true));
            verbs.Add(new MatchVerb("steer",ControlLegend.Move.Chord,"steer"));
            verbs.Add(new MatchVerb("swing",ControlLegend.MasterAttack.Chord,"swing"));
            verbs.Add(new MatchVerb("camera","MMB/wheel","pan/zoom"));
            verbs.Add(new MatchVerb("tool",ControlLegend.Tool.Chord,"tool",true));
            verbs.Add(new MatchVerb("pick-prev","[","prev",true));
            verbs.Add(new MatchVerb("pick-next","]","next",true));
        }
        verbs.Add(new MatchVerb("ready",ControlLegend.Ready.Chord,"ready",true));
        verbs.Add(new MatchVerb("help",ControlLegend.Help.Chord,"help",true));
        // The exit verb reads "leave" when the match returns to the battlefield and "close"
        // otherwise, matching Navigate's Leave handling.
        verbs.Add(new MatchVerb("leave",ControlLegend.ExitMatch.Chord,returnsToBattlefield?"leave":"close",true));
        return verbs;
    }
}
