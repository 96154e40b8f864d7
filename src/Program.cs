/*
 * Serves RTMP on the port given as the first argument, or on 1935, until Ctrl+C is pressed.
 */
using System.Net;
using System.Net.Sockets;
using LiveStreamingServerNet.Rtmp.Server.Internal;
using Mediator;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var port = args.Length > 0 ? int.Parse(args[0]) : 1935;

using var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole())
    .AddMediator()
    .BuildServiceProvider();

using var stopping = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the event keeps the process alive, so the token can stop the server and the using
    // declarations can dispose their resources.
    e.Cancel = true;
    stopping.Cancel();
};

var server = new RtmpServer(services.GetRequiredService<IMediator>(), services.GetRequiredService<ILogger<RtmpServer>>());
await server.RunAsync(new TcpListener(IPAddress.Any, port), stopping.Token);
