/*
 * Builds review recipes for a fixed set of sample rigs. Create sends a sample id to one of three
 * builders: Spatial for the 3D humanoid, Creature for the quadruped and spider, and Planar for the
 * two 2D humanoids. Each builder creates a project, checks that the requested clip exists, and
 * fills the recipe. The recipe gets its requirements, its start stance (the last phase of the idle
 * clip), its phase names, a cycle count of 3 for looping clips and 1 otherwise, and its evaluation
 * context and capture settings. Planar also scales its own geometry and derives its requirement
 * set and quality profile from the scaled bone offsets.
 */
using System.Linq;
namespace ElvoLin.Core.Animation;

public static class AnimationReviewSamples
{
    /// <summary>
    /// The limb-ratio check runs before the id switch, so an unknown id with a ratio other than 1
    /// gets the limb-ratio error. For example, Create("spider_3d", limbRatio: 1.2f) throws for
    /// limbRatio, and the comparison against 1f is exact.
    /// </summary>
    public static AnimationReviewRecipe Create(string sampleId = "humanoid_3d", string clipName="walk", float scale=1f, float limbRatio=1f) => sampleId != "humanoid_3d" && limbRatio != 1f ? throw new System.ArgumentException("Only humanoid_3d declares a limb-ratio control.", nameof(limbRatio)) : sampleId switch {
        "humanoid_3d" => Spatial(clipName, scale, limbRatio), "quadruped_3d" => Creature("quadruped", clipName, scale), "spider_3d" => Creature("spider", clipName, scale), "humanoid_platform_2d" => Planar("platform_humanoid", clipName, scale), "humanoid_topdown_2d" => Planar("top_down_humanoid", clipName, scale), _ => throw new System.ArgumentException("Select an AnimationReviewSamples.SampleIds entry.") };
    public static AnimationReviewRecipe Planar(string templateId="platform_humanoid", string clipName="walk", float scale=1f) {
        // IsFinite rejects NaN and infinities, and both bounds are inclusive.
        if(!float.IsFinite(scale)||scale<.1f||scale>10)throw new System.ArgumentException("Planar sample scale must be .1..10.",nameof(scale));
        var isPlatform=templateId=="platform_humanoid"; var project=templateId switch{"platform_humanoid"=>CreatePlanarPlatform(),"top_down_humanoid"=>TopDownAnimationLibrary.CreateProject(),_=>throw new System.ArgumentException("Select platform_humanoid or top_down_humanoid.",nameof(templateId))};
        // Only bone lengths and positions are scaled, and each Offset array is replaced with a
        // scaled copy.
        foreach(var bone in project.Bones){bone.Offset=bone.Offset.Select(v=>v*scale).ToArray();if(bone.Length.HasValue)bone.Length*=scale;}
        // Stance translations scale with the bones, and rotations stay in degrees, so a scaled rig
        // keeps the same posture.
        foreach(var rot in project.Stances.Values.SelectMany(s=>s.D3.Values)){if(rot.Px.HasValue)rot.Px*=scale;if(rot.Py.HasValue)rot.Py*=scale;if(rot.Pz.HasValue)rot.Pz*=scale;}
        // The clip is looked up after scaling. The item set uses case-sensitive matching: any name
        // containing "bow" gives "bow", the five listed names give "unarmed", and anything else,
        // such as "attack", gives "declared-by-host".
        if(!project.Clips.TryGetValue(clipName,out var selectedClip))throw new System.ArgumentException("Select an existing planar sample clip.",nameof(clipName)); var familyId=isPlatform?"humanoid_platform_2d":"humanoid_topdown_2d"; var declaredItemSet=clipName.Contains("bow",System.StringComparison.Ordinal)?"bow":clipName is "idle" or "walk" or "run" or "jump" or "death"?"unarmed":"declared-by-host";
        // The "idle" indexer throws if the project has no idle clip. Distinct is needed because a
        // clip can reuse a stance, and ToDictionary rejects duplicate keys. Each stance maps to
        // the text after its last dot, so "x.y" maps to "y". The capture uses a single zero angle
        // in planar view.
        return new AnimationReviewRecipe{Id=familyId+"."+clipName,Revision="1",RigId=familyId,Project=project,ClipName=clipName,Requirements=PlanarRequirements(project,familyId,isPlatform,scale),InitialStance=project.Clips["idle"].Phases.Last().Stance,QualityProfile=PlanarQualityProfile(project,familyId),PhaseDivisions=2,Cycles=selectedClip.Loop?3:1,
            PhaseNames=selectedClip.Phases.Select(p=>p.Stance).Distinct().ToDictionary(n=>n,n=>System.Linq.Enumerable.Last(n.Split('.'))),
            Context=new ElvoLin.Core.Quality.MotionEvaluationContext{Action=clipName,Family=isPlatform?"platform-humanoid":"topdown-compact",Loadout=declaredItemSet,Scenario="authored-xy-plane",CycleDurationSeconds=selectedClip.Loop?selectedClip.TotalDur:null},
            Capture=new AnimationReviewCapture{ViewMode="planar",Angles=new float[1],RequireTopView=false,AppearancePreset="default-"+familyId,ItemSet=declaredItemSet}};
    }
    /// <summary>
    /// Every bone gets a rotation rule. Only parented bones with a non-zero offset get a segment
    /// rule, with a tolerance of 0.1% of the rest length. For example, an offset of (0, 0.3, 0.4)
    /// gives a length of 0.5 and a tolerance of 0.0005.
    /// </summary>
    private static ElvoLin.Core.Quality.PoseQualityProfile PlanarQualityProfile(ElvoLin.Core.Models.ElvoLinProject project,string id){var profile=new ElvoLin.Core.Quality.PoseQualityProfile{Id=id+".geometry.v1",Family="custom"};foreach(var bone in project.Bones){profile.Rotations.Add(new ElvoLin.Core.Quality.QualityRotationRule{Joint=bone.Name});var length=System.MathF.Sqrt(bone.Offset.Sum(v=>v*v));if(!string.IsNullOrWhiteSpace(bone.Parent)&&length>1e-6f)profile.Segments.Add(new ElvoLin.Core.Quality.QualitySegmentRule{Start=bone.Parent!,End=bone.Name,RestLength=length,Tolerance=length*.001f});}return profile;}
    /// <summary>
    /// The frame has Y up and Z forward. Mirroring happens across X for the platform rig and across
    /// Y for the top-down rig. Each bone binds to itself with an identity rotation, and its Z
    /// projection must stay within ±1e-4 of the authored plane.
    /// </summary>
    private static ElvoLin.Core.Quality.MotionRequirementSet PlanarRequirements(ElvoLin.Core.Models.ElvoLinProject project,string id,bool platform,float scale){var set=new ElvoLin.Core.Quality.MotionRequirementSet{Id=id+".declared-plane",Revision="1",Frame=new ElvoLin.Core.Quality.MotionRigFrame{Up=new[]{0f,1,0},Forward=new[]{0f,0,1},MirrorNormal=platform?new[]{1f,0,0}:new[]{0f,1,0},ReferenceLength=scale}};foreach(var bone in project.Bones){set.Bindings[bone.Name]=bone.Name;set.Parents[bone.Name]=string.IsNullOrWhiteSpace(bone.Parent)?null:bone.Parent;set.BindLocalRotations[bone.Name]=new[]{0f,0,0,1};set.Requirements.Add(new ElvoLin.Core.Quality.MotionRequirement{Id="plane."+bone.Name,Explanation="The explicitly planar reference stays in its authored XY plane.",Bundle="rig",Gate=true,Units="reference",Check=new ElvoLin.Core.Quality.MotionRequirementCheck{Kind="band",Min=-1e-4,Max=1e-4,Value=new ElvoLin.Core.Quality.MotionValue{Kind="projection",Joint=bone.Name,Axis=new[]{0f,0,1}}}});
// Unlike the quality profile, this also covers zero-length sockets, because the 1e-6*scale floor
// keeps the band open. With d=0 and scale=1 the band is [0, 1e-6]. With d=0.5 the band is [0.4995,
// 0.5005], and the minimum is clamped at zero.
if(!string.IsNullOrWhiteSpace(bone.Parent)){var d=System.Math.Sqrt(bone.Offset.Sum(v=>v*v));var tol=System.Math.Max(1e-6*scale,d*.001);set.Requirements.Add(new ElvoLin.Core.Quality.MotionRequirement{Id="segment."+bone.Name,Explanation="The declared parent/child distance preserves the reference bind geometry, including coincident sockets.",Bundle="rig",Gate=true,Check=new ElvoLin.Core.Quality.MotionRequirementCheck{Kind="band",Min=System.Math.Max(0,d-tol),Max=d+tol,Value=new ElvoLin.Core.Quality.MotionValue{Kind="distance",Joint=bone.Parent,OtherJoint=bone.Name}}});}}
    // This check applies only to an unarmed idle. The joint names get "l_" and "r_" prefixes,
    // giving seven pairs on the platform rig and five on the top-down rig.
    set.Requirements.Add(new ElvoLin.Core.Quality.MotionRequirement{Id="idle.declared-symmetry",Bundle="locomotion",Explanation="Unarmed idle mirrors the explicitly paired joints in this reference's declared frame.",AppliesTo=new ElvoLin.Core.Quality.MotionApplicability{Actions=new(){"idle"},Loadouts=new(){"unarmed"}},Units="reference",Check=new ElvoLin.Core.Quality.MotionRequirementCheck{Kind="mirror",Tolerance=.005,Pairs=(platform?new[]{"shoulder","upperarm","forearm","hand","thigh","shin","foot"}:new[]{"shoulder","arm","frontarm","hand","grip"}).Select(n=>new ElvoLin.Core.Quality.MotionJointPair{Left="l_"+n,Right="r_"+n}).ToList()}});
    // Only the platform rig gets foot-plant checks, one for each side. They apply at the final
    // stage of walk, run and jump, and have only an upper bound on the contact residual.
    if(platform)foreach(var support in new[]{"l","r"})set.Requirements.Add(new ElvoLin.Core.Quality.MotionRequirement{Id="contact."+support+"-plant",Explanation="When the host marks this support active, its actual foot stays on the host-owned contact seat.",Bundle="locomotion",Gate=true,Units="reference",AppliesTo=new ElvoLin.Core.Quality.MotionApplicability{Stages=new(){"final"},Actions=new(){"walk","run","jump"}},Check=new ElvoLin.Core.Quality.MotionRequirementCheck{Kind="band",Max=.015,Value=new ElvoLin.Core.Quality.MotionValue{Kind="contact-residual",Channel=support+"_plant"}}});
    return set;}
    private static ElvoLin.Core.Models.ElvoLinProject CreatePlanarPlatform()
    {
        // The builder's vector offsets are copied into plain float arrays for the project's bone
        // definitions.
        var project = new ElvoLin.Core.Models.ElvoLinProject { FormatVersion = 2, Bones = SkeletonBuilder.BuildPlatformHumanoid().Bones.Select(b => new ElvoLin.Core.Models.BoneDefinition { Name = b.Name, Parent = b.Parent, Offset = new[] { b.Offset.X, b.Offset.Y, b.Offset.Z } }).ToList() };
        // Compile returns a new project, so each call reassigns the captured project, and later
        // Pose calls read its bones. Every phase gets a Fraction of 1.
        void Add(string name,float duration,bool loop,params (string,ElvoLin.Core.Models.StanceData)[] phases)
        { project=MotionTrajectoryAuthoring.Compile(project,new MotionTrajectoryClip{Name=name,DurationSeconds=duration,Loop=loop,Phases=phases.Select(p=>new MotionTrajectoryPhase{Name=p.Item1,Fraction=1,Pose=p.Item2}).ToList()});}
        // Pose gives every bone a rotation first, so the named lookups throw if the rig has none
        // of these bones. The arms counter-swing at 0.65 of the stride, and strike moves only the
        // left upper arm. Each shin bends only while its own thigh swings forward, and crouch
        // flexes the legs. For example, crouch .12 gives thighs of 14.4 and shins of -28.8.
        ElvoLin.Core.Models.StanceData Pose(float stride=0,float lift=0,float crouch=0,float strike=0,float fall=0){var s=new ElvoLin.Core.Models.StanceData();foreach(var b in project.Bones)s.D3[b.Name]=new ElvoLin.Core.Models.BoneRotation3D();s.D3["origin"].Py=lift-crouch;s.D3["origin"].Rz=fall;s.D3["l_upperarm"].Rz=-80-stride*.65f+strike;s.D3["r_upperarm"].Rz=80+stride*.65f;s.D3["l_forearm"].Rz=-10;s.D3["r_forearm"].Rz=10;s.D3["l_thigh"].Rz=stride+crouch*120;s.D3["r_thigh"].Rz=-stride+crouch*120;s.D3["l_shin"].Rz=-System.MathF.Max(0,stride)*.8f-crouch*240;s.D3["r_shin"].Rz=-System.MathF.Max(0,-stride)*.8f-crouch*240;return s;}
        Add("idle",2,true,("breathe-in",Pose(lift:.003f)),("breathe-out",Pose()));
        // Walk uses a 22° swing over 1 s and run uses 38° over 0.65 s, across 8 beats with stride
        // = amplitude·sin(iπ/4). The lift .015·sin²(iπ/2) is .015 on odd beats and about 0 on even
        // ones. For example, walk beat-1 has a stride of about 15.6 and a lift of .015.
        foreach(var gait in new[]{("walk",22f,1f),("run",38f,.65f)})Add(gait.Item1,gait.Item3,true,Enumerable.Range(1,8).Select(i=>($"beat-{i}",Pose(gait.Item2*System.MathF.Sin(i*System.MathF.PI/4),.015f*System.MathF.Sin(i*System.MathF.PI/2)*System.MathF.Sin(i*System.MathF.PI/2)))).ToArray());
        // Events are set after Add because the clip exists only once it has been compiled.
        Add("jump",1,false,("anticipation",Pose(crouch:.12f)),("takeoff",Pose()),("flight",Pose(20)),("landing",Pose(crouch:.15f)),("recovery",Pose()));project.Clips["jump"].Events=new(){["Liftoff"]=.4f,["Landing"]=.8f};
        Add("attack",.8f,false,("anticipation",Pose(strike:-30)),("strike",Pose(strike:105)),("follow-through",Pose(strike:55)),("recovery",Pose()));project.Clips["attack"].Events=new(){["Hit"]=.5f};
        // The fall value turns the origin to -45 and then to -90 as the body goes down.
        Add("death",1.2f,false,("collapse",Pose(crouch:.1f,fall:-45)),("settle",Pose(fall:-90)));
        return project;
    }
    /// <summary>
    /// The creature library scales the project itself. Only requirements are provided, and
    /// ScopeLimits records that no quality profile was declared. Stances in a clip must be unique,
    /// because PhaseNames uses no Distinct. Only the spider requires a top view.
    /// </summary>
    public static AnimationReviewRecipe Creature(string family,string clipName="walk",float scale=1f){var project=SpatialCreatureLibrary.Create(family,scale);if(!project.Clips.ContainsKey(clipName))throw new System.ArgumentException("Select an existing creature sample clip.");return new AnimationReviewRecipe{Id=family+"_3d."+clipName,Revision="1",RigId=family+"_3d",Project=project,ClipName=clipName,Requirements=SpatialCreatureLibrary.CreateRequirements(project,family),ScopeLimits=new() {"requirements_only:pose_quality_profile_not_declared"},
        InitialStance=project.Clips["idle"].Phases.Last().Stance,PhaseDivisions=2,Cycles=project.Clips[clipName].Loop?3:1,PhaseNames=project.Clips[clipName].Phases.ToDictionary(p=>p.Stance,p=>p.Stance.Split('.').Last()),
        Context=new ElvoLin.Core.Quality.MotionEvaluationContext{Action=clipName,Family=family,Loadout="unarmed",Scenario="authored-flat-straight",CycleDurationSeconds=project.Clips[clipName].Loop?project.Clips[clipName].TotalDur:null},
        Capture=new AnimationReviewCapture{AppearancePreset="default-spatial-"+family,ItemSet="unarmed",RequireTopView=family=="spider"}};}
    public static AnimationReviewRecipe Spatial(string clipName="walk", float scale=1f, float limbRatio=1f)
    {
        // Scale and limb ratio go to the library unchanged, since Spatial does no range check of
        // its own.
        var project = SpatialHumanoidLibrary.Create(scale, limbRatio);
        if (!project.Clips.ContainsKey(clipName)) throw new System.ArgumentException("Select an existing spatial sample clip.");
        // The checks run in order. For example, "attack_weapon_spear" gives "spear" because spear
        // is matched before the "attack_weapon" prefix that gives "sword".
        var loadout=clipName.Contains("bow",System.StringComparison.Ordinal)?"bow":clipName.Contains("cleave",System.StringComparison.Ordinal)?"axe":clipName.Contains("spear",System.StringComparison.Ordinal)?"spear":clipName.StartsWith("attack_weapon",System.StringComparison.Ordinal)?"sword":"unarmed";
        // This rig starts from "idle_relaxed" rather than "idle", and its quality profile comes
        // from the catalog.
        return new AnimationReviewRecipe { Id="humanoid_3d."+clipName, Revision="1", RigId="humanoid_3d", Project=project, ClipName=clipName, Requirements=ElvoLin.Core.Quality.SpatialHumanoidRequirements.Create(project), InitialStance=project.Clips["idle_relaxed"].Phases.Last().Stance, PhaseDivisions=2, Cycles=project.Clips[clipName].Loop?3:1, QualityProfile=ElvoLin.Core.Quality.QualityProfileCatalog.Create(project, "humanoid_3d"),
            PhaseNames=project.Clips[clipName].Phases.ToDictionary(p=>p.Stance,p=>p.Stance.Split('.').Last()),
            Context=new ElvoLin.Core.Quality.MotionEvaluationContext{Action=clipName,Family="humanoid",Loadout=loadout,Scenario="authored-flat-straight",CycleDurationSeconds=project.Clips[clipName].Loop?project.Clips[clipName].TotalDur:null},
            Capture=new AnimationReviewCapture{ItemSet=loadout,AppearancePreset="default-spatial-humanoid"} };
    }
    /// <summary>
    /// The entries are the ids that Create's switch accepts, in the same order, and they are
    /// wrapped read-only.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> SampleIds { get; } = System.Array.AsReadOnly(new[] { "humanoid_3d", "quadruped_3d", "spider_3d", "humanoid_platform_2d", "humanoid_topdown_2d" });
}
