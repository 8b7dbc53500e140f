/*
 * Reviews a rig's bind layout and builds or extends pose-quality profiles for humanoid rigs
 * without changing the project. ReviewBind first checks bone names, offsets, lengths, rest
 * rotations, parent links, cycles and the root. Only when none of those checks found an error does
 * it turn offsets into joint positions, record parent-child segments and bounds, and check an
 * optional explicit profile against those positions. QualityProfileCatalog.Create returns a
 * profile only when the project's bones match a built-in template skeleton exactly.
 * AddHumanoidLimbRules appends limb rules from a bone map and rest offsets, and returns notes for
 * pairs it could not bind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElvoLin.Core.Math;
using ElvoLin.Core.Models;
namespace ElvoLin.Core.Quality;
/// <summary>
/// Status keeps "unknown" until Finish sets it; BoundsMin and BoundsMax stay empty whenever the
/// review stops before positions are computed.
/// </summary>
public sealed class RigPreflightReport { public string Status { get; set; } = "unknown"; public string ProfileId { get; set; } = ""; public List<ProjectValidationIssue> Issues { get; set; } = []; public List<string> CoverageNotes { get; set; } = []; public List<RigPreflightSegment> Segments { get; set; } = []; public int SegmentCount=>Segments.Count; public float[] BoundsMin { get; set; } = []; public float[] BoundsMax { get; set; } = []; public string Coverage { get; } = "bind_layout_only"; }
/// <summary>
/// RestLength stays null unless an explicit profile has a segment rule with the same Start and End.
/// </summary>
public sealed record RigPreflightSegment(string Start,string End,float Length,float[] StartPosition,float[] EndPosition,float? RestLength=null);
/// <summary>Read-only authoring aids. They neither resize consumer bind layouts nor alter playback output.</summary>
public static class QualityGuidance
{
    /// <summary>
    /// Errors stop the review at the next checkpoint, while warnings never do. The local functions
    /// share the single report instance.
    /// </summary>
    public static RigPreflightReport ReviewBind(ElvoLinProject project, PoseQualityProfile? profile = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        var report = new RigPreflightReport { ProfileId = profile?.Id ?? "" };
        void Issue(string severity, string code, string path, string message)
            => report.Issues.Add(new(){Severity=severity,Code=code,Path=path,Message=message,SuggestedFix="Review the raw bind geometry and explicit profile; do not compensate with animated translations."});
        // Returns without Finish, so Status stays "unknown" with only the missing_bones note.
        var bones=project.Bones; if(bones is null||bones.Count==0){report.CoverageNotes.Add("missing_bones");return report;}
        // This cap also bounds the recursion depth of Visit and Position further down.
        if(bones.Count>512){Issue("error","bind_bone_limit","$.bones","Bind review is limited to 512 bones.");return Finish();}
        var byName=new Dictionary<string,BoneDefinition>(StringComparer.Ordinal);
        // Null or blank-named bones are reported and skipped, so they never enter byName and take
        // no part in the parent, cycle or position checks.
        foreach(var(bone,index)in bones.Select((bone,index)=>(bone,index))){var path=$"$.bones[{index}]"; if(bone is null||string.IsNullOrWhiteSpace(bone.Name)){Issue("error","bind_missing_name",path,"Every joint needs a stable explicit name.");continue;}
            // The first bone with a name wins, and later duplicates are only reported.
            if(!byName.TryAdd(bone.Name,bone))Issue("error","bind_duplicate_name",path+".name","Duplicate joint '"+bone.Name+"'.");
            if(!QualityGeometry.Vector(bone.Offset))Issue("error","bind_invalid_offset",path+".offset","Offsets must have three finite rig-unit components within the review bounds.");
            if(bone.Length is float length && (!float.IsFinite(length)||length<=0))Issue("warning","bind_invalid_render_length",path+".length","Optional rendered bone length must be positive and finite.");
            if(bone.RestRotationDegrees is float[] rest&&(rest.Length!=3||rest.Any(v=>!float.IsFinite(v))))
                Issue("error","bind_invalid_rest_rotation",path+".restRotationDegrees","Rest rotation metadata must contain three finite degrees.");
            else if(bone.RestRotationDegrees is not null && bone.RestRotationDegrees.Any(v=>v!=0))report.CoverageNotes.Add("rest_rotation_metadata_not_applied:"+bone.Name);
        }
        foreach(var bone in byName.Values)if(!string.IsNullOrWhiteSpace(bone.Parent)&&!byName.ContainsKey(bone.Parent))Issue("error","bind_missing_parent","$.bones",$"Joint '{bone.Name}' references missing parent '{bone.Parent}'.");
        var state=new Dictionary<string,int>(StringComparer.Ordinal);
        // State 1 means the walk is in progress and 2 means done; reaching a name still at 1 means
        // a cycle. For A→B→A, Visit(A) returns true, while the later Visit(B) finds state 2 and
        // returns false, so each cycle is reported once.
        bool Visit(string name){ if(state.TryGetValue(name,out var s))return s==1; state[name]=1; var parent=byName[name].Parent; var cyc=!string.IsNullOrWhiteSpace(parent)&&byName.ContainsKey(parent)&&Visit(parent); state[name]=2; return cyc;}
        foreach(var name in byName.Keys)if(Visit(name))Issue("error","bind_parent_cycle","$.bones","Parent cycle reaches '"+name+"'.");
        // All returns true on an empty byName, so this also fires when every bone was nameless.
        if(byName.Values.All(b=>!string.IsNullOrWhiteSpace(b.Parent)))Issue("error","bind_missing_root","$.bones","A bind layout must have a root.");
        // Position recurses through parents and assumes every parent exists and no cycle is
        // present, which is why any earlier error stops here.
        if(report.Issues.Any(i=>i.Severity=="error"))return Finish();
        var positions=new Dictionary<string,Vec3>(StringComparer.Ordinal);
        // Positions are memoized; each one is the bone's own offset plus its parent's position. A
        // root at (0,1,0) with a child offset of (0,0.5,0) puts the child at (0,1.5,0).
        Vec3 Position(string name){ if(positions.TryGetValue(name,out var p))return p; var bone=byName[name]; p=QualityGeometry.V(bone.Offset)+(string.IsNullOrWhiteSpace(bone.Parent)?Vec3.Zero:Position(bone.Parent!)); positions[name]=p; return p;}
        // The segment length equals the length of the child's own offset. A length at or below
        // 1e-6 gives only a warning.
        foreach(var bone in byName.Values){var p=Position(bone.Name); if(!string.IsNullOrWhiteSpace(bone.Parent)){var parent=Position(bone.Parent!);var d=p-parent;var distance=d.Length();report.Segments.Add(new(bone.Parent!,bone.Name,distance,Array(parent),Array(p)));if(distance<=1e-6f)Issue("warning","bind_coincident_joint","$.bones",$"'{bone.Parent}/{bone.Name}' has coincident bind joints; verify that this is an intentional socket.");}}
        // At least one root survived the checks above, so positions is non-empty here.
        report.BoundsMin=[positions.Values.Min(p=>p.X),positions.Values.Min(p=>p.Y),positions.Values.Min(p=>p.Z)];report.BoundsMax=[positions.Values.Max(p=>p.X),positions.Values.Max(p=>p.Y),positions.Values.Max(p=>p.Z)];
        void Missing(string name)=>Issue("error","bind_profile_joint_missing","$.qualityProfile","Explicit profile joint '"+name+"' does not exist in this rig.");
        if(profile==null)report.CoverageNotes.Add("missing_explicit_profile");
        else
        {
            // An invalid profile ends the review before any of its joints are checked.
            try{PoseQualityEvaluator.ValidateProfile(profile);}catch(ArgumentException ex){Issue("error","bind_invalid_profile","$.qualityProfile",ex.Message);return Finish();}
            if(profile.Segments.Count==0)report.CoverageNotes.Add("no_segment_rules");
            // The rule's joints need not be parent and child, because the distance is measured
            // between their positions. For example, actual 0.30, declared 0.32 and tolerance 0.01
            // give an error. A matching Segments entry is annotated only when the rule uses the
            // same parent→child direction.
            foreach(var rule in profile.Segments){if(!positions.ContainsKey(rule.Start)||!positions.ContainsKey(rule.End))Missing(rule.Start+"/"+rule.End);else{var d=positions[rule.End]-positions[rule.Start];var actual=d.Length();if(System.MathF.Abs(actual-rule.RestLength)>rule.Tolerance)Issue("error","bind_segment_length","$.qualityProfile.segments",$"'{rule.Start}/{rule.End}' bind length {actual:R} differs from declared {rule.RestLength:R} (tolerance {rule.Tolerance:R} rig units).");int idx=report.Segments.FindIndex(s=>s.Start==rule.Start&&s.End==rule.End);if(idx>=0)report.Segments[idx]=report.Segments[idx] with{RestLength=rule.RestLength};}}
            // Each missing reference is reported separately, so a joint used by several rules can
            // produce several identical issues.
            foreach(var bend in profile.Bends)foreach(var n in(new[]{bend.Start,bend.Pivot,bend.End,bend.Reference}))if(!positions.ContainsKey(n))Missing(n);
            foreach(var n in profile.Rotations.Select(r=>r.Joint).Concat(profile.SwingTwists.Select(r=>r.Joint)))if(!positions.ContainsKey(n))Missing(n);
            foreach(var collision in profile.Collisions)foreach(var n in(new[]{collision.A.Start,collision.A.End,collision.B.Start,collision.B.End}).Concat(collision.AllowedContacts.Select(c=>c.Joint)))if(!positions.ContainsKey(n))Missing(n);
            foreach(var balance in profile.Balance)foreach(var n in(new[]{balance.LeftStart,balance.LeftEnd,balance.RightStart,balance.RightEnd}))if(!positions.ContainsKey(n))Missing(n);
        }
        return Finish();
        // Notes are deduplicated and sorted ordinally for stable output. The status is fail on any
        // error, else unknown if any note remains, else pass.
        RigPreflightReport Finish() { report.CoverageNotes=report.CoverageNotes.Distinct(StringComparer.Ordinal).OrderBy(v=>v,StringComparer.Ordinal).ToList(); report.Status=report.Issues.Any(i=>i.Severity=="error")?"fail":report.CoverageNotes.Count>0?"unknown":"pass"; return report;}
    }
    /// <summary>
    /// Inside QualityGuidance this helper hides System.Array.
    /// </summary>
    private static float[] Array(Vec3 p) => [p.X,p.Y,p.Z];
}
public static class QualityProfileCatalog
{
    /// <summary>Builds a separate generic profile when an exact consumer contract exists; absent/ambiguous ids return null.</summary>
    public static PoseQualityProfile? Create(ElvoLinProject project, string? templateId = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        // A null or unrecognized templateId gives no skeleton, so the method returns null.
        ElvoLin.Core.Animation.Skeleton? skeleton=templateId switch{"platform_humanoid"=>ElvoLin.Core.Animation.SkeletonBuilder.BuildPlatformHumanoid(),"top_down_humanoid"=>ElvoLin.Core.Animation.SkeletonBuilder.BuildTopDownHumanoid(),"humanoid_3d"=>ElvoLin.Core.Animation.SkeletonBuilder.BuildFromProject(ElvoLin.Core.Animation.SpatialHumanoidLibrary.Create(1f,1f)),_=>null};
        if(skeleton is null || project.Bones is null) return null;
        var definitions=skeleton.Bones.ToDictionary(b=>b.Name,StringComparer.Ordinal);
        // The bones must match the template exactly: the same count, every name known, the same
        // parent (a blank parent counts as null), a valid offset, and distinct names. Any mismatch
        // returns null rather than a partial profile.
        if(project.Bones.Count!=definitions.Count || project.Bones.Any(b=>b is null || string.IsNullOrWhiteSpace(b.Name) || !definitions.TryGetValue(b.Name,out var d) || (string.IsNullOrWhiteSpace(b.Parent)?null:b.Parent)!=d.Parent || !QualityGeometry.Vector(b.Offset)) || project.Bones.Select(b=>b.Name).Distinct(StringComparer.Ordinal).Count()!=definitions.Count)return null;
        var profile=new PoseQualityProfile{Id=templateId+".screening.v1",Family="humanoid"};
        // Lengths come from the project's own offsets, not the template's. The tolerance is 0.1%
        // with a floor of 0.0001: 0.4 gives 0.0004, and 0.05 is raised to 0.0001. A zero-length
        // bone aborts with null.
        foreach(var bone in project.Bones.Where(b=>!string.IsNullOrWhiteSpace(b.Parent))){var p=QualityGeometry.V(bone.Offset);float length=p.Length();if(length<=1e-6f)return null;profile.Segments.Add(new(){Start=bone.Parent!,End=bone.Name,RestLength=length,Tolerance=System.MathF.Max(0.0001f,length*0.001f)});}
        // Adds one rotation rule per bone, with only the joint set here.
        foreach(var bone in project.Bones)profile.Rotations.Add(new(){Joint=bone.Name});
        // Only top_down_humanoid uses the arm/frontarm/body names and gets no leg bends; the other
        // two templates count as spatial.
        bool spatial=templateId!="top_down_humanoid";
        foreach(string side in new[]{"l","r"}){
            profile.Bends.Add(new(){Start=side+(spatial?"_upperarm":"_arm"),Pivot=side+(spatial?"_forearm":"_frontarm"),End=side+"_hand",Reference=spatial?"chest":"body"});
            if(spatial) profile.Bends.Add(new(){Start=side+"_thigh",Pivot=side+"_shin",End=side+"_foot",Reference="chest"});
        }
        var left=new QualityCapsule{Start="l_"+(spatial?"forearm":"frontarm"),End="l_hand",Surface="left_forearm"};
        var right=new QualityCapsule{Start="r_"+(spatial?"forearm":"frontarm"),End="r_hand",Surface="right_forearm"};
        // Single throws unless exactly one segment matches. The radius is 8% of the forearm rest
        // length, so 0.25 gives 0.02.
        left.Radius=profile.Segments.Single(s=>s.Start==left.Start&&s.End==left.End).RestLength*0.08f;right.Radius=profile.Segments.Single(s=>s.Start==right.Start&&s.End==right.End).RestLength*0.08f;
        profile.Collisions.Add(new(){Id="forearm_pair",A=left,B=right});return profile;
    }
    /// <summary>Adds humanoid limb, bend, and floor-plant checks only when a rig has a mapped derived identity.</summary>
    public static IReadOnlyList<string> AddHumanoidLimbRules(PoseQualityProfile profile,HumanoidBoneMap map,IReadOnlyDictionary<string,float[]> restOffsets,float plantTolerance=0.015f,string plantUnits="rig",float? segmentTolerance=null)
    {
        // Rejects NaN, zero, negative and infinite tolerances before the null checks run.
        if(segmentTolerance is float valueOfRule&&(!(valueOfRule>0)||!float.IsFinite(valueOfRule)))throw new ArgumentOutOfRangeException(nameof(segmentTolerance));
        ArgumentNullException.ThrowIfNull(profile);ArgumentNullException.ThrowIfNull(map);ArgumentNullException.ThrowIfNull(restOffsets);
        var notes=new List<string>();
        // The length comes only from the end joint's offset, and the start joint only has to
        // exist. A missing or degenerate pair adds a note and no rule.
        void Segment(string start,string end){if(!restOffsets.TryGetValue(end,out var offset)||offset is not{Length:>=3}||!restOffsets.ContainsKey(start)){notes.Add("missing_rig_binding:"+start+"/"+end);return;}float length=System.MathF.Sqrt(offset[0]*offset[0]+offset[1]*offset[1]+offset[2]*offset[2]);if(!float.IsFinite(length)||length<=1e-6f){notes.Add("invalid_rest_segment:"+end);return;}profile.Segments.Add(new(){Start=start,End=end,RestLength=length,Tolerance=segmentTolerance??System.MathF.Max(0.0001f,length*0.001f)});}
        // Bends and the plant contact are added for each side even when that side's segments were
        // skipped.
        foreach(var(names,plantId)in new[]{(map.Left,"l_plant"),(map.Right,"r_plant")})
        {
            Segment(names.UpperArm,names.Forearm);Segment(names.Forearm,names.Hand);Segment(names.Thigh,names.Shin);Segment(names.Shin,names.Foot);
            profile.Bends.Add(new(){Start=names.UpperArm,Pivot=names.Forearm,End=names.Hand,Reference=map.BendReference});
            profile.Bends.Add(new(){Start=names.Thigh,Pivot=names.Shin,End=names.Foot,Reference=map.BendReference});
            profile.Contacts.Add(new(){Id=plantId,Kind="plant",Tolerance=plantTolerance,Units=plantUnits});
        }
        return notes;
    }
    /// <summary>
    /// Lists the ids that Create recognizes; any other id makes Create return null.
    /// </summary>
    public static IReadOnlyList<string> TemplateIds { get; } = Array.AsReadOnly(new[] { "platform_humanoid", "top_down_humanoid", "humanoid_3d" });
}
