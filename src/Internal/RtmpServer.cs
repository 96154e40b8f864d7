/*
 * Accepts TCP clients in a loop and starts a session for each without waiting for it, so clients
 * are served concurrently. All sessions share the server's cancellation token and logger, and
 * cancelling the token ends the accept loop and stops the listener.
 */
using System.Net.Sockets;
using Mediator;
using Microsoft.Extensions.Logging;

namespace LiveStreamingServerNet.Rtmp.Server.Internal
{
    /// <summary>
    /// Accepts RTMP clients and serves each in a session of its own until it is stopped.
    /// </summary>
    internal sealed class RtmpServer
    {
        private readonly IMediator _mediator;
        private readonly ILogger<RtmpServer> _logger;

        public RtmpServer(IMediator mediator, ILogger<RtmpServer> logger)
        {
            _mediator = mediator;
            _logger = logger;
        }

        public async Task RunAsync(TcpListener listener, CancellationToken cancellationToken)
        {
            listener.Start();
            _logger.LogInformation("Listening for RTMP clients on {EndPoint}", listener.LocalEndpoint);
            try
            {
                for (var clientId = 1; ; clientId++)
                {
                    var client = await listener.AcceptTcpClientAsync(cancellationToken);
                    _logger.LogInformation("Client {ClientId}: connected from {EndPoint}", clientId, client.Client.RemoteEndPoint);
                    // The session task is discarded, not awaited, so the loop returns at once to
                    // accepting the next client.
                    _ = new RtmpClientSession(clientId, client.GetStream(), _mediator, _logger).RunAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            finally
            {
                // Runs however the loop ends; it closes only the listening socket, not the
                // sessions already running.
                listener.Stop();
            }
        }
    }
}
