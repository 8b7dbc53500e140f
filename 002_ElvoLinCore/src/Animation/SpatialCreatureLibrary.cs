/*
 * Builds sample creature projects, either a four-leg quadruped or an eight-leg spider, and a
 * requirement set for checking such a project. Create normalises the family, lays out the legs,
 * adds a uniformly scaled bone hierarchy and one articulated chain per leg, then authors idle,
 * walk, run, attack and death clips by sampling body poses and leg end targets per phase and
 * compiling each clip into the project. CreateRequirements checks a supplied project's profile on
 * its own terms and derives its length, clearance, plant, event-order, mirror and support-count
 * checks from that project's bones and chains, not from Layout.
 */
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
using ElvoLin.Core.Motion;
using ElvoLin.Core.Quality;

namespace ElvoLin.Core.Animation;

/// <summary>Creates semantic source-only quadruped and arachnid spatial clips.</summary>
public static class SpatialCreatureLibrary
{
    /// <summary>Builds a schema-v2 project from an explicit action and tempo vocabulary; closure is verified by the caller.</summary>
    public static ElvoLinProject Create(string family, float scale=1)
    {
        // Family trims and lowercases the name and throws for anything but quadruped or spider, so
        // later comparisons can use exact lowercase strings.
        family = Family(family);
        // IsFinite rejects NaN and infinities before the range test.
        if (!float.IsFinite(scale) || scale < .1f || scale > 10) throw new ArgumentException("Creature sample scale must be .1..10.");
        bool spider=family=="spider"; var legs=Layout(family);var p=new ElvoLinProject{FormatVersion=2,Bones=[]};
        // B multiplies each offset by scale, so at scale 2 the quadruped body sits at height 1.0
        // instead of 0.5.
        B("origin",null,Vec3.Zero);B("body","origin",new(0,spider?.3f:.5f,0));B("sensor","body",new(0,spider?.025f:.05f,spider?.1f:.25f));
        var profile=p.MotionProfile=new(){Name="spatial-"+family+".v1",BodyBone="body",DefaultGait="walk"};
        // Each leg adds root, mid and tip bones in parent-first order. The chain lists root and
        // mid as bones and the tip as endpoint. Group 0 legs become gait group "a" with offset 0,
        // and group 1 legs become "b" with offset .5.
        foreach(var x in legs){B(x.Root,"body",x.Socket);B(x.Mid,x.Root,x.Upper);B(x.Tip,x.Mid,x.Lower);
            profile.Chains.Add(new(){Name=x.Name,Kind=LimbChainKind.Articulated,Bones=[x.Root,x.Mid],Endpoint=x.Tip,BendDirection=Array(x.Pole),GaitGroup=x.Group==0?"a":"b",PhaseOffset=x.Group*.5f,Grounded=true});}
        // The preset is fetched once per gait and then changed. Walk keeps .7 of the cycle in
        // support and run keeps .58, and the pelvis limits grow linearly with scale.
        foreach(var gait in new[]{"walk","run"}){var controls=spider?MotionProfilePresets.SpiderGait():MotionProfilePresets.WolfGait();
            controls.SupportFraction=Support(gait);controls.PhaseOffset=.5f;controls.PelvisLateralAmplitude*=scale;
            controls.PelvisMaxVerticalSpeed*=scale;controls.PelvisMaxVerticalAcceleration*=scale;controls.PelvisMaxVerticalJerk*=scale;
            profile.Gaits[gait]=controls;}
        // Each A call compiles into p, so clips build up on the project in this order.
        A("idle",spider?2.6f:2.8f,true,16);A("walk",spider?1.2f:1.05f,true,32);A("run",spider?.72f:.6f,true,32);
        A("attack",spider?.88f:.76f,false,24);A("death",1.1f,false,20);
        // The local functions capture the variable p. All B calls run before any A call reassigns
        // it.
        return p;void B(string n,string? parent,Vec3 o)=>p.Bones.Add(new(){Name=n,Parent=parent,Offset=Array(o*scale)});
        void A(string name,float duration,bool loop,int count){var clip=new MotionTrajectoryClip{Name=name,DurationSeconds=duration,Loop=loop};
            // For walk, group 0 legs have contact at 0 and lift at .7. Group 1 legs have contact
            // at Wrap(-.5)=.5 and lift at Wrap(.2)=.2.
            if(name is "walk" or "run")foreach(var x in legs){clip.Events[x.Name+".contact"]=Wrap(-x.Group*.5f);clip.Events[x.Name+".lift"]=Wrap(Support(name)-x.Group*.5f);}
            else if(name=="attack")clip.Events=new(){["Anticipation"]=.12f,["Strike"]=.42f,["Recover"]=.6f};
            else if(name=="death")clip.Events["CollapseEnd"]=.75f;
            // Samples run from t=1/count up to t=1. Each phase takes an equal 1/count share, so
            // the shares sum to one.
            for(int i=1;i<=count;i++){float t=i/(float)count;var phase=new MotionTrajectoryPhase{Name=Phase(name,t),Fraction=1f/count};Pose(phase,legs,family,scale,name,t);clip.Phases.Add(phase);} 
            // The compiled result replaces p, so the AttackPhases assignment below targets the
            // compiled clip.
            p=MotionTrajectoryAuthoring.Compile(p,clip);
            // The fractions .32, .2 and .48 sum to 1. The hit at .42 matches the Strike event.
            if(name=="attack")p.Clips[name].AttackPhases=new(){WindupFraction=.32f,StrikeFraction=.2f,RecoveryFraction=.48f,HitFraction=.42f};
        }
    }

