using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>What the master's seat can ask of a match, local or remote.</summary>
public interface IMasterVerbs
{
    void FireTrigger(int slotIndex, float cursorX, float cursorZ);
    void SpawnUnit(int paletteIndex, float x, float z);
    void PlaceTrap(int paletteIndex, float x, float z);
    void SetReady(bool ready);
    void Possess(int entityId);
    void Release();
    void Steer(float directionX, float directionZ);
    void AttackNow(int targetEntityId);
}

/// <summary>What a challenger's seat can ask of a match, local or remote.</summary>
public interface IChallengerVerbs
{
    void SetReady(bool ready);
    void SendChallengerInput(float moveX, float moveZ, ChallengerInputFlags flags, float attackX, float attackZ);
    void SendCastSkill(int hotbarSlot, float targetX, float targetZ);
}
