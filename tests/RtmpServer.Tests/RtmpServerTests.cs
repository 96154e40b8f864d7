/*
 * Drives sessions end to end with a mediator whose container registers logging, so the RTMP
 * handlers resolve. Two tests speak over loopback TCP, one to a bare session and one to the whole
 * server, while the third feeds a hand-built byte sequence through a MemoryStream and sends chunk
 * events one at a time. HandshakeAsync is the client half of the handshake shared by the TCP
 * tests.
 */
using System.Net;
using System.Net.Sockets;
using LiveStreamingServerNet.Rtmp.Server.Internal;
using LiveStreamingServerNet.Rtmp.Server.Internal.RtmpEvents;
using Mediator;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace RtmpServerTests
{
    public class RtmpServerTests
    {
        private readonly ServiceProvider _services = new ServiceCollection().AddLogging().AddMediator().BuildServiceProvider();

        private IMediator Mediator => _services.GetRequiredService<IMediator>();

        private static async Task<byte[]> HandshakeAsync(NetworkStream client)
        {
            var c1 = new byte[1536];
            Random.Shared.NextBytes(c1);
            await client.WriteAsync((byte[])[3, .. c1]);
            var s0S1S2 = new byte[1 + 2 * 1536];
            await client.ReadExactlyAsync(s0S1S2);
            Assert.Equal(3, s0S1S2[0]);
            // S2 starts at 1 + 1536 = 1537: its bytes 0 to 3 and 8 onward must echo C1, while
            // bytes 4 to 7 hold the server's read time and are not compared.
            Assert.Equal(c1[..4], s0S1S2[1537..1541]);
            Assert.Equal(c1[8..], s0S1S2[1545..]);
            return s0S1S2;
        }

        [Fact(Timeout = 10000)]
        public async Task Handshake_answers_S0_S1_S2_and_then_reads_chunks()
        {
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var client = new TcpClient();
            await client.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
            var session = new RtmpClientSession(1, (await listener.AcceptTcpClientAsync()).GetStream(), Mediator, NullLogger.Instance);
            var running = session.RunAsync(CancellationToken.None);

            var s0S1S2 = await HandshakeAsync(client.GetStream());
            // S1 is sent back as C2, whose content isn't checked. Shutting down the send side then
            // makes the first chunk read hit end of stream, an IOException that ends RunAsync
            // normally.
            await client.GetStream().WriteAsync(s0S1S2.AsMemory(1, 1536));
            client.Client.Shutdown(SocketShutdown.Send);
            await running;

            Assert.Equal(RtmpSessionState.ReadingChunks, session.State);
        }

        [Fact(Timeout = 10000)]
        public async Task Client_dropping_in_C1_ends_its_own_session_while_the_server_serves_the_next()
        {
            using var stopping = new CancellationTokenSource();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // RunAsync starts the listener before its first await, so LocalEndpoint already holds
            // the port assigned for port 0 when the clients connect.
            var server = new RtmpServer(Mediator, _services.GetRequiredService<ILogger<RtmpServer>>()).RunAsync(listener, stopping.Token);
            using var next = new TcpClient();
            await next.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
            using var dropping = new TcpClient();
            await dropping.ConnectAsync((IPEndPoint)listener.LocalEndpoint);

            var droppingStream = dropping.GetStream();
            // C0 plus only 100 of C1's 1536 bytes; after the shutdown, the session's C1 read hits
            // end of stream and the server disposes the stream, so this read returns 0.
            await droppingStream.WriteAsync(new byte[1 + 100]);
            dropping.Client.Shutdown(SocketShutdown.Send);
            Assert.Equal(0, await droppingStream.ReadAsync(new byte[1]));

            // The client that connected first is served only now, which shows the other session's
            // end left it untouched.
            await HandshakeAsync(next.GetStream());
            stopping.Cancel();
            await server;
        }

        [Fact]
        public async Task Chunk_reader_joins_chunks_into_messages_after_the_rules_of_the_chunk_stream()
        {
            byte[] payload = new byte[300];
            byte[] bytes =
            [
                // Chunk stream 3, type 0: timestamp 1000, length 300, type 9, stream 1; then two type-3 continuations.
                0x03, 0x00, 0x03, 0xE8, 0x00, 0x01, 0x2C, 9, 1, 0, 0, 0, .. payload[..128],
                0xC3, .. payload[..128],
                0xC3, .. payload[..44],
                // Type 1: delta 40, length 10, type 8; type 2: delta 20.
                0x43, 0x00, 0x00, 0x28, 0x00, 0x00, 0x0A, 8, .. payload[..10],
                0x83, 0x00, 0x00, 0x14, .. payload[..10],
                // 2-byte chunk stream id 164, extended timestamp 0x01000000 on the type-0 and the type-3 chunk.
                0x00, 100, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x82, 18, 1, 0, 0, 0, 0x01, 0x00, 0x00, 0x00, .. payload[..128],
                0xC0, 100, 0x01, 0x00, 0x00, 0x00, .. payload[..2],
                // Set Chunk Size 256, then a 200-byte message in one chunk.
                0x02, 0, 0, 0, 0, 0, 4, 1, 0, 0, 0, 0, 0x00, 0x00, 0x01, 0x00,
                0x43, 0x00, 0x00, 0x01, 0x00, 0x00, 0xC8, 9, .. payload[..200],
                // Type 1 on a chunk stream that has no previous header.
                0x45, 0x00, 0x00, 0x01, 0x00, 0x00, 0x01, 9, 0
            ];
            // Each event consumes the next chunk from memory, and a non-null Payload means a
            // message is still partial.
            var session = new RtmpClientSession(1, new MemoryStream(bytes), Mediator, NullLogger.Instance);
            async Task<RtmpChunkStreamContext> ReadChunkAsync(uint chunkStreamId)
            {
                Assert.True((await Mediator.Send(new RtmpChunkEvent(session))).Succeeded);
                return session.ChunkStreams[chunkStreamId];
            }

            // At the default chunk size of 128, the 300-byte message takes chunks of 128, 128 and
            // 44, and only the third completes it.
            Assert.NotNull((await ReadChunkAsync(3)).Payload);
            Assert.NotNull((await ReadChunkAsync(3)).Payload);
            var message = await ReadChunkAsync(3);
            Assert.Equal((null, 1000u, 300, (byte)9, 1u), (message.Payload, message.Timestamp, message.MessageLength, message.MessageTypeId, message.MessageStreamId));
            message = await ReadChunkAsync(3);
            // The type-1 header adds 40 to 1000 and keeps stream id 1 from the type-0 header; the
            // type-2 chunk then reuses length 10 and type 8 and adds 20.
            Assert.Equal((1040u, 10, (byte)8, 1u), (message.Timestamp, message.MessageLength, message.MessageTypeId, message.MessageStreamId));
            message = await ReadChunkAsync(3);
            Assert.Equal((null, 1060u, 10, (byte)8), (message.Payload, message.Timestamp, message.MessageLength, message.MessageTypeId));

            Assert.NotNull((await ReadChunkAsync(164)).Payload);
            message = await ReadChunkAsync(164);
            // After 128 bytes, a type-3 chunk carries the last 2 and repeats the extended
            // timestamp, but only the type-0 header sets the message's timestamp.
            Assert.Equal((null, 0x01000000u, 130, (byte)18), (message.Payload, message.Timestamp, message.MessageLength, message.MessageTypeId));

            await ReadChunkAsync(2);
            Assert.Equal(256, session.InChunkSize);
            // Chunk stream 3 goes on from 1060 with delta 1, and the 200-byte message now fits one
            // chunk under the new size of 256.
            message = await ReadChunkAsync(3);
            Assert.Equal((null, 1061u, 200), (message.Payload, message.Timestamp, message.MessageLength));

            // 0x45 opens chunk stream 5 with a type-1 header, and with no earlier header to build
            // on, the handler answers failure.
            Assert.False((await Mediator.Send(new RtmpChunkEvent(session))).Succeeded);
        }
    }
}