    /// <summary>
    /// Socket is the offset from the body and Radial is the outward direction. Upper and Lower are
    /// the segment offsets, Pole is the bend hint, and Group (0 or 1) chooses the half of the gait
    /// cycle.
    /// </summary>
    private sealed record Leg(string Name,Vec3 Socket,Vec3 Radial,Vec3 Upper,Vec3 Lower,Vec3 Pole,int Group){public string Root=>Name+"_root";public string Mid=>Name+"_mid";public string Tip=>Name+"_tip";}

    /// <summary>Builds the tempo- and profile-sensitive contract for an explicitly supplied creature project.</summary>
    public static MotionRequirementSet CreateRequirements(ElvoLinProject project,string family)
    {
        ArgumentNullException.ThrowIfNull(project);family=Family(family);MotionProfile? authored=project.MotionProfile;
        // The profile needs exactly 8 chains for a spider or 4 otherwise, each articulated with
        // two bones, and the bind review must report no error-severity issues.
        if(project.Bones is null||authored is null||authored.Chains.Count!=(family=="spider"?8:4)||authored.Chains.Any(c=>c.Kind!=LimbChainKind.Articulated||c.Bones.Count!=2)||QualityGuidance.ReviewBind(project).Issues.Any(i=>i.Severity=="error"))throw new ArgumentException("Creature requirements need an explicit valid four/eight-leg articulated profile.");
        // ToDictionary throws if two bones share a name.
        var definitions=project.Bones.ToDictionary(b=>b.Name,StringComparer.Ordinal);
        // Every leg must document the same connected profile shape; do not infer legs from names/order.
        if(authored.Chains.Any(c=>!definitions.ContainsKey(c.Bones[0])||!definitions.ContainsKey(c.Bones[1])||!definitions.ContainsKey(c.Endpoint)||definitions[c.Bones[1]].Parent!=c.Bones[0]||definitions[c.Endpoint].Parent!=c.Bones[1]))
            throw new ArgumentException("Creature profile chains must explicitly bind connected root, pivot and endpoint joints.");
        // Bind world positions are used only for the mirror-pair test below.
        var bind=SkeletonBuilder.BuildFromProject(project).GetWorldPose().ToDictionary(b=>b.Name,StringComparer.Ordinal);
        // Reference is the mean of the two segment lengths per leg. For a quadruped at scale 1
        // each segment is |(0,-.25,±.14)|≈.287, giving about .573.
        float reference=authored.Chains.Average(c=>V(definitions[c.Bones[1]].Offset).Length()+V(definitions[c.Endpoint].Offset).Length());
        var set=new MotionRequirementSet{Id="spatial-"+family+".v1",Revision="1",Frame=new MotionRigFrame{ReferenceLength=reference,Up=[.. authored.Axes.Up],Forward=[.. authored.Axes.Forward],UnitsPerMetre=authored.Axes.UnitsPerMetre},Parents=definitions.ToDictionary(p=>p.Key,p=>p.Value.Parent,StringComparer.Ordinal),BindLocalRotations=definitions.Keys.ToDictionary(k=>k,_=>new float[]{0,0,0,1},StringComparer.Ordinal)};
        // The length band allows ±0.2% of the bind distance.
        List<MotionJointPair> mirror=[];void Length(string first,string last,float length)=>set.Requirements.Add(new(){Id=first+"."+last+".length",Bundle="rig",Gate=true,Explanation="This explicitly declared articulated segment preserves its bind length through all authored phases.",AppliesTo=new(){Families=[family]},Check=new(){Kind="band",Min=length*.998,Max=length*1.002,Value=new(){Kind="distance",Joint=first,OtherJoint=last}}});
        // Bindings map names like leg_0.root to the chain's actual bones. Requirements refer to
        // joints only through these binding names.
        for(int i=0;i<authored.Chains.Count;i++){var c=authored.Chains[i];string root=c.Name+".root",mid=c.Name+".mid",tip=c.Name+".tip";set.Bindings[root]=c.Bones[0];set.Bindings[mid]=c.Bones[1];set.Bindings[tip]=c.Endpoint;Length(root,mid,V(definitions[c.Bones[1]].Offset).Length());Length(mid,tip,V(definitions[c.Endpoint].Offset).Length());
            // The tip's height along the declared up axis may fall from 1% below the reference
            // plane to 35% of reference above it.
            set.Requirements.Add(new(){Id=c.Name+".reference-clearance",Bundle="locomotion",Importance="minor",Strength="provisional",Explanation="The endpoint stays near or above the authored reference plane; actual terrain and sole surfaces require the host.",AppliesTo=new(){Families=[family],Actions=["idle","walk","run","attack"]},Check=new(){Kind="band",Min=-.01*reference,Max=.35*reference,Value=new(){Kind="projection",Joint=tip,Axis=[.. authored.Axes.Up]}}});
            set.Requirements.Add(new(){Id=c.Name+".host-plant",Bundle="locomotion",Gate=true,Explanation="Actual and target plant seats agree while this declared support contact is active; authored FK cannot supply terrain contact.",AppliesTo=new(){Families=[family],Actions=["walk","run"]},Check=new(){Kind="band",Max=.006*reference,Value=new(){Kind="contact-residual",Channel=c.Name+".plant"}}});
            set.Requirements.Add(new(){Id=c.Name+".event-order",Bundle="locomotion",Importance="minor",Explanation="The declared contact/lift beats alternate over complete recorded cycles; events describe intent, not measured terrain contact.",AppliesTo=new(){Families=[family],Actions=["walk","run"]},Check=new(){Kind="event-order",Events=[c.Name+".contact",c.Name+".lift"]}});
            // Chains are paired as (0,1), (2,3) and so on, which the even chain count allows. A
            // pair counts only if its bind joints reflect across the X=0 plane within
            // .0001·reference, its phase offsets differ by half a cycle and its bend directions
            // reflect. Layout places side +X then -X with groups differing by one, so each pair in
            // a project built by Create qualifies.
            if(i%2==0){var o=authored.Chains[i+1];bool same=(new[]{(c.Bones[0],o.Bones[0]),(c.Bones[1],o.Bones[1]),(c.Endpoint,o.Endpoint)}).All(p=>(MotionRequirementGeometry.ReflectPoint(bind[p.Item1].WorldPosition,Vec3.Zero,Vec3.UnitX)-bind[p.Item2].WorldPosition).Length()<=reference*.0001f);bool oppositeGait=MathF.Abs(Wrap(c.PhaseOffset-o.PhaseOffset)-.5f)<.0001f;if(same&&oppositeGait&&(MotionRequirementGeometry.ReflectPoint(c.BendDirectionVector,Vec3.Zero,Vec3.UnitX)-o.BendDirectionVector).Length()<.0001f)mirror.Add(new(){Left=tip,Right=o.Name+".tip"});}
        }
        // The symmetry checks are added only when at least one pair was verified.
        if(mirror.Count>0){set.Requirements.Add(new(){Id="idle.declared-symmetry",Bundle="idle",Importance="minor",Explanation="The explicitly verified paired neutral endpoints reflect across the declared rig plane.",AppliesTo=new(){Families=[family],Actions=["idle"]},Check=new(){Kind="mirror",Tolerance=.002*reference,Pairs=mirror}});set.Requirements.Add(new(){Id="gait.declared-half-cycle",Bundle="locomotion",Importance="minor",Explanation="Declared opposite-phase endpoint pairs reflect after half a complete gait cycle, rather than simultaneously.",AppliesTo=new(){Families=[family],Actions=["walk","run"]},Check=new(){Kind="mirror",PhaseOffset=.5,Tolerance=.012*reference,Pairs=mirror}});}
        // At least 4 plants must stay active for a spider and 2 for a quadruped, up to the chain
        // count.
        set.Requirements.Add(new(){Id="gait.host-support-count",Bundle="locomotion",Gate=true,Explanation="These declared grounded alternating gaits retain a pair/four support contacts; this is not a mass-balance or skin test.",AppliesTo=new(){Families=[family],Actions=["walk","run"]},Check=new(){Kind="band",Min=family=="spider"?4:2,Max=authored.Chains.Count,Value=new(){Kind="support-count",ContactIds=[.. authored.Chains.Select(c=>c.Name+".plant")]}}});
        return set;
    }

