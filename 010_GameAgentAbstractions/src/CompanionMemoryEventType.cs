namespace GameAgent.Abstractions;

/// <summary>
/// 同伴事件类型。
/// </summary>
public enum CompanionMemoryEventType : byte
{
    Helped = 1,
    Harmed = 2,
    GiftReceived = 3,
    PromiseMade = 4,
    SharedVictory = 5,
    /// <summary>LLM 经 companion_reflect 写入的反思「文件」；与基线 enum 1–5 区分，持久化 byte 稳定。</summary>
    Reflection = 100,
}
