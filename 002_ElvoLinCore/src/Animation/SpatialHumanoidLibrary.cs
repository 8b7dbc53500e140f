/*
 * Builds a procedural humanoid project. Create validates scale and limb ratio, then lays out
 * mirrored left and right bones and adds leg chains, gaits and an upper-body mask. It also adds
 * idle, locomotion, jump, attack, bow and death clips. AddClip samples each clip at even times,
 * labels each key with Phase and stores a stance from Pose. Pose sets root and torso rotations,
 * reads world positions from a freshly posed skeleton, then places foot and hand targets for the
 * solver.
 */
using System.Collections.Generic;
using ElvoLin.Core.Models; using ElvoLin.Core.Motion; using ElvoLin.Core.Math; using System; using System.Globalization; using System.Linq;
namespace ElvoLin.Core.Animation;
/// <summary>Neutral rigid humanoid exemplar; not a game character or asset.</summary>
public static class SpatialHumanoidLibrary { public const string TemplateId="humanoid_3d";
 /// <summary>
 /// Non-finite or out-of-range inputs throw before anything is built. B scales every offset, and
 /// limbRatio also stretches the hips height and the forearm, hand, shin and foot segments.
 /// Negating X mirrors the sides: with scale 2, l_shoulder is (0.36, 0.14, 0) and r_shoulder is
 /// (-0.36, 0.14, 0).
 /// </summary>
 public static ElvoLinProject Create(float scale=1,float limbRatio=1){ if(!float.IsFinite(scale)||scale<.1f||scale>10||!float.IsFinite(limbRatio)||limbRatio<.75f||limbRatio>1.35f)throw new ArgumentException("Spatial sample bounds: scale .1..10, limb ratio .75..1.35."); var p=new ElvoLinProject{FormatVersion=2,Bones=new()}; void B(string n,string? parent,float x,float y,float z){p.Bones.Add(new BoneDefinition{Name=n,Parent=parent,Offset=[x*scale,y*scale,z*scale]});} B("origin",null,0,0,0);B("hips","origin",0,.85f*limbRatio,0);B("spine","hips",0,.18f,0);B("chest","spine",0,.2f,0);B("neck","chest",0,.17f,0);B("head","neck",0,.15f,0);foreach(var (s,m)in new[]{("l",1f),("r",-1f)}){B($"{s}_shoulder","chest",.18f*m,.07f,0);B($"{s}_upperarm",$"{s}_shoulder",.08f*m,0,0);B($"{s}_forearm",$"{s}_upperarm",0,-.3f*limbRatio,0);B($"{s}_hand",$"{s}_forearm",0,-.27f*limbRatio,0);B($"{s}_grip",$"{s}_hand",0,-.06f,.03f);B($"{s}_thigh","hips",.13f*m,-.035f,0);B($"{s}_shin",$"{s}_thigh",0,-.43f*limbRatio,0);B($"{s}_foot",$"{s}_shin",0,-.42f*limbRatio,0);B($"{s}_toe",$"{s}_foot",0,-.04f,.13f);}
 p.MotionProfile=new(){Name="spatial-humanoid.v1",BodyBone="hips",DefaultGait="walk"};
 foreach(var sx in new[]{"l","r"})p.MotionProfile.Chains.Add(new(){Name=$"{sx}_leg",Bones=[$"{sx}_thigh",$"{sx}_shin"],Endpoint=$"{sx}_foot",Tip=$"{sx}_toe",ContactOffset=[0,-.04f*scale,.02f*scale],BendDirection=[0,0,1],GaitGroup=sx});
 foreach(var g in new[]{"walk","brisk_walk","run","crouch_walk"})p.MotionProfile.Gaits[g]=MotionProfilePresets.DefaultGaitControls();
 // Weight 1 goes to spine, chest, neck, head and any name containing shoulder, arm, hand or grip,
 // which also catches upperarm and forearm. Every other bone gets 0.
 p.BoneMasks["upper_body_overlay"]=new BoneMaskData{Weights=p.Bones.ToDictionary(b=>b.Name,b=>b.Name is "spine" or "chest" or "neck" or "head" || b.Name.Contains("shoulder", StringComparison.Ordinal) || b.Name.Contains("arm", StringComparison.Ordinal) || b.Name.Contains("hand", StringComparison.Ordinal) || b.Name.Contains("grip", StringComparison.Ordinal)?1f:0f,StringComparer.Ordinal)};
 AddClip("idle_relaxed",2.8f,true,"idle",12);AddClip("idle_guard",2.4f,true,"guard",12);AddClip("walk",.82f,true,"walk",12);AddClip("brisk_walk",.64f,true,"brisk",12);AddClip("run",.48f,true,"run",16);AddClip("crouch_idle",2.4f,true,"crouch",12);AddClip("crouch_walk",1.05f,true,"crouch-walk",12);AddClip("jump",1.1f,false,"jump",12);AddClip("land",.32f,false,"land",8);
 // Bow is sampled with 32 keys and every other entry here with 12.
 foreach(var (n,k,d)in new[]{("attack_weapon_slash","slash",.74f),("attack_weapon_cleave","axe",.92f),("attack_weapon_plunge","plunge",.95f),("attack_unarmed_punch","punch",.58f),("attack_weapon_forward","thrust",.68f),("attack_weapon_spear_forward","spear",.78f),("attack_weapon_spear_forward_low","spear-low",.78f),("attack_arcane_pulse","cast",.9f),("attack_arcane_burst","cast",1.2f),("attack_bow_draw","bow",1.65f),("death_impact","death",1.1f),("death_impact_b","death",1.2f),("death_impact_c","death",1.3f)}) AddClip(n,d,false,k,k=="bow"?32:12);
 return p;
 // Keys sit at t=i/count, so the last key is exactly 1. For example, walk key 3 has t=.25 and
 // stance name walk.3.passing. Each phase gets an equal 1/count share. The cast check runs last,
 // so SpellRelease replaces DamageFrame for both arcane clips. Attack fractions sum to 1:
 // .65/.09/.26 for bow and .3/.2/.5 otherwise.
 void AddClip(string n,float d,bool loop,string kind,int count){var clip=new ClipData{Loop=loop,TotalDur=d};for(int i=1;i<=count;i++){float t=i/(float)count;string phase=Phase(kind,t),name=$"{n}.{i}.{phase}";p.Stances[name]=Pose(p,kind,t,scale,limbRatio);clip.Phases.Add(new(){Stance=name,Fraction=1f/count,Ease="linear"});}if(kind is "walk" or "brisk" or "run" or "crouch-walk")clip.Events=new(){["FootstepL"]=0,["FootstepR"]=.5f};else if(kind=="jump")clip.Events=new(){["Liftoff"]=.24f,["Apex"]=.53f,["Landing"]=.79f};else if(kind=="land")clip.Events=new(){["Landing"]=0};else if(kind=="bow")clip.Events=new(){["ArrowAcquire"]=.1f,["ArrowNock"]=.26f,["DrawStart"]=.3f,["Anchor"]=.57f,["ProjectileLaunch"]=.65f,["RecoveryEnd"]=1};else if(n.StartsWith("attack_",StringComparison.Ordinal))clip.Events=new(){["DamageFrame"]=.42f};if(n.StartsWith("attack_",StringComparison.Ordinal))clip.AttackPhases=new(){WindupFraction=kind=="bow"?.65f:.3f,StrikeFraction=kind=="bow"?.09f:.2f,RecoveryFraction=kind=="bow"?.26f:.5f,HitFraction=kind=="bow"?.65f:.42f};if(kind=="cast")clip.Events=new(){["SpellRelease"]=.42f};p.Clips[n]=clip;}
 }
 /// <summary>
 /// Locomotion phases repeat every half cycle through t%.5, so t=.7 maps to .2, which is passing.
 /// Kinds not matched here, the melee and cast attacks, split at .3, .5 and .8.
 /// </summary>
 static string Phase(string kind,float t)=>kind=="bow"?(t<.16f?"acquire":t<.3f?"nock":t<.57f?"draw":t<.65f?"anchor":t<.74f?"release":"recover"):kind=="jump"?(t<.24f?"anticipation":t<.36f?"takeoff":t<.79f?"flight":t<.92f?"landing":"recover"):kind is "run" or "walk" or "brisk" or "crouch-walk"?(t%.5f<.15f?"support":t%.5f<.3f?"passing":"lift"):kind is "idle" or "guard" or "crouch"?"neutral":kind=="death"?"fall":t<.3f?"anticipation":t<.5f?"strike":t<.8f?"follow-through":"recover";
 /// <summary>
 /// wave runs one cycle per clip and step runs two, one per footstep. draw reaches 1 by t=.26,
 /// fades over .8 to 1, and is 0 for every kind but bow. walkLike is tested before crouched, so
 /// crouch-walk pitches 3, not 10.
 /// </summary>
 static StanceData Pose(ElvoLinProject project,string kind,float t,float scale,float ratio){var s=new StanceData();float wave=MathF.Sin(MathF.PI*2*t),step=MathF.Cos(4*MathF.PI*t);bool walkLike=kind is "walk" or "brisk" or "run" or "crouch-walk",crouched=kind is "crouch" or "crouch-walk";float draw=kind=="bow"?Smooth(t/.26f)*(1-Smooth((t-.8f)/.2f)):0,origin=crouched?-.16f:0,pitch=kind=="run"?9:walkLike?3:crouched?10:0;
  // Jump dips to -.12 by t=.24, recovers linearly by .36, stays level in flight, then dips again
  // after .79 and is back at 0 at t=1.
  if(kind=="jump")origin=t<.24f?-.12f*MathF.Sin(t/.24f*MathF.PI/2):t<.36f?-.12f*(1-(t-.24f)/.12f):t<.79f?0:-.12f*MathF.Sin((t-.79f)/.21f*MathF.PI);if(kind=="land")origin=-.12f*(1-Smooth(t));
  // guard eases in up to t=.3, holds until .5 and eases out by 1; only the cast branch reads it.
  // Death overrides both origin and pitch.
  float guard=t<.3f?Smooth(t/.3f):t<.5f?1:1-Smooth((t-.5f)/.5f);if(kind=="death")origin=-.44f*Smooth(t);if(kind=="death"){pitch=72*Smooth(t);}
  s.D3["origin"]=new(){Py=scale*(origin+(walkLike?.009f*step:.0025f*wave))};s.D3["hips"]=new(){Ry=walkLike?3*wave:-10*draw};s.D3["chest"]=new(){Rx=pitch,Ry=walkLike?-5*wave:kind is "slash" or "axe"?-20*MathF.Sin(t*2*MathF.PI):-25*draw};s.D3["neck"]=new(){Rx=-pitch*.55f,Ry=35*draw};
  // Independent stored authoring: poses are FK snapshots, never local offsets accumulated frame-to-frame.
  var effectors=new List<MotionEffectorTarget>();var skel=SkeletonBuilder.BuildFromProject(project);foreach(var(name,rot)in s.D3){var bone=skel[name];var q=rot.ToQuaternion();var pos=!rot.HasPosition?null:name=="origin"?rot.ToPosition():skel[name].Offset+rot.ToPosition()!.Value;bone.ApplyPose(q,pos);}
  // These world positions already carry the stance's rotations, so arm targets built from wp
  // follow chest pitch and twist.
  var pose=skel.GetWorldPose().ToDictionary(b=>b.Name,StringComparer.Ordinal);var wp=pose.ToDictionary(p=>p.Key,p=>p.Value.WorldPosition,StringComparer.Ordinal);
  // The right leg lags half a cycle, matching FootstepR at .5. Jump flight lifts the feet by a .16
  // arc that peaks at t=.575. The default hand hangs below the upper arm, and walk-like kinds
  // swing it along Z with that side's leg phase.
  foreach(var (w,side,offset)in new[]{("l",1f,0f),("r",-1f,.5f)}){float leg=(t+offset)%1,zStep=kind=="run"?.44f:.6f,yStep=kind=="run"?.2f:kind=="brisk"?.17f:crouched?.1f:.14f,along=0,lift=0; if(walkLike){var traj=GaitTrajectory.Sample(leg,yStep,kind=="run"?.14f:.08f,zStep);along=traj.Forward;lift=traj.Height;} if(kind=="jump"&&t>=.36f&&t<.79f)lift=.16f*MathF.Sin((t-.36f)/.43f*MathF.PI);var footTarget=new Vec3(side*.13f*scale,(.04f+lift)*scale,along*ratio*scale);var legTarget=Target($"{w}_thigh",$"{w}_shin",$"{w}_foot",footTarget,Vec3.UnitZ);legTarget.WorldRotation=[0,0,0,1];effectors.Add(legTarget);var sh=wp[$"{w}_upperarm"];var p=sh+new Vec3(side*.025f,-.515f*ratio,.065f*ratio)*scale;var pole=new Vec3(0,0,-1);if(walkLike)p+=new Vec3(0,kind=="run"?.09f:0,-.11f*ratio*MathF.Cos(MathF.PI*2*leg))*scale;if(kind=="guard")p=sh+new Vec3(-side*.05f,-.32f*ratio,.28f*ratio)*scale;
   // The right hand moves from rest to hip by .16 and to the nock by .26, then holds. It reaches
   // full draw by .57, holds, recoils until .74 and returns to rest at 1. The pole bends toward
   // the chest's side axis as draw rises.
   if(kind=="bow"){var chest=wp["chest"];float charge=Smooth((t-.3f)/.27f);var shoulder=chest+new Vec3(-.1f,.05f+.13f*charge,(.28f+.2f*charge)*ratio)*scale;var nock=chest+new Vec3(-.1f,.13f,.255f*ratio)*scale;var full=chest+new Vec3(-.1f,.26f,.1f*ratio)*scale;var forward=pose["chest"].WorldRotation.Rotate(Vec3.UnitX)*side;var bowPole=Vec3.Lerp(pole,forward+Vec3.UnitY*(w=="r"?.2f:-.2f),draw);pole=bowPole.Normalized();if(w=="l")p=Vec3.Lerp(p,shoulder,draw);else{var hip=sh+new Vec3(0,-.3f*ratio,-.19f*ratio)*scale;p=t<.16f?Vec3.Lerp(p,hip,Smooth(t/.16f)):t<.26f?Vec3.Lerp(hip,nock,Smooth((t-.16f)/.1f)):t<.3f?nock:t<.57f?Vec3.Lerp(nock,full,Smooth((t-.3f)/.27f)):t<.65f?full:t<.74f?full+new Vec3(-.055f,0,-.055f)*scale*Smooth((t-.65f)/.09f):Vec3.Lerp(full+new Vec3(-.055f,0,-.055f)*scale,p,Smooth((t-.74f)/.26f));}}
   else if(kind=="cast")p=Vec3.Lerp(p,sh+new Vec3(-side*.08f,-.04f,.44f*ratio)*scale,guard);
   else if(!walkLike&&kind is not "idle" and not "guard" and not "crouch" and not "jump" and not "land" and not "death"){if(w=="r"||kind is "axe" or "spear" or "spear-low"){var prep=sh+new Vec3(w=="l"?-.1f:.02f,.1f*ratio,-.22f*ratio)*scale;var attack=sh;var fwd=w=="l"?-.08f:.12f;var end=attack+new Vec3(fwd,kind is "plunge" or "spear-low"?-.26f:kind=="axe"?-.16f:-.07f,.43f*ratio)*scale;p=t<.3f?Vec3.Lerp(p,prep,Smooth(t/.3f)):t<.5f?Vec3.Lerp(prep,end,Smooth((t-.3f)/.2f)):Vec3.Lerp(end,p,Smooth((t-.5f)/.5f));}}
   // For the default pole (0,0,-1), Target already yields (1,0,0), so this override only changes
   // bow arms, whose pole was bent.
   if(kind=="death")p=Vec3.Lerp(p,sh+new Vec3(side*.32f*ratio,-.2f*ratio,.2f)*scale,Smooth(t));var armTarget=Target($"{w}_upperarm",$"{w}_forearm",$"{w}_hand",p,pole);armTarget.BindPlaneNormal=[1,0,0];effectors.Add(armTarget);}
  MotionTrajectoryAuthoring.SolveTargets(project,s,effectors);
  return s;}
 /// <summary>
 /// Clamped smoothstep 3t²-2t³: Smooth(.25)=.15625 and Smooth(.5)=.5, and inputs past either end
 /// hold at 0 or 1.
 /// </summary>
 static float Smooth(float t){t=System.Math.Clamp(t,0,1);return t*t*(3-2*t);}
 /// <summary>
 /// BindPlaneNormal is the pole's horizontal part turned a quarter turn about Y, so pole (0,0,1)
 /// gives (-1,0,0).
 /// </summary>
 static MotionEffectorTarget Target(string start,string pivot,string end,Vec3 position,Vec3 pole)=>new(){Start=start,Pivot=pivot,End=end,Position=[position.X,position.Y,position.Z],Pole=[pole.X,pole.Y,pole.Z],BindPlaneNormal=[-pole.Z,0,pole.X]};
}