    private static void Pose(MotionTrajectoryPhase phase,List<Leg> legs,string family,float scale,string kind,float t)
    {
        // x covers one full cycle in radians. For death, collapse eases from 0 to 1.
        bool spider=family=="spider",locomotion=kind is "walk" or "run";float x=2*MathF.PI*t,collapse=kind=="death"?Smooth(t):0;
        // attackAt rises and falls as sin² over t<.3, peaking at t=.15, and is zero after that.
        var attackAt=kind=="attack"&&t<.3f?MathF.Pow(MathF.Sin(MathF.PI*t/.3f),2):0;
        // strike eases from 0 to 1 between t=.3 and .5, then eases back to 0 by t=1. For example,
        // t=.4 gives Smooth(.5)=.5.
        var strike=kind=="attack"?(t<.3f?0:t<.5f?Smooth((t-.3f)/.2f):1-Smooth((t-.5f)/.5f)):0;
        // During locomotion the body bobs on cos(2x), twice per cycle, and rolls on sin(x), once
        // per cycle.
        phase.Pose.D3["body"]=new(){Py=scale*(kind=="idle"?.002f*MathF.Sin(x):locomotion?(spider?.003f:.009f)*MathF.Cos(2*x):kind=="death"?-(spider?.18f:.32f)*collapse:-.035f*strike),Pz=scale*(spider?.035f:.08f)*strike,Rx=locomotion?(spider?.2f:.65f)*MathF.Sin(2*x):kind=="death"?(spider?8:25)*collapse:-4f*attackAt+8*strike,Rz=locomotion?(spider?.2f:.5f)*MathF.Sin(x):0};
        phase.Pose.D3["origin"]=new(){Px=0,Py=0,Pz=0};
        foreach(var l in legs)
        {
            // Group 1 legs are sampled half a cycle later, matching their .5 phase offset and
            // shifted events.
            float leg=Wrap(t+l.Group*.5f);float lift=0,forward=0;
            if(locomotion){float reach=spider?(kind=="run"?.075f:.05f):(kind=="run"?.17f:.095f),height=spider?(kind=="run"?.07f:.05f):(kind=="run"?.1f:.065f);var g=GaitTrajectory.Sample(leg,reach,height,Support(kind));forward=g.Forward;lift=g.Height;}
            // The target starts on the Y=0 plane below the socket. A spider's feet are pushed out
            // .42 along Radial, shrinking to .2 at full collapse. A quadruped's feet spread by up
            // to .1.
            Vec3 e=new(l.Socket.X,0,l.Socket.Z+forward);if(spider)e+=l.Radial*(.42f-.22f*collapse);else e+=l.Radial*(.1f*collapse);
            // Only legs with a positive socket Z, the front legs, reach forward and lift during an
            // attack.
            if(kind=="attack"&&l.Socket.Z>0){e+=Vec3.UnitZ*(spider?.07f:.1f)*strike;lift+=(spider?.075f:.04f)*attackAt+.04f*strike;}
            e+=Vec3.UnitY*(lift+(spider?.07f*collapse:0));
            // Position is scaled but Pole is not. The bind plane normal comes from the cross
            // product of the whole leg vector and the upper segment.
            phase.Targets.Add(new(){Start=l.Root,Pivot=l.Mid,End=l.Tip,Position=Array(e*scale),Pole=Array(l.Pole),BindPlaneNormal=Array(Vec3.Cross(l.Upper+l.Lower,l.Upper).Normalized()),WorldRotation=[0,0,0,1]});
        }
    }

