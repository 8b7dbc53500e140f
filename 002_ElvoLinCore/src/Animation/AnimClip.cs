/*
 * Holds one animation clip's name, whether it loops, and its ordered list of phases.
 */
namespace ElvoLin.Core.Animation;
public sealed class AnimClip { public string Name { get; set; }=string.Empty; public bool Loop {get;set;} public System.Collections.Generic.List<AnimPhase>Phases {get;}=new(); }
