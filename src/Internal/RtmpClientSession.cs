using LiveStreamingServerNet.Rtmp.Internal;
using LiveStreamingServerNet.Rtmp.Server.Internal.RtmpEvents;
using Mediator;
using Microsoft.Extensions.Logging;

namespace LiveStreamingServerNet.Rtmp.Server.Internal
{
    internal enum RtmpSessionState
    {
        WaitingForC0,
        WaitingForC1,
        WaitingForC2,
        ReadingChunks
    }

    /// <summary>
    /// What chunk reading keeps of one chunk stream: its last header and its unfinished payload.
    /// </summary>
    internal sealed class RtmpChunkStreamContext
    {
        public uint Timestamp { get; set; }
        public uint TimestampDelta { get; set; }
        public bool HasExtendedTimestamp { get; set; }
        public int MessageLength { get; set; }
        public byte MessageTypeId { get; set; }
        public uint MessageStreamId { get; set; }
        public byte[]? Payload { get; set; }
        public int PayloadReceived { get; set; }
    }

    /// <summary>
    /// One RTMP client: sends the event for its state through the mediator until a handler
    /// answers failure or the client goes away, then closes the connection.
    /// </summary>
    internal sealed class RtmpClientSession
    {
        private readonly IMediator _mediator;
        private readonly ILogger _logger;

        public RtmpClientSession(int id, Stream networkStream, IMediator mediator, ILogger logger)
        {
            Id = id;
            NetworkStream = networkStream;
            _mediator = mediator;
            _logger = logger;
        }

        public int Id { get; }
        public Stream NetworkStream { get; }
        public RtmpSessionState State { get; set; }
        public int InChunkSize { get; set; } = 128;
        public Dictionary<uint, RtmpChunkStreamContext> ChunkStreams { get; } = new();

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                RtmpEventConsumingResult result;
                do
                {
                    IRequest<RtmpEventConsumingResult> @event = State switch
                    {
                        RtmpSessionState.WaitingForC0 => new RtmpHandshakeC0Event(this),
                        RtmpSessionState.WaitingForC1 => new RtmpHandshakeC1Event(this),
                        RtmpSessionState.WaitingForC2 => new RtmpHandshakeC2Event(this),
                        _ => new RtmpChunkEvent(this)
                    };
                    result = await _mediator.Send(@event, cancellationToken);
                }
                while (result.Succeeded);
            }
            catch (IOException)
            {
                // The client went away (end of stream or a broken connection).
            }
            finally
            {
                NetworkStream.Dispose();
                _logger.LogInformation("Client {ClientId}: connection closed", Id);
            }
        }
    }
}
