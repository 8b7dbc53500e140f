/*
 * Per-actor record: Pose steps State and caches Frame for reuse, while Paint compares LastRecoil
 * to detect new hits.
 */
using TalvoVia;
using Talnodor.TopDown.Content;
using Talnodor.TopDown.Core;
using Talnodor.TopDown.Aldeto;
using SFML.Graphics;
using SFML.System;
using Color = SFML.Graphics.Color;
using Math = System.Math;

namespace Talnodor.TopDown.ElvoLin;

public sealed partial class RigUnitPainter
{
    private sealed class NaturalActor
    {
        public CharacterPresentationState State;
        public RigPoseFrame? Frame;
        public float LastRecoil;
    }
}
