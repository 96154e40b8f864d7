/*
 * Reads one RTMP chunk per event and folds it into the session's per-chunk-stream state, so a
 * message split over several chunks is assembled across successive calls. Header types 1 to 3 take
 * the fields they omit from that stored state, so a chunk stream must open with type 0. A finished
 * message is logged, and a Set Chunk Size message changes the payload size of every later chunk
 * the session reads.
 */
using System.Buffers.Binary;
using LiveStreamingServerNet.Rtmp.Internal;
using LiveStreamingServerNet.Rtmp.Server.Internal.RtmpEvents;
using Mediator;
using Microsoft.Extensions.Logging;

namespace LiveStreamingServerNet.Rtmp.Server.Internal.RtmpEventHandlers
{
    /// <summary>
    /// Reads one chunk; logs each message once its payload is complete and applies Set Chunk Size.
    /// </summary>
    internal sealed class RtmpChunkEventHandler : IRequestHandler<RtmpChunkEvent, RtmpEventConsumingResult>
    {
        /// <summary>
        /// Message type 1 is Set Chunk Size, whose payload begins with the new size as a big-endian
        /// 32-bit value.
        /// </summary>
        private const byte SetChunkSizeMessageTypeId = 1;
        private const uint ExtendedTimestampMarker = 0xFFFFFF;
        private readonly ILogger<RtmpChunkEventHandler> _logger;

        public RtmpChunkEventHandler(ILogger<RtmpChunkEventHandler> logger)
        {
            _logger = logger;
        }

        public async ValueTask<RtmpEventConsumingResult> Handle(RtmpChunkEvent @event, CancellationToken cancellationToken)
        {
            var session = @event.Session;
            var stream = session.NetworkStream;
            // Eleven bytes fit the largest message header (type 0); the buffer is reused for the
            // extra basic-header bytes and the extended timestamp.
            var buffer = new byte[11];

            // Basic header: fmt, then the chunk stream id in its 1-, 2- or 3-byte form.
            await stream.ReadExactlyAsync(buffer.AsMemory(0, 1), cancellationToken);
            var fmt = buffer[0] >> 6;
            var chunkStreamId = buffer[0] & 0x3Fu;
            // Ids 0 and 1 in the low six bits announce one or two more bytes: 0x00 then 100 gives
            // 64 + 100 = 164, and 0x01 then 10, 2 gives 64 + 10 + 2 * 256 = 586.
            if (chunkStreamId < 2)
            {
                await stream.ReadExactlyAsync(buffer.AsMemory(0, (int)chunkStreamId + 1), cancellationToken);
                chunkStreamId = 64u + buffer[0] + (chunkStreamId == 1 ? buffer[1] * 256u : 0u);
            }

            if (!session.ChunkStreams.TryGetValue(chunkStreamId, out var chunkStream))
            {
                if (fmt != 0)
                {
                    // No previous header to take the rest of this one from.
                    return new RtmpEventConsumingResult(false);
                }

                session.ChunkStreams[chunkStreamId] = chunkStream = new RtmpChunkStreamContext();
            }

            // Message header of type 0 (11 bytes), 1 (7), 2 (3) or 3 (none); what it lacks stays from the previous one.
            await stream.ReadExactlyAsync(buffer.AsMemory(0, fmt switch { 0 => 11, 1 => 7, 2 => 3, _ => 0 }), cancellationToken);
            var timestamp = fmt < 3 ? (uint)(buffer[0] << 16 | buffer[1] << 8 | buffer[2]) : chunkStream.TimestampDelta;
            if (fmt < 3)
            {
                // A field of 0xFFFFFF means 4 extended-timestamp bytes follow the header; a type-3
                // chunk keeps the flag of the header before it and reads those 4 bytes too.
                chunkStream.HasExtendedTimestamp = timestamp == ExtendedTimestampMarker;
            }

            if (fmt < 2)
            {
                chunkStream.MessageLength = buffer[3] << 16 | buffer[4] << 8 | buffer[5];
                chunkStream.MessageTypeId = buffer[6];
            }

            if (fmt == 0)
            {
                chunkStream.MessageStreamId = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(7));
            }

            if (chunkStream.HasExtendedTimestamp)
            {
                await stream.ReadExactlyAsync(buffer.AsMemory(0, 4), cancellationToken);
                timestamp = BinaryPrimitives.ReadUInt32BigEndian(buffer);
            }

            // A type-0 timestamp also serves as the delta of the type-3 chunks that start the next messages.
            chunkStream.TimestampDelta = timestamp;
            // A header of type 0, 1 or 2, or a type-3 chunk with no message in progress, starts a
            // new message: type 0 sets the timestamp outright, and the others add the delta, so
            // 1000 then deltas 40 and 20 give 1040 and 1060.
            if (fmt < 3 || chunkStream.Payload is null)
            {
                chunkStream.Timestamp = fmt == 0 ? timestamp : chunkStream.Timestamp + timestamp;
                chunkStream.Payload = new byte[chunkStream.MessageLength];
                chunkStream.PayloadReceived = 0;
            }

            var payload = chunkStream.Payload;
            // Each chunk carries at most InChunkSize payload bytes, so a 300-byte message at the
            // default 128 arrives as 128, 128 and 44.
            var size = Math.Min(session.InChunkSize, payload.Length - chunkStream.PayloadReceived);
            await stream.ReadExactlyAsync(payload.AsMemory(chunkStream.PayloadReceived, size), cancellationToken);
            chunkStream.PayloadReceived += size;
            if (chunkStream.PayloadReceived < payload.Length)
            {
                return new RtmpEventConsumingResult(true);
            }

            // Clearing the payload marks the message complete, so the next type-3 chunk on this
            // stream starts a new one.
            chunkStream.Payload = null;
            _logger.LogInformation(
                "Client {ClientId}: message on chunk stream {ChunkStreamId}: type {MessageTypeId}, stream {MessageStreamId}, timestamp {Timestamp}, length {MessageLength}",
                session.Id, chunkStreamId, chunkStream.MessageTypeId, chunkStream.MessageStreamId, chunkStream.Timestamp, payload.Length);
            if (chunkStream.MessageTypeId == SetChunkSizeMessageTypeId)
            {
                session.InChunkSize = (int)BinaryPrimitives.ReadUInt32BigEndian(payload);
            }

            return new RtmpEventConsumingResult(true);
        }
    }
}
