/*
 * Handles the three handshake steps of an RTMP session, one event each: reading C0, reading C1 and
 * answering with S0, S1 and S2 in a single write, then reading C2. Each handler advances the
 * session's State only after its reads and writes complete, and that is how the session's loop
 * picks the next step's event. A failed read or write throws before the state changes.
 */
using System.Buffers.Binary;
using LiveStreamingServerNet.Rtmp.Internal;
using LiveStreamingServerNet.Rtmp.Server.Internal.RtmpEvents;
using Mediator;
using Microsoft.Extensions.Logging;

namespace LiveStreamingServerNet.Rtmp.Server.Internal.RtmpEventHandlers
{
    internal sealed class RtmpHandshakeC0EventHandler : IRequestHandler<RtmpHandshakeC0Event, RtmpEventConsumingResult>
    {
        public async ValueTask<RtmpEventConsumingResult> Handle(RtmpHandshakeC0Event @event, CancellationToken cancellationToken)
        {
            await @event.Session.NetworkStream.ReadExactlyAsync(new byte[1], cancellationToken);
            @event.Session.State = RtmpSessionState.WaitingForC1;
            return new RtmpEventConsumingResult(true);
        }
    }

    internal sealed class RtmpHandshakeC1EventHandler : IRequestHandler<RtmpHandshakeC1Event, RtmpEventConsumingResult>
    {
        public const int HandshakeSize = 1536;
        private const byte Version = 3;

        public async ValueTask<RtmpEventConsumingResult> Handle(RtmpHandshakeC1Event @event, CancellationToken cancellationToken)
        {
            var c1 = new byte[HandshakeSize];
            await @event.Session.NetworkStream.ReadExactlyAsync(c1, cancellationToken);
            // Taken right after C1 arrives, not when the reply is built; it becomes bytes 4 to 7
            // of S2.
            var c1ReadAt = (uint)Environment.TickCount;

            // S0: the version; S1: time, 4 zero bytes, random bytes; S2: C1 with the time at which it was read.
            var reply = new byte[1 + 2 * HandshakeSize];
            reply[0] = Version;
            var s1 = reply.AsSpan(1, HandshakeSize);
            // Bytes 4 to 7 of S1 stay zero from the new array, and random bytes fill S1 from
            // offset 8 on.
            BinaryPrimitives.WriteUInt32BigEndian(s1, (uint)Environment.TickCount);
            Random.Shared.NextBytes(s1[8..]);
            var s2 = reply.AsSpan(1 + HandshakeSize);
            // S2 echoes C1 whole before its bytes 4 to 7 are overwritten, so a client can compare
            // bytes 0 to 3 and 8 onward with what it sent.
            c1.CopyTo(s2);
            BinaryPrimitives.WriteUInt32BigEndian(s2[4..], c1ReadAt);

            await @event.Session.NetworkStream.WriteAsync(reply, cancellationToken);
            @event.Session.State = RtmpSessionState.WaitingForC2;
            return new RtmpEventConsumingResult(true);
        }
    }

    internal sealed class RtmpHandshakeC2EventHandler : IRequestHandler<RtmpHandshakeC2Event, RtmpEventConsumingResult>
    {
        private readonly ILogger<RtmpHandshakeC2EventHandler> _logger;

        public RtmpHandshakeC2EventHandler(ILogger<RtmpHandshakeC2EventHandler> logger)
        {
            _logger = logger;
        }

        public async ValueTask<RtmpEventConsumingResult> Handle(RtmpHandshakeC2Event @event, CancellationToken cancellationToken)
        {
            // C2's content is read and discarded without being compared with S1.
            await @event.Session.NetworkStream.ReadExactlyAsync(new byte[RtmpHandshakeC1EventHandler.HandshakeSize], cancellationToken);
            _logger.LogInformation("Client {ClientId}: handshake complete", @event.Session.Id);
            @event.Session.State = RtmpSessionState.ReadingChunks;
            return new RtmpEventConsumingResult(true);
        }
    }
}
