using LiveStreamingServerNet.Rtmp.Internal;
using Mediator;

namespace LiveStreamingServerNet.Rtmp.Server.Internal.RtmpEvents
{
    internal record RtmpHandshakeC0Event : IRequest<RtmpEventConsumingResult>;

    internal record RtmpHandshakeC1Event : IRequest<RtmpEventConsumingResult>;

    internal record RtmpHandshakeC2Event : IRequest<RtmpEventConsumingResult>;

    internal record RtmpChunkEvent : IRequest<RtmpEventConsumingResult>;
}
