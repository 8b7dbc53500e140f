/*
 * Four immutable records carry documentation history values: a public acknowledgement pairing a
 * store id with a cursor, a public resolution naming an operation, record, expected revision,
 * chosen event and note, and internal checkpoint and binding records. Each has an explicit
 * constructor, init-only properties and a matching Deconstruct, with no logic beyond assignment.
 */
using System;

namespace Talnodor.Platform.Sdk.Documentation;

public sealed record DocumentationHistoryAcknowledgement
{
    /// <summary>
    /// Stores both arguments as given with no checks, so a null or empty Cursor is kept unchanged.
    /// </summary>
    public DocumentationHistoryAcknowledgement(Guid StoreId, string Cursor)
    {
        this.StoreId = StoreId;
        this.Cursor = Cursor;
    }

    public Guid StoreId { get; init; }

    public string Cursor { get; init; }

    /// <summary>
    /// Output order matches the constructor, so var (storeId, cursor) = ack yields the values in
    /// the order they were passed.
    /// </summary>
    public void Deconstruct(out Guid StoreId, out string Cursor)
    {
        StoreId = this.StoreId;
        Cursor = this.Cursor;
    }
}

/// <summary>
/// Record equality compares all five properties by value, and with-expressions can copy one while
/// changing individual fields.
/// </summary>
public sealed record DocumentationHistoryResolution
{
    public DocumentationHistoryResolution(
        Guid OperationId,
        Guid RecordId,
        long ExpectedRevision,
        Guid ChosenEventId,
        string Note)
    {
        this.OperationId = OperationId;
        this.RecordId = RecordId;
        this.ExpectedRevision = ExpectedRevision;
        this.ChosenEventId = ChosenEventId;
        this.Note = Note;
    }

    public Guid OperationId { get; init; }

    public Guid RecordId { get; init; }

    public long ExpectedRevision { get; init; }

    public Guid ChosenEventId { get; init; }

    public string Note { get; init; }

    public void Deconstruct(
        out Guid OperationId,
        out Guid RecordId,
        out long ExpectedRevision,
        out Guid ChosenEventId,
        out string Note)
    {
        OperationId = this.OperationId;
        RecordId = this.RecordId;
        ExpectedRevision = this.ExpectedRevision;
        ChosenEventId = this.ChosenEventId;
        Note = this.Note;
    }
}

/// <summary>
/// Holds only a cursor and no store id.
/// </summary>
internal sealed record DocumentationHistoryCheckpoint
{
    public DocumentationHistoryCheckpoint(string Cursor)
    {
        this.Cursor = Cursor;
    }

    public string Cursor { get; init; }

    public void Deconstruct(out string Cursor)
    {
        Cursor = this.Cursor;
    }
}

internal sealed record DocumentationHistoryBinding
{
    public DocumentationHistoryBinding(Guid StoreId, string ScopeKey)
    {
        this.StoreId = StoreId;
        this.ScopeKey = ScopeKey;
    }

    public Guid StoreId { get; init; }

    public string ScopeKey { get; init; }

    public void Deconstruct(out Guid StoreId, out string ScopeKey)
    {
        StoreId = this.StoreId;
        ScopeKey = this.ScopeKey;
    }
}
