/*
 * Defines two immutable records: a lease tying an operation to a character, environment, room,
 * seat and release, and a control message naming an action with optional lease, ticket or
 * departure payloads.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using Talnodor.Platform.Sdk.Discovery;

namespace Talnodor.Platform.Sdk.Galtarex;

public sealed record GaltarexCharacterLease(Guid OperationId, string CharacterId, string Environment, Guid RoomId, Guid SeatId, GaltarexReleaseIdentity Release);

/// <summary>
/// Each payload defaults to null, so a control may carry only its action string.
/// </summary>
public sealed record GaltarexCharacterControl(string Action, GaltarexCharacterLease? Lease = null, GaltarexAdmissionTicket? Ticket = null, GaltarexDepartureGrant? Departure = null);
