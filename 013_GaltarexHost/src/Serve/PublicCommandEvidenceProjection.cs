/*
 * Turns the five supported simulation input commands into JSON replay payloads and checks such
 * payloads on the way back in. Project emits {"type": fully qualified name, "command": {fields}}
 * only when the command's runtime type is exactly one of the five, its module carries the audited
 * version id, and every float field is finite. Anything else yields the shared replayGap payload.
 * IsReplaySafePayload accepts a payload only when the same module check passes, the outer object
 * has exactly "type" and "command", the type names one of the five commands, and the command
 * object holds exactly that command's fields as booleans, finite floats or Int32 values.
 */
using System.Text.Json;
using BrileTec.Simulation.Input;

namespace Galtarex.Host.Serve;

/// <summary>Projects the one module-attested command union into portable live-replay payloads.</summary>
public static class PublicCommandEvidenceProjection
{
    // Guard-layer.authority: the included payload union is owned by the exact attested
    // Aldeto module. Any module or member drift fails closed to an explicit replay gap.
    public static Guid AuditedSimulationModule { get; } = new("87c194d2-be27-4547-a3cd-36e9f898d0d9");
    /// <summary>
    /// The gap payload is built once and cloned, so it stays valid after its JsonDocument is
    /// disposed and can be shared by every Gap() result.
    /// </summary>
    private static readonly JsonElement GapPayload = CreateGapPayload();

    /// <summary>
    /// This compares the module's MVID for exact equality, so any rebuilt module with a different
    /// version id gives false.
    /// </summary>
    public static bool SupportsModule(Guid module) => module == AuditedSimulationModule;

    /// <summary>
    /// The kind is "replayGap" and the payload is {"reason":"public-replay-incomplete"}.
    /// </summary>
    public static Projection Gap() => new("replayGap", GapPayload);

