/*
 * Checks how the mediator, built from a container with no logging registered, answers messages
 * that have no handler and RTMP events whose handlers can't be resolved. The final loop sends the
 * same event twice, each time on the thread pool with a five-second limit, so a send that blocks
 * or hangs fails the test with a TimeoutException instead of stalling it.
 */
using LiveStreamingServerNet.Rtmp.Server.Internal.RtmpEvents;
using Mediator;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace RtmpServerTests
{
    public class MediatorTests
    {
        private record UnhandledRequest : IRequest<int>;
        private record UnhandledCommand : ICommand<int>;
        private record UnhandledQuery : IQuery<int>;
        private record SomeNotification : INotification;

        [Fact]
        public async Task Mediator_rejects_every_message_but_the_rtmp_events()
        {
            var mediator = new ServiceCollection().AddMediator().BuildServiceProvider().GetRequiredService<IMediator>();

            await Assert.ThrowsAsync<ArgumentNullException>(() => mediator.Send((object)null!).AsTask());
            await Assert.ThrowsAsync<InvalidMessageException>(() => mediator.Send(new object()).AsTask());
            // The cast to object selects the untyped Send overload; the next assertion sends the
            // same unhandled request through the typed overload.
            await Assert.ThrowsAsync<MissingMessageHandlerException>(() => mediator.Send((object)new UnhandledRequest()).AsTask());
            await Assert.ThrowsAsync<MissingMessageHandlerException>(() => mediator.Send(new UnhandledRequest()).AsTask());
            await Assert.ThrowsAsync<MissingMessageHandlerException>(() => mediator.Send(new UnhandledCommand()).AsTask());
            await Assert.ThrowsAsync<MissingMessageHandlerException>(() => mediator.Send(new UnhandledQuery()).AsTask());
            Assert.Throws<InvalidMessageException>(() => mediator.CreateStream(new object()));
            // A notification with no handlers completes without throwing.
            await mediator.Publish(new SomeNotification());

            // No logging is registered, so the handlers can't be resolved: each send fails, none hangs
            for (var i = 0; i < 2; i++)
                await Assert.ThrowsAsync<InvalidOperationException>(() =>
                    Task.Run(() => mediator.Send(new RtmpHandshakeC0Event(null!)).AsTask()).WaitAsync(TimeSpan.FromSeconds(5)));
        }
    }
}
