/*
 * Reports a rehydrate call's outcome. The defaults stand for nothing applied, no failed rows,
 * cursor 0 and no refusal code, so unset fields read as an empty result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnodor.Platform.Sdk.Rooms.Contract.V1;

public sealed record ProjectRoomRehydrateResult
{
    public int Applied { get; init; } = 0;

    public int AlreadyPresent { get; init; } = 0;

    public IReadOnlyList<long> FailedRowIds { get; init; } = Array.Empty<long>();

    public long NextCursor { get; init; } = 0L;

    public string? RefusedCode { get; init; }
}