    /// <summary>
    /// A null command, a type outside the five, a foreign module or a non-finite float each return
    /// Gap() instead of throwing.
    /// </summary>
    public static Projection Project(object? command)
    {
        if (command is null) return Gap();
        // This uses exact runtime type equality, so a subclass of a listed command is not accepted
        // here.
        Type type = command.GetType();
        if (type != typeof(MoveCommand) && type != typeof(MeleeAttackCommand) &&
            type != typeof(CastSkillInputCommand) && type != typeof(SpawnCreatureCommand) &&
            type != typeof(HostDamageCommand)) return Gap();
        // All five types are checked through their own module, which has to be the audited one.
        if (!SupportsModule(type.Module.ModuleVersionId)) return Gap();
        using MemoryStream buffer = new();
        using (Utf8JsonWriter writer = new(buffer))
        {
            writer.WriteStartObject();
            switch (command)
            {
                // The when-guards route a NaN or infinite float to the default branch, so such a
                // command becomes a gap rather than an unreadable number.
                case MoveCommand move when Finite(move.DeltaX, move.DeltaY):
                    Start(writer, nameof(MoveCommand));
                    Number(writer, "tick", move.Tick);
                    Number(writer, "playerId", move.PlayerId);
                    Number(writer, "deltaX", move.DeltaX);
                    Number(writer, "deltaY", move.DeltaY);
                    Number(writer, "commandId", move.CommandId);
                    writer.WriteBoolean("runHeld", move.RunHeld);
                    writer.WriteBoolean("jumpPressed", move.JumpPressed);
                    writer.WriteBoolean("crouchHeld", move.CrouchHeld);
                    Number(writer, "sourceEntityId", move.SourceEntityId);
                    break;
                case MeleeAttackCommand attack when Finite(attack.DirectionX, attack.DirectionZ, attack.TargetX, attack.TargetZ):
                    Start(writer, nameof(MeleeAttackCommand));
                    Number(writer, "tick", attack.Tick);
                    Number(writer, "playerId", attack.PlayerId);
                    Number(writer, "directionX", attack.DirectionX);
                    Number(writer, "directionZ", attack.DirectionZ);
                    Number(writer, "commandId", attack.CommandId);
                    // The enum is cast to int so that the int Number overload writes its numeric
                    // value.
                    Number(writer, "styleId", (int)attack.StyleId);
                    writer.WriteBoolean("hasTarget", attack.HasTarget);
                    Number(writer, "targetX", attack.TargetX);
                    Number(writer, "targetZ", attack.TargetZ);
                    Number(writer, "sourceEntityId", attack.SourceEntityId);
                    break;
                case CastSkillInputCommand cast when Finite(cast.TargetX, cast.TargetY):
                    Start(writer, nameof(CastSkillInputCommand));
                    Number(writer, "hotbarSlot", cast.HotbarSlot);
                    Number(writer, "targetX", cast.TargetX);
                    Number(writer, "targetY", cast.TargetY);
                    // Tick, PlayerId, CommandId and SourceEntityId are read through
                    // PlayerOrderedInputCommand casts, while the other cases read them from the
                    // command itself.
                    Number(writer, "tick", ((PlayerOrderedInputCommand)cast).Tick);
                    Number(writer, "playerId", ((PlayerOrderedInputCommand)cast).PlayerId);
                    Number(writer, "commandId", ((PlayerOrderedInputCommand)cast).CommandId);
                    Number(writer, "sourceEntityId", ((PlayerOrderedInputCommand)cast).SourceEntityId);
                    break;
                case SpawnCreatureCommand spawn when Finite(spawn.X, spawn.Z):
                    Start(writer, nameof(SpawnCreatureCommand));
                    Number(writer, "tick", spawn.Tick);
                    Number(writer, "arenaIndex", spawn.ArenaIndex);
                    Number(writer, "creatureTemplateId", spawn.CreatureTemplateId);
                    Number(writer, "teamId", spawn.TeamId);
                    Number(writer, "x", spawn.X);
                    Number(writer, "z", spawn.Z);
                    Number(writer, "level", spawn.Level);
                    Number(writer, "commandId", spawn.CommandId);
                    Number(writer, "sourceEntityId", spawn.SourceEntityId);
                    break;
                case HostDamageCommand damage when Finite(damage.Damage):
                    Start(writer, nameof(HostDamageCommand));
                    Number(writer, "tick", damage.Tick);
                    Number(writer, "targetEntityId", damage.TargetEntityId);
                    Number(writer, "sourceEntityId", damage.SourceEntityId);
                    Number(writer, "damage", damage.Damage);
                    Number(writer, "damageType", (int)damage.DamageType);
                    Number(writer, "commandId", damage.CommandId);
                    break;
                default:
                    return Gap();
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        using JsonDocument document = JsonDocument.Parse(buffer.ToArray());
        // Cloning detaches the element from the document, which is disposed when the method
        // returns. For a move the result is
        // {"type":"BrileTec.Simulation.Input.MoveCommand","command":{"tick":…,…}}.
        return new("command", document.RootElement.Clone());
    }

    // Every union member is a closed flat record with bool/int/float-only fields.
    // Only exact MVID matches are considered current; absence, unlisted member names,
    // extra fields, or incompatible scalars are safe replay gaps rather than input.
    public static bool IsReplaySafePayload(JsonElement payload) =>
        SupportsModule(typeof(MoveCommand).Module.ModuleVersionId) &&
        Properties(payload, "type", "command") && payload.GetProperty("type") is { ValueKind: JsonValueKind.String } type &&
        type.GetString() switch
        {
            Prefix + nameof(MoveCommand) => new[] { "tick", "playerId", "deltaX", "deltaY", "commandId", "runHeld", "jumpPressed", "crouchHeld", "sourceEntityId" },
            Prefix + nameof(MeleeAttackCommand) => new[] { "tick", "playerId", "directionX", "directionZ", "commandId", "styleId", "hasTarget", "targetX", "targetZ", "sourceEntityId" },
            Prefix + nameof(CastSkillInputCommand) => new[] { "hotbarSlot", "targetX", "targetY", "tick", "playerId", "commandId", "sourceEntityId" },
            Prefix + nameof(SpawnCreatureCommand) => new[] { "tick", "arenaIndex", "creatureTemplateId", "teamId", "x", "z", "level", "commandId", "sourceEntityId" },
            Prefix + nameof(HostDamageCommand) => new[] { "tick", "targetEntityId", "sourceEntityId", "damage", "damageType", "commandId" },
            _ => null
        } is { } names && Properties(payload.GetProperty("command"), names) &&
        payload.GetProperty("command").EnumerateObject().All(property =>
            property.Name is "runHeld" or "jumpPressed" or "crouchHeld" or "hasTarget"
                ? property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False
                : property.Value.ValueKind == JsonValueKind.Number && property.Name switch
                {
                    "deltaX" or "deltaY" or "directionX" or "directionZ" or "targetX" or "targetY" or "targetZ" or "x" or "z" or "damage" => property.Value.TryGetSingle(out float number) && Single.IsFinite(number),
                    _ => property.Value.TryGetInt32(out _)
                });

    /// <summary>
    /// The object must have exactly the given names, each once, in any order. For names {a,b},
    /// {"b":1,"a":2} passes, while {"a":1,"a":2} fails the distinct count and {"a":1} fails the
    /// length check.
    /// </summary>
    internal static bool Properties(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object) return false;
        JsonProperty[] properties = element.EnumerateObject().ToArray();
        return properties.Length == names.Length &&
            properties.Select(static property => property.Name).Distinct(StringComparer.Ordinal).Count() == names.Length &&
            properties.All(property => Array.Exists(names, name => name == property.Name));
    }
    /// <summary>
    /// A call with no arguments yields true, since All over an empty array is true.
    /// </summary>
    private static bool Finite(params float[] values) => values.All(Single.IsFinite);
    private static JsonElement CreateGapPayload()
    {
        using JsonDocument document = JsonDocument.Parse("""{"reason":"public-replay-incomplete"}""");
        return document.RootElement.Clone();
    }
    /// <summary>
    /// The int and float overloads are chosen by the argument's static type, so each field keeps
    /// the number form of its source member.
    /// </summary>
    private static void Number(Utf8JsonWriter writer, string name, int value) => writer.WriteNumber(name, value);
    private static void Number(Utf8JsonWriter writer, string name, float value) => writer.WriteNumber(name, value);
    /// <summary>
    /// This leaves the "command" object open, and the caller must close it before closing the outer
    /// object.
    /// </summary>
    private static void Start(Utf8JsonWriter writer, string name)
    {
        // The type string is the full namespace name, which must match the Prefix + nameof cases
        // in IsReplaySafePayload.
        writer.WriteString("type", Prefix + name);
        writer.WritePropertyName("command");
        writer.WriteStartObject();
    } private const string Prefix = "BrileTec.Simulation.Input.";
    /// <summary>
    /// Kind is "command" for a projected command and "replayGap" for a gap.
    /// </summary>
    public readonly record struct Projection(string Kind, JsonElement Payload);
}
