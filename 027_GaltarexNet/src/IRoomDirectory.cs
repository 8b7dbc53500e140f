using System;
using System.Collections.Generic;

namespace Galtarex.Net;

/// A client of the room directory: lists the available games and creates new ones.
public interface IRoomDirectory : IDisposable
{
    /// <summary>
    /// The interface extends IDisposable, so whoever holds a directory client owns it and must
    /// dispose it.
    /// </summary>
    ConnectionPhase Phase { get; }
    string? Failure { get; }
    string StatusLine { get; }
    IReadOnlyList<RoomDescriptor> Rooms { get; }
    int ListingVersion { get; }
    RoomDescriptor? CreatedRoom { get; }
    IReadOnlyList<JoinIssue> LastRefusal { get; }
    string Host { get; }

    void Connect();
    void Pump();
    bool RequestListing();
    bool CreateRoom(RoomCreateSpec spec);
    void ClearRefusal();
    void ConsumeCreatedRoom();
}
