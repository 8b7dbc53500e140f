namespace GameAgent.Abstractions;

public sealed record CompanionMemoryEvent
{
    public long Seq { get; init; }               // autoincrement, set by db
    public required int Tick { get; init; }
    public required CompanionMemoryEventType Type { get; init; }
    public int CounterpartyId { get; init; }     // 0 = N/A / self
    public double Magnitude { get; init; } = 1;
    public string Summary { get; init; } = "";   // human-readable for the LLM
    /// <summary>
    /// Stamped at construction unless set; a deserialized event missing this field gets the load
    /// time.
    /// </summary>
    public DateTime RecordedUtc { get; init; } = DateTime.UtcNow;
}
