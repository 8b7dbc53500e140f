/*
 * Produces a plain-text runtime recipe for an ElvoLin project. It contains a count snapshot, fixed
 * guidance on import review, export and codegen endpoints, reference-frame math and attachments, a
 * fenced C# integration example, optional layered-playback guidance and the sorted clip list.
 * Generate picks an example clip, a default bone mask and an overlay clip, and turns each into a
 * quoted expression. It hands these to RuntimeIntegrationExampleBuilder, whose lines are copied
 * verbatim into the code fence. Which example blocks appear depends on which expressions are null,
 * and Generate uses the same mask-and-overlay test to decide whether to print layered guidance.
 */
using System.Text;
using ElvoLin.Core.Animation;
using ElvoLin.Core.Models;
using ElvoLin.Core.Validation;

namespace ElvoLin.Core.Serialization;

public static class RuntimeRecipeBuilder
{
    /// <summary>
    /// Throws ArgumentNullException for a null project. Whatever ProjectNameResolver returns for
    /// clipName, including null, becomes the example clip, and null suppresses all clip-specific
    /// output.
    /// </summary>
    public static string Generate(ElvoLinProject project, string? clipName = null)
    {
        ArgumentNullException.ThrowIfNull(project);

        // Sorting case-insensitively makes the clip list and the overlay choice independent of
        // dictionary order; for example, keys run and Idle become Idle, run.
        var clipNames = project.Clips.Keys.OrderBy(static name => name, StringComparer.OrdinalIgnoreCase).ToList();
        var resolvedClipName = ProjectNameResolver.ResolveClipNameOrDefault(project, clipName);
        // The literal and the data expression are both null or both set, which is what
        // BuildExampleLines checks before writing playback code. The name is wrapped in quotes
        // as-is, giving for example "Idle" and project.Clips["Idle"].
        var clipNameLiteral = resolvedClipName is null ? null : $"\"{resolvedClipName}\"";
        var clipDataExpression = resolvedClipName is null ? null : $"project.Clips[\"{resolvedClipName}\"]";
        // The first mask name in case-insensitive order, or null when BoneMasks is empty; a null
        // mask disables both the layered guidance and the layered example.
        var defaultMaskName = project.BoneMasks.Keys.OrderBy(static name => name, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        // The overlay is the first sorted clip whose name differs from the example clip, falling
        // back to the example clip itself. For example, clips Idle and Run with Idle chosen give
        // Run, and only Idle gives Idle. With clips present but no resolved name, the first sorted
        // clip is used; with no clips at all the overlay is null.
        var overlayClipName = clipNames.FirstOrDefault(name => !string.Equals(name, resolvedClipName, StringComparison.OrdinalIgnoreCase))
                           ?? resolvedClipName;
        var maskExpression = defaultMaskName is null ? null : $"\"{defaultMaskName}\"";
        var overlayClipExpression = overlayClipName is null ? null : $"\"{overlayClipName}\"";
        // The file name is passed unquoted because BuildExampleLines quotes it itself, while the
        // other three arguments are already quoted expressions.
        var integrationLines = RuntimeIntegrationExampleBuilder.BuildExampleLines(
            "elvolin.json", clipNameLiteral, clipDataExpression, maskExpression, overlayClipExpression);

        var builder = new StringBuilder();
        builder.AppendLine("ElvoLin Runtime Recipes");
        builder.AppendLine();
        builder.AppendLine("Snapshot");
        // Bones may be null and is then reported as 0.
        builder.AppendLine($"- Bones: {project.Bones?.Count ?? 0}");
        builder.AppendLine($"- Stances: {project.Stances.Count}");
        builder.AppendLine($"- Clips: {project.Clips.Count}");
        if (!string.IsNullOrWhiteSpace(resolvedClipName))
        {
            builder.AppendLine($"- Example clip: {resolvedClipName}");
        }

        builder.AppendLine();
        builder.AppendLine("Import Review");
        builder.AppendLine("- Review incoming JSON with `POST api/project/import/review`.");
        builder.AppendLine("- Send `{ incomingProject, currentProject? }` so the planner can compare the import against the current snapshot.");
        builder.AppendLine("- Inspect `replacePreview`, `mergeKeepCurrentRigPreview`, and `mergeUseImportedRigPreview` before mutating the project.");
        builder.AppendLine("- If `requiresRigConfirmation` is true, choose explicitly between `merge_keep_current_rig` and `merge_use_imported_rig`.");
        builder.AppendLine("- Apply the chosen action with `POST api/project/import/apply` and `{ incomingProject, currentProject?, decision }`.");

        builder.AppendLine();
        builder.AppendLine("Export and Code Generation");
        builder.AppendLine("- Export the full project with `GET api/project/export`.");
        builder.AppendLine("- Export one clip package with `GET api/project/export/{clipName}`.");
        builder.AppendLine("- Export one stance package with `GET api/project/export/stance/{name}`.");
        builder.AppendLine("- Generate Runtime Code with `POST api/project/codegen` and `mode: \"clip\"`, `\"all\"`, or `\"recipes\"`.");
        builder.AppendLine("- `GET api/project/codegen` returns the shared all-clips bundle.");
        builder.AppendLine("- `GET api/project/codegen/{clipName}` returns a single generated clip file.");

        builder.AppendLine();
        builder.AppendLine("Reference Frame and Attachments");
        // These formulas are repeated as comments in the generated example, so a change to one
        // should be matched in the other.
        builder.AppendLine("- ElvoLin runtime space is Y-up, right-handed, and meter-based; authored `rx`, `ry`, `rz` values are Euler degrees converted to quaternions in X -> Y -> Z order.");
        builder.AppendLine("- Root bones use their local pose directly; children resolve with `P_world = P_parent + rotate(Q_parent, P_local)` and `Q_world = Q_parent * Q_local`.");
        builder.AppendLine("- For engine conversion, use `p_engine = C * p_elvolin` and `R_engine = C * R_elvolin * inverse(C)`, where `C` maps ElvoLin axes into the engine basis.");
        builder.AppendLine("- If conversion includes a handedness flip or reflection, convert through a matrix or explicit axis remap instead of treating the flip as a normal quaternion rotation.");
        builder.AppendLine("- Use `deltaLocal = inverse(currentLocal) * targetLocal` for local correction and `deltaWorld = targetWorld * inverse(currentWorld)` for world correction.");
        builder.AppendLine("- `frame.BoneAssets` is the desired current binding set; consuming games should create, replace, or remove attached objects to match that set after project defaults and stance overrides are resolved.");

        builder.AppendLine();
        builder.AppendLine("Runtime Integration");
        builder.AppendLine("```csharp");
        // Each example line is appended verbatim inside the csharp fence, and empty entries become
        // blank lines.
        foreach (var line in integrationLines)
        {
            builder.AppendLine(line);
        }
        builder.AppendLine("```");

        // Printed only when a mask and an overlay clip both exist; the timings quoted match the
        // defaults written into the layered example code.
        if (!string.IsNullOrWhiteSpace(maskExpression) && !string.IsNullOrWhiteSpace(overlayClipExpression))
        {
            builder.AppendLine();
            builder.AppendLine("Layered Integration");
            builder.AppendLine("- Recommended starter timings: base transition `0.10s`, overlay transition `0.02s`, blend-in `0.05s`, blend-out `0.08s`.");
            builder.AppendLine("- `transitionDuration` controls clip-to-clip crossfade timing; blend-in and blend-out control mask alpha ramps.");
            builder.AppendLine("- Reset/glitch check: keep a persistent base clip, switch overlays by crossfade, and avoid force-replay each frame.");
            builder.AppendLine("- Slow-transition check: lower base transition first (`0.10s` target), then tighten overlay transition (`0.02s` target).");
            builder.AppendLine("- Directional offsets: use `SetMaskYawOffset(maskName, yawDeg, blend)` for lower/upper body steering without custom math; it turns about `YawAxis` (Y on platform/3D rigs, Z on top-down).");
        }

        // Lists every clip in clipNames order, not only the example clip; the section is skipped
        // when the project has no clips.
        if (clipNames.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Available Clips");
            foreach (var name in clipNames)
            {
                builder.AppendLine($"- {name}");
            }
        }

        // TrimEnd drops the newline left by the last AppendLine, so the recipe ends on its final
        // content line.
        return builder.ToString().TrimEnd();
    }
}

/// <summary>
/// Builds the C# usage snippet as a list of source lines for embedding in the recipe text.
/// </summary>
internal static class RuntimeIntegrationExampleBuilder
{
    /// <summary>
    /// Always writes a preamble that loads projectFileName and builds a skeleton. Controller
    /// playback follows only when both clip expressions are non-blank, and layered playback only
    /// when the mask and overlay expressions are also non-blank. With all four set, the output has
    /// the preamble, the single-clip block and the layered block. With clips but no mask, the
    /// single-clip block is followed by an omission note. With no clip, only the preamble and a
    /// no-clips note are written.
    /// </summary>
    public static IReadOnlyList<string> BuildExampleLines(
        string projectFileName,
        string? clipExpression,
        string? clipDataExpression,
        string? maskExpression = null,
        string? overlayClipExpression = null)
    {
        // Only projectFileName goes through CodeGenerator.ToCSharpStringLiteral, while the four
        // expression arguments are spliced into the code unchanged, so callers must pass
        // ready-made C# expressions.
        var lines = new List<string>
        {
            "using ElvoLin.Core.Animation;",
            "using ElvoLin.Core.Serialization;",
            string.Empty,
            $"var project = ElvoLinJson.LoadFile({CodeGenerator.ToCSharpStringLiteral(projectFileName)});",
            string.Empty,
            "// For a new compact top-down actor: project = TopDownAnimationLibrary.CreateProject();",
            "// Existing project geometry is preserved until an explicit proportion edit.",
            "// Preview: SkeletonProportionTransform.Preview(project, proportionOptions).",
            "// Apply the reviewed Project, rebuild the skeleton/controller and reset SupportContactSolver/PelvisMotionFilter.",
            "// RootCorrection is already in the returned rig; never add it again to gameplay or jump displacement.",
            "var skeleton = SkeletonBuilder.BuildFromProject(project);"
        };

        // Both values are required: clipExpression feeds AnimClipCompiler.Compile, and
        // clipDataExpression supplies TotalDur and Events to Play.
        if (!string.IsNullOrWhiteSpace(clipExpression) && !string.IsNullOrWhiteSpace(clipDataExpression))
        {
            lines.Add($"var clip = AnimClipCompiler.Compile({clipExpression}, project);");
            lines.Add($"var clipData = {clipDataExpression};");
            lines.Add(string.Empty);
            lines.Add("var controller = new AnimController(skeleton);");
            lines.Add(string.Empty);
            lines.Add("controller.OnAnimEvent += (evtName) =>");
            lines.Add("{");
            lines.Add("    // Immediate callback for crossed clip events");
            lines.Add("};");
            lines.Add(string.Empty);
            lines.Add("controller.OnClipComplete += (clipName) =>");
            lines.Add("{");
            lines.Add("    // Non-looping clip finished");
            lines.Add("};");
            lines.Add(string.Empty);
            lines.Add("controller.Play(clip, clipData.TotalDur, clipData.Events);");
            lines.Add(string.Empty);
            lines.Add("// Locomotion only (retain gaitRate across frames):");
            lines.Add("// gaitRate = LocomotionPlayback.Step(gaitRate, LocomotionPlayback.Target(measuredSpeedMetresPerSecond, running), deltaTime);");
            lines.Add("// controller.Speed = gaitRate; // 2/6 m/s nominal, bounded 0.25..1.6, 120 ms response");
            lines.Add("// Walk/run switches: CrossfadeAtTime(next, duration, 0.10f, state.NormalizedClipTime * duration).");
            lines.Add("// Actions use authoritative cast IDs/ticks and controller.Speed = 1; smoothing must not delay impact.");
            lines.Add("controller.Update(deltaTime);");
            lines.Add("var state = controller.CurrentState;");
            lines.Add("var frame = EnginePoseFrameBuilder.Build(skeleton, project, state);");
            lines.Add("// state.ActiveTargetStance -> the runtime's current stance target");
            lines.Add("// state.FiredEvents -> events crossed during this update");
            lines.Add("// frame.Bones -> resolved local/world transforms in ElvoLin space: Y-up, right-handed, meters");
            lines.Add("// Child FK: P_world = P_parent + rotate(Q_parent, P_local); Q_world = Q_parent * Q_local");
            lines.Add("// Engine basis conversion: p_engine = C * p_elvolin; R_engine = C * R_elvolin * inverse(C)");
            lines.Add("// frame.BoneAssets -> desired current binding set after project defaults and stance overrides");
            lines.Add("// Create, replace, or remove attached engine objects so live attachments match frame.BoneAssets");

            // This block is nested inside the clip block because it reuses clipExpression as the
            // base clip.
            if (!string.IsNullOrWhiteSpace(maskExpression) && !string.IsNullOrWhiteSpace(overlayClipExpression))
            {
                lines.Add(string.Empty);
                lines.Add("// Layered base + overlay playback using a named bone mask");
                lines.Add($"var layered = new LayeredAnimController(project);");
                // Doubled braces become literal braces in the interpolated string, so the emitted
                // code contains an object initializer.
                lines.Add($"layered.SetBaseClipTarget(new BaseClipTargetOptions {{ ClipName = {clipExpression}, PlaybackSpeed = 1f, TransitionDuration = 0.10f }});");
                lines.Add($"layered.SetOverlayClipTarget(new OverlayClipTargetOptions {{ ClipName = {overlayClipExpression}, MaskName = {maskExpression}, PlaybackSpeed = 1f, BlendTarget = 1f, TransitionDuration = 0.02f, BlendInDuration = 0.05f, BlendOutDuration = 0.08f }});");
                lines.Add($"// SetMaskYawOffset turns about layered.YawAxis (Y on platform/3D rigs, Z on top-down)");
                lines.Add($"layered.SetMaskYawOffset({maskExpression}, yawDeg: 15f, blend: 0.5f);");
                lines.Add($"layered.FadeOutOverlay({maskExpression}, blendOutDuration: 0.08f);");
                lines.Add($"layered.RemoveMaskOffset({maskExpression});");
                lines.Add("layered.Update(deltaTime);");
                lines.Add("var layeredState = layered.CurrentState;");
                lines.Add("var layeredFrame = layered.GetCurrentFrame();");
                lines.Add("// transitionDuration = clip-to-clip crossfade seconds");
                lines.Add("// blendInDuration / blendOutDuration = mask alpha ramp seconds");
                lines.Add("// effectiveWeight per bone = maskWeight * layeredState.OverlayBlend");
                lines.Add("// layeredState.FiredEvents -> per-channel events with ChannelName + EventName");
                lines.Add("// layeredFrame.BoneAssets -> desired binding set with base/overlay stance precedence");
                lines.Add("// Local rotation delta: deltaLocal = inverse(currentLocal) * targetLocal");
                lines.Add("// World rotation delta: deltaWorld = targetWorld * inverse(currentWorld)");
            }
            else
            {
                // Reached when a clip exists but the mask or overlay expression is blank, for
                // example a project with clips and an empty BoneMasks.
                lines.Add(string.Empty);
                lines.Add("// No named bone masks are available in this project, so layered playback is omitted.");
            }
        }
        else
        {
            // Reached when either clip expression is blank; Generate sets both to null when no
            // example clip resolves.
            lines.Add("// No clips are currently available in this project.");
        }

        return lines;
    }
}