    /// <summary>
    /// Legs are named leg_0 upward, row by row, with side +X before -X. Group (i+side)%2 gives
    /// leg_0→0, leg_1→1, leg_2→1, leg_3→0.
    /// </summary>
    private static List<Leg> Layout(string family)
    {
        List<Leg> list=[];int per=family=="spider"?4:2;
        for(int i=0;i<per;i++)for(int side=0;side<2;side++)
        {
            // For a spider, row bearings are 45, 75, 105 and 135 degrees from +Z.
            int n=i*2+side;float sign=side==0?1:-1,bearing=(45+i*30)*MathF.PI/180;
            // Arachnids radiate around the body; quadrupeds keep a compact bind pair on each flank.
            var radial=family=="spider"?new Vec3(sign*MathF.Sin(bearing),0,MathF.Cos(bearing)):new Vec3(sign,0,0);
            var socket=family=="spider"?new Vec3(radial.X*.14f,0,radial.Z*.2f):new Vec3(sign*.22f,0,i==0?.28f:-.28f);
            // In the quadruped, the upper and lower Z offsets cancel, so each tip rests .5
            // directly below its root.
            var upper=family=="spider"?radial*.24f-Vec3.UnitY*.06f:new Vec3(0,-.25f,i==0?-.14f:.14f);
            var lower=family=="spider"?radial*.23f-Vec3.UnitY*.24f:new Vec3(0,-.25f,i==0?.14f:-.14f);
            var pole=family=="spider"?radial*.8f+Vec3.UnitY*.25f:new Vec3(0,.1f,i==0?-1:1);
            list.Add(new("leg_"+n,socket,radial,upper,lower,pole,(i+side)%2));
        }
        return list;
    }

