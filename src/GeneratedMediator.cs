using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using LiveStreamingServerNet.Rtmp.Server.Internal.RtmpEvents;
using LiveStreamingServerNet.Rtmp.Server.Internal.RtmpEventHandlers;
using LiveStreamingServerNet.Rtmp.Internal;

#nullable enable
namespace Mediator
{
    /// <summary>
    /// Wrapper class for requests.
    /// </summary>
    /// <typeparam name="TRequest">Request type</typeparam>
    /// <typeparam name="TResponse">Expected response type</typeparam>
    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "3.0.0.0")]
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    internal sealed class RequestClassHandlerWrapper<TRequest, TResponse> where TRequest : class, IRequest<TResponse>
    {
        private readonly MessageHandlerDelegate<TRequest, TResponse> _rootHandler;

        public RequestClassHandlerWrapper(
            IRequestHandler<TRequest, TResponse> concreteHandler,
            IEnumerable<IPipelineBehavior<TRequest, TResponse>> pipelineBehaviours)
        {
            MessageHandlerDelegate<TRequest, TResponse> handler = concreteHandler.Handle;

            foreach (var pipeline in pipelineBehaviours.Reverse())
            {
                var handlerCopy = handler;
                handler = (message, cancellationToken) => pipeline.Handle(message, handlerCopy, cancellationToken);
            }

            _rootHandler = handler;
        }

        public ValueTask<TResponse> Handle(TRequest request, CancellationToken cancellationToken)
            => _rootHandler(request, cancellationToken);
    }

    /// <summary>
    /// Wrapper class for stream queries.
    /// </summary>
    /// <typeparam name="TRequest">Query type</typeparam>
    /// <typeparam name="TResponse">Expected response type</typeparam>
    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "3.0.0.0")]
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    internal sealed class StreamQueryClassHandlerWrapper<TRequest, TResponse> where TRequest : class, IStreamQuery<TResponse>
    {
        private readonly StreamHandlerDelegate<TRequest, TResponse> _rootHandler;

        public StreamQueryClassHandlerWrapper(
            IStreamQueryHandler<TRequest, TResponse> concreteHandler,
            IEnumerable<IStreamPipelineBehavior<TRequest, TResponse>> pipelineBehaviours)
        {
            StreamHandlerDelegate<TRequest, TResponse> handler = concreteHandler.Handle;

            foreach (var pipeline in pipelineBehaviours.Reverse())
            {
                var handlerCopy = handler;
                handler = (message, cancellationToken) => pipeline.Handle(message, handlerCopy, cancellationToken);
            }

            _rootHandler = handler;
        }

        public IAsyncEnumerable<TResponse> Handle(TRequest request, CancellationToken cancellationToken)
            => _rootHandler(request, cancellationToken);
    }

    /// <summary>
    /// Wrapper class for stream queries.
    /// </summary>
    /// <typeparam name="TRequest">Query type</typeparam>
    /// <typeparam name="TResponse">Expected response type</typeparam>
    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "3.0.0.0")]
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    internal sealed class StreamQueryStructHandlerWrapper<TRequest, TResponse> where TRequest : struct, IStreamQuery<TResponse>
    {
        private readonly StreamHandlerDelegate<TRequest, TResponse> _rootHandler;

        public StreamQueryStructHandlerWrapper(
            IStreamQueryHandler<TRequest, TResponse> concreteHandler,
            IEnumerable<IStreamPipelineBehavior<TRequest, TResponse>> pipelineBehaviours)
        {
            StreamHandlerDelegate<TRequest, TResponse> handler = concreteHandler.Handle;

            foreach (var pipeline in pipelineBehaviours.Reverse())
            {
                var handlerCopy = handler;
                handler = (message, cancellationToken) => pipeline.Handle(message, handlerCopy, cancellationToken);
            }

            _rootHandler = handler;
        }

        public IAsyncEnumerable<TResponse> Handle(TRequest request, CancellationToken cancellationToken)
            => _rootHandler(request, cancellationToken);
    }

    /// <summary>
    /// Interface describing a container probe used to inspect how the container resolves services.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "3.0.0.0")]
    internal interface IContainerProbe
    {
    }

    internal sealed class ContainerProbe0 : IContainerProbe
    {
    }

    internal sealed class ContainerProbe1 : IContainerProbe
    {
    }

    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "3.0.0.0")]
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    internal sealed class ContainerMetadata
    {
        public readonly bool ServicesUnderlyingTypeIsArray;

        public ContainerMetadata(IServiceProvider sp)
        {
            ServicesUnderlyingTypeIsArray = sp.GetServices<IContainerProbe>() is IContainerProbe[];
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "3.0.0.0")]
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public sealed class Mediator : IMediator, ISender, IPublisher
    {
        private readonly IServiceProvider _sp;
        private readonly ContainerMetadata _containerMetadata;
        private FastLazyValue<DICache> _diCacheLazy;

        public const ServiceLifetime ServiceLifetime = ServiceLifetime.Singleton;
        public const string NotificationPublisherName = "ForeachAwaitPublisher";

        public Mediator(IServiceProvider sp)
        {
            _sp = sp;
            _containerMetadata = sp.GetRequiredService<ContainerMetadata>();
            _diCacheLazy = new FastLazyValue<DICache>(
                () => new DICache(_sp, _containerMetadata));
        }

        internal ValueTask<RtmpEventConsumingResult> Send(RtmpChunkEvent message, CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));

            return _diCacheLazy.Value.Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpChunkEvent.Handle(message, cancellationToken);
        }

        internal ValueTask<RtmpEventConsumingResult> Send(RtmpHandshakeC0Event message, CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));

            return _diCacheLazy.Value.Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpHandshakeC0Event.Handle(message, cancellationToken);
        }

        internal ValueTask<RtmpEventConsumingResult> Send(RtmpHandshakeC1Event message, CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));

            return _diCacheLazy.Value.Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpHandshakeC1Event.Handle(message, cancellationToken);
        }

        internal ValueTask<RtmpEventConsumingResult> Send(RtmpHandshakeC2Event message, CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));

            return _diCacheLazy.Value.Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpHandshakeC2Event.Handle(message, cancellationToken);
        }

        public ValueTask<TResponse> Send<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default)
        {
            if (request is RtmpChunkEvent chunkEvent)
            {
                if (typeof(TResponse) == typeof(RtmpEventConsumingResult))
                {
                    var task = Send(chunkEvent, cancellationToken);
                    return Unsafe.As<ValueTask<RtmpEventConsumingResult>, ValueTask<TResponse>>(ref task);
                }

                return SendAsync(request, cancellationToken);
            }

            if (request is RtmpHandshakeC0Event handshakeC0Event)
            {
                if (typeof(TResponse) == typeof(RtmpEventConsumingResult))
                {
                    var task = Send(handshakeC0Event, cancellationToken);
                    return Unsafe.As<ValueTask<RtmpEventConsumingResult>, ValueTask<TResponse>>(ref task);
                }

                return SendAsync(request, cancellationToken);
            }

            if (request is RtmpHandshakeC1Event handshakeC1Event)
            {
                if (typeof(TResponse) == typeof(RtmpEventConsumingResult))
                {
                    var task = Send(handshakeC1Event, cancellationToken);
                    return Unsafe.As<ValueTask<RtmpEventConsumingResult>, ValueTask<TResponse>>(ref task);
                }

                return SendAsync(request, cancellationToken);
            }

            if (request is RtmpHandshakeC2Event handshakeC2Event)
            {
                if (typeof(TResponse) == typeof(RtmpEventConsumingResult))
                {
                    var task = Send(handshakeC2Event, cancellationToken);
                    return Unsafe.As<ValueTask<RtmpEventConsumingResult>, ValueTask<TResponse>>(ref task);
                }

                return SendAsync(request, cancellationToken);
            }

            ThrowInvalidRequest(request, nameof(request));
            return default;
        }

        private async ValueTask<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default)
        {
            if (request is RtmpChunkEvent chunkEvent)
            {
                var result = await Send(chunkEvent, cancellationToken);
                return Unsafe.As<RtmpEventConsumingResult, TResponse>(ref result);
            }

            if (request is RtmpHandshakeC0Event handshakeC0Event)
            {
                var result = await Send(handshakeC0Event, cancellationToken);
                return Unsafe.As<RtmpEventConsumingResult, TResponse>(ref result);
            }

            if (request is RtmpHandshakeC1Event handshakeC1Event)
            {
                var result = await Send(handshakeC1Event, cancellationToken);
                return Unsafe.As<RtmpEventConsumingResult, TResponse>(ref result);
            }

            if (request is RtmpHandshakeC2Event handshakeC2Event)
            {
                var result = await Send(handshakeC2Event, cancellationToken);
                return Unsafe.As<RtmpEventConsumingResult, TResponse>(ref result);
            }

            ThrowInvalidRequest(request, nameof(request));
            return default!;
        }

        public IAsyncEnumerable<TResponse> CreateStream<TResponse>(IStreamRequest<TResponse> request, CancellationToken cancellationToken = default)
        {
            ThrowInvalidStreamRequest(request, nameof(request));
            return null!;
        }

        public ValueTask<TResponse> Send<TResponse>(ICommand<TResponse> command, CancellationToken cancellationToken = default)
        {
            ThrowInvalidCommand(command, nameof(command));
            return default;
        }

        private async ValueTask<TResponse> SendAsync<TResponse>(ICommand<TResponse> command, CancellationToken cancellationToken = default)
        {
            ThrowInvalidCommand(command, nameof(command));
            return default!;
        }

        public IAsyncEnumerable<TResponse> CreateStream<TResponse>(IStreamCommand<TResponse> command, CancellationToken cancellationToken = default)
        {
            ThrowInvalidStreamCommand(command, nameof(command));
            return null!;
        }

        public ValueTask<TResponse> Send<TResponse>(IQuery<TResponse> query, CancellationToken cancellationToken = default)
        {
            ThrowInvalidQuery(query, nameof(query));
            return default;
        }

        private async ValueTask<TResponse> SendAsync<TResponse>(IQuery<TResponse> query, CancellationToken cancellationToken = default)
        {
            ThrowInvalidQuery(query, nameof(query));
            return default!;
        }

        public IAsyncEnumerable<TResponse> CreateStream<TResponse>(IStreamQuery<TResponse> query, CancellationToken cancellationToken = default)
        {
            ThrowInvalidStreamQuery(query, nameof(query));
            return null!;
        }

        public async ValueTask<object?> Send(object message, CancellationToken cancellationToken = default)
        {
            if (message is RtmpChunkEvent chunkEvent)
            {
                return await Send(chunkEvent, cancellationToken);
            }

            if (message is RtmpHandshakeC0Event handshakeC0Event)
            {
                return await Send(handshakeC0Event, cancellationToken);
            }

            if (message is RtmpHandshakeC1Event handshakeC1Event)
            {
                return await Send(handshakeC1Event, cancellationToken);
            }

            if (message is RtmpHandshakeC2Event handshakeC2Event)
            {
                return await Send(handshakeC2Event, cancellationToken);
            }

            ThrowInvalidMessage(message, nameof(message));
            return null;
        }

        public IAsyncEnumerable<object?> CreateStream(object message, CancellationToken cancellationToken = default)
        {
            ThrowInvalidStreamMessage(message, nameof(message));
            return null!;
        }

        public ValueTask Publish(object notification, CancellationToken cancellationToken = default)
        {
            ThrowInvalidNotification(notification, nameof(notification));
            return default;
        }

        public ValueTask Publish<TNotification>(TNotification notification, CancellationToken cancellationToken = default) where TNotification : INotification
        {
            ThrowInvalidNotification(notification, nameof(notification));
            return default;
        }

        [DoesNotReturn]
        private static void ThrowMissingHandler(object msg)
            => throw new MissingMessageHandlerException(msg);

        [DoesNotReturn]
        private static void ThrowInvalidMessage<T>(T msg, string? paramName = null)
        {
            if (msg is null)
            {
                ThrowArgumentNull(paramName);
            }

            if (msg is not IMessage)
            {
                ThrowInvalidMessage(msg);
            }

            ThrowMissingHandler(msg);
        }

        [DoesNotReturn]
        private static void ThrowInvalidRequest<T>(T msg, string? paramName = null)
        {
            if (msg is null)
            {
                ThrowArgumentNull(paramName);
            }
            
            if (msg is not IBaseRequest)
            {
                ThrowInvalidMessage(msg);
            }

            ThrowMissingHandler(msg);
        }

        [DoesNotReturn]
        private static void ThrowInvalidCommand<T>(T msg, string? paramName = null)
        {
            if (msg is null)
            {
                ThrowArgumentNull(paramName);
            }
            
            if (msg is not IBaseCommand)
            {
                ThrowInvalidMessage(msg);
            }

            ThrowMissingHandler(msg);
        }

        [DoesNotReturn]
        private static void ThrowInvalidQuery<T>(T msg, string? paramName = null)
        {
            if (msg is null)
            {
                ThrowArgumentNull(paramName);
            }
            
            if (msg is not IBaseQuery)
            {
                ThrowInvalidMessage(msg);
            }

            ThrowMissingHandler(msg);
        }

        [DoesNotReturn]
        private static void ThrowInvalidStreamMessage<T>(T msg, string? paramName = null)
        {
            if (msg is null)
            {
                ThrowArgumentNull(paramName);
            }
            
            if (msg is not IStreamMessage)
            {
                ThrowInvalidMessage(msg);
            }

            ThrowMissingHandler(msg);
        }

        [DoesNotReturn]
        private static void ThrowInvalidStreamRequest<T>(T msg, string? paramName = null)
        {
            if (msg is null)
            {
                ThrowArgumentNull(paramName);
            }
            
            if (msg is not IBaseStreamRequest)
            {
                ThrowInvalidMessage(msg);
            }

            ThrowMissingHandler(msg);
        }

        [DoesNotReturn]
        private static void ThrowInvalidStreamCommand<T>(T msg, string? paramName = null)
        {
            if (msg is null)
            {
                ThrowArgumentNull(paramName);
            }
            
            if (msg is not IBaseStreamCommand)
            {
                ThrowInvalidMessage(msg);
            }

            ThrowMissingHandler(msg);
        }

        [DoesNotReturn]
        private static void ThrowInvalidStreamQuery<T>(T msg, string? paramName = null)
        {
            if (msg is null)
            {
                ThrowArgumentNull(paramName);
            }
            
            if (msg is not IBaseStreamQuery)
            {
                ThrowInvalidMessage(msg);
            }

            ThrowMissingHandler(msg);
        }

        [DoesNotReturn]
        private static void ThrowArgumentNull(string? paramName)
            => throw new ArgumentNullException(paramName);

        [DoesNotReturn]
        private static void ThrowInvalidMessage<T>(T msg)
            => throw new InvalidMessageException(msg);

        private static void ThrowIfNull<T>(T argument, string paramName)
        {
            if (argument is null)
            {
                ThrowArgumentNull(paramName);
            }
        }

        private static void ThrowInvalidNotification<T>(T argument, string paramName)
        {
            if (argument is null)
            {
                ThrowArgumentNull(paramName);
            }

            if (argument is not INotification)
            {
                ThrowInvalidMessage(argument);
            }
        }

        [DoesNotReturn]
        private static void ThrowAggregateException(List<Exception> exceptions)
            => throw new AggregateException(exceptions);
        
        private static void MaybeThrowAggregateException(List<Exception>? exceptions)
        {
            if (exceptions is not null) ThrowAggregateException(exceptions);
        }

        private readonly struct DICache
        {
            private readonly IServiceProvider _sp;
            public readonly RequestClassHandlerWrapper<RtmpChunkEvent, RtmpEventConsumingResult> Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpChunkEvent;
            public readonly RequestClassHandlerWrapper<RtmpHandshakeC0Event, RtmpEventConsumingResult> Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpHandshakeC0Event;
            public readonly RequestClassHandlerWrapper<RtmpHandshakeC1Event, RtmpEventConsumingResult> Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpHandshakeC1Event;
            public readonly RequestClassHandlerWrapper<RtmpHandshakeC2Event, RtmpEventConsumingResult> Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpHandshakeC2Event;
            public readonly ForeachAwaitPublisher InternalNotificationPublisherImpl;            
            public DICache(IServiceProvider sp, ContainerMetadata containerMetadata)
            {
                _sp = sp;
                Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpChunkEvent = sp.GetRequiredService<RequestClassHandlerWrapper<RtmpChunkEvent, RtmpEventConsumingResult>>();
                Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpHandshakeC0Event = sp.GetRequiredService<RequestClassHandlerWrapper<RtmpHandshakeC0Event, RtmpEventConsumingResult>>();
                Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpHandshakeC1Event = sp.GetRequiredService<RequestClassHandlerWrapper<RtmpHandshakeC1Event, RtmpEventConsumingResult>>();
                Wrapper_For_LiveStreamingServerNet_Rtmp_Server_Internal_RtmpEvents_RtmpHandshakeC2Event = sp.GetRequiredService<RequestClassHandlerWrapper<RtmpHandshakeC2Event, RtmpEventConsumingResult>>();
                InternalNotificationPublisherImpl = sp.GetRequiredService<ForeachAwaitPublisher>();
            }
        }

        //Fast and low-allocation lazy initialization
        private struct FastLazyValue<T>
            where T : struct
        {
            private const long UNINIT = 0L;
            private const long INITING = 1L;
            private const long INITD = 2L;

            private Func<T> _generator;
            private long _state;
            private T _value;

            public T Value
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get
                {
                    if (Interlocked.Read(ref _state) == INITD) return _value;
                    return ValueSlow;
                }
            }

            private T ValueSlow
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    var beforeState = Interlocked.CompareExchange(ref _state, INITING, UNINIT);
                    switch (beforeState)
                    {
                        case INITD: return _value;
                        case INITING:
                            //Spin until we get a value
                            SpinWait spinner = default;
                            while (Interlocked.Read(ref _state) < INITD)
                            {
                                if (Interlocked.Read(ref _state) == UNINIT) return ValueSlow; //The generator threw: try again
                                spinner.SpinOnce();
                            }
                            return _value;
                        case UNINIT:
                            try { _value = _generator(); }
                            catch { Interlocked.Exchange(ref _state, UNINIT); throw; }
                            Interlocked.Exchange(ref _state, INITD);
                            return _value;
                        default: break;
                    }

                    //Shouldn't be reachable, but don't want exceptions
                    return _value;
                }
            }

            public FastLazyValue(Func<T> generator)
            {
                _generator = generator;
                _state = UNINIT;
                _value = default;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "3.0.0.0")]
    [DebuggerNonUserCode]
    [DebuggerStepThrough]
    public static class MediatorDependencyInjectionExtensions
    {
        public static IServiceCollection AddMediator(this IServiceCollection services)
        {
            const ServiceLifetime lifetime = Mediator.ServiceLifetime;
            services.Add(new ServiceDescriptor(typeof(Mediator), typeof(Mediator), lifetime));
            services.Add(new ServiceDescriptor(typeof(IMediator), sp => sp.GetRequiredService<Mediator>(), lifetime));
            services.Add(new ServiceDescriptor(typeof(ISender), sp => sp.GetRequiredService<Mediator>(), lifetime));
            services.Add(new ServiceDescriptor(typeof(IPublisher), sp => sp.GetRequiredService<Mediator>(), lifetime));
            services.Add(new ServiceDescriptor(typeof(ContainerMetadata), typeof(ContainerMetadata), lifetime));
            services.Add(new ServiceDescriptor(typeof(IContainerProbe), typeof(ContainerProbe0), lifetime));
            services.Add(new ServiceDescriptor(typeof(IContainerProbe), typeof(ContainerProbe1), lifetime));
            services.Add(new ServiceDescriptor(typeof(ForeachAwaitPublisher), typeof(ForeachAwaitPublisher), lifetime));

            services.Add(new ServiceDescriptor(typeof(IRequestHandler<RtmpChunkEvent, RtmpEventConsumingResult>), typeof(RtmpChunkEventHandler), lifetime));
            services.Add(new ServiceDescriptor(typeof(IRequestHandler<RtmpHandshakeC0Event, RtmpEventConsumingResult>), typeof(RtmpHandshakeC0EventHandler), lifetime));
            services.Add(new ServiceDescriptor(typeof(IRequestHandler<RtmpHandshakeC1Event, RtmpEventConsumingResult>), typeof(RtmpHandshakeC1EventHandler), lifetime));
            services.Add(new ServiceDescriptor(typeof(IRequestHandler<RtmpHandshakeC2Event, RtmpEventConsumingResult>), typeof(RtmpHandshakeC2EventHandler), lifetime));

            services.Add(new ServiceDescriptor(typeof(RequestClassHandlerWrapper<RtmpChunkEvent, RtmpEventConsumingResult>), typeof(RequestClassHandlerWrapper<RtmpChunkEvent, RtmpEventConsumingResult>), lifetime));
            services.Add(new ServiceDescriptor(typeof(RequestClassHandlerWrapper<RtmpHandshakeC0Event, RtmpEventConsumingResult>), typeof(RequestClassHandlerWrapper<RtmpHandshakeC0Event, RtmpEventConsumingResult>), lifetime));
            services.Add(new ServiceDescriptor(typeof(RequestClassHandlerWrapper<RtmpHandshakeC1Event, RtmpEventConsumingResult>), typeof(RequestClassHandlerWrapper<RtmpHandshakeC1Event, RtmpEventConsumingResult>), lifetime));
            services.Add(new ServiceDescriptor(typeof(RequestClassHandlerWrapper<RtmpHandshakeC2Event, RtmpEventConsumingResult>), typeof(RequestClassHandlerWrapper<RtmpHandshakeC2Event, RtmpEventConsumingResult>), lifetime));

            return services;
        }
    }
}

#nullable restore
