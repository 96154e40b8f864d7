/*
 * Four requests, one per session step, each carrying the session; the mediator routes each by its
 * type to the handler that answers whether the session goes on.
 */
using LiveStreamingServerNet.Rtmp.Internal;
using Mediator;

namespace LiveStreamingServerNet.Rtmp.Server.Internal.RtmpEvents
{
    internal record RtmpHandshakeC0Event(RtmpClientSession Session) : IRequest<RtmpEventConsumingResult>;

    internal record RtmpHandshakeC1Event(RtmpClientSession Session) : IRequest<RtmpEventConsumingResult>;

    internal record RtmpHandshakeC2Event(RtmpClientSession Session) : IRequest<RtmpEventConsumingResult>;

    internal record RtmpChunkEvent(RtmpClientSession Session) : IRequest<RtmpEventConsumingResult>;
}
