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
    /// <summary>The LAN owner grant that came with <see cref="CreatedRoom"/>; null when none did.</summary>
    string? CreatedOwnerGrant => null;
    /// <summary>True when the directory hands room creators a LAN owner grant.</summary>
    bool SupportsLanOwnerControl => false;
    IReadOnlyList<JoinIssue> LastRefusal { get; }
    string Host { get; }

    void Connect();
    void Pump();
    bool RequestListing();
    bool CreateRoom(RoomCreateSpec spec);
    void ClearRefusal();
    void ConsumeCreatedRoom();
}