    /// <summary>
    /// A null name fails the pattern match and throws the same exception.
    /// </summary>
    private static string Family(string? family)=>family?.Trim().ToLowerInvariant() is "quadruped"or"spider"?family!.Trim().ToLowerInvariant():throw new ArgumentException("Creature sample family must be quadruped or spider.");
    private static float Support(string gait)=>gait=="run"?.58f:.7f;

    /// <summary>
    /// For walk, both groups are in stance when t&lt;.2 or .5≤t&lt;.7, giving support-ab. At t=.25
    /// only group a is in stance (.25&lt;.7 but .75≥.7).
    /// </summary>
    private static string Phase(string kind,float t)=>kind is "walk"or"run"?(Wrap(t)<Support(kind)&&Wrap(t+.5f)<Support(kind)?"support-ab":Wrap(t)<Support(kind)?"support-a":"support-b"):
        kind=="attack"?(t<.3f?"anticipate":t<.5f?"strike":"recover"):kind=="death"?(t<.75f?"collapse":"settle"):"breathe";

    /// <summary>
    /// Maps any value into [0,1); for example, Wrap(-.5)=.5.
    /// </summary>
    private static float Wrap(float t)=>t-MathF.Floor(t);
    /// <summary>
    /// Clamps to [0,1] and applies the smoothstep curve 3t²−2t³.
    /// </summary>
    private static float Smooth(float t){t=System.Math.Clamp(t,0,1);return t*t*(3-2*t);}    
    private static float[] Array(Vec3 p)=>[p.X,p.Y,p.Z];
    private static Vec3 V(float[] p)=>new(p[0],p[1],p[2]);
}
