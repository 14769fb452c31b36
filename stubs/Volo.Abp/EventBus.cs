// Stand-in for ABP's Volo.Abp.EventBus and Volo.Abp.EventBus.RabbitMQ (not served): a local event bus over the registered handlers, and a distributed event bus over RabbitMQ.Client.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Json.SystemTextJson;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus
{
    public interface IEventHandler { }

    public interface ILocalEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class EventNameAttribute : Attribute
    {
        public string Name { get; }
        public EventNameAttribute(string name) { Name = name; }

        public static string GetNameOrDefault(Type eventType) =>
            eventType.GetCustomAttribute<EventNameAttribute>()?.Name
            ?? (eventType.GetCustomAttribute<GenericEventNameAttribute>() is { } generic && eventType.IsGenericType
                ? GetNameOrDefault(eventType.GetGenericArguments()[0]) + generic.Postfix
                : eventType.FullName!);
    }

    /// <summary>The name of a generic event is its argument's name with this postfix.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class GenericEventNameAttribute : Attribute
    {
        /// <summary>
        /// This stub has only a postfix. ABP's GenericEventNameAttribute also has a Prefix that is
        /// put before the argument's name.
        /// </summary>
        public string Postfix { get; set; } = "";
    }

    /// <summary>The handler classes of the program, by event type, found among the types of its modules.</summary>
    public class EventHandlerTypes
    {
        public List<Type> HandlerTypes { get; } = new();

        public IEnumerable<Type> For(Type handlerInterface, Type eventType) =>
            HandlerTypes.Where(h => h.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterface
                                                             && i.GetGenericArguments()[0].IsAssignableFrom(eventType)));

        public IEnumerable<Type> EventTypes(Type handlerInterface) =>
            HandlerTypes.SelectMany(h => h.GetInterfaces()).Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterface)
                .Select(i => i.GetGenericArguments()[0]).Distinct();

        /// <summary>Runs each handler in a scope of its own and in a unit of work (joined to the running one, if any).</summary>
        public static async Task InvokeAsync(IServiceScopeFactory scopeFactory, Type handlerType, Type handlerInterface, Type eventType, object eventData)
        {
            using var scope = scopeFactory.CreateScope();
            var handler = ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, handlerType);
            var method = handlerType.GetInterfaces()
                .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterface && i.GetGenericArguments()[0].IsAssignableFrom(eventType))
                .GetMethod("HandleEventAsync")!;
            using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin();
            try
            {
                await (Task)method.Invoke(handler, [eventData])!;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            await uow.CompleteAsync();
        }
    }

    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class AbpEventBusModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var handlers = new EventHandlerTypes();
            handlers.HandlerTypes.AddRange(context.Services.GetTypeFinder().Types
                .Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false } && typeof(IEventHandler).IsAssignableFrom(t)));
            context.Services.AddSingleton(handlers);
        }
    }
}

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true);
    }

    /// <summary>With a unit of work running, the event waits for it to complete; else the handlers run now.</summary>
    public class LocalEventBus : ILocalEventBus, ISingletonDependency
    {
        private readonly EventHandlerTypes _handlers;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public LocalEventBus(EventHandlerTypes handlers, IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager)
        {
            _handlers = handlers;
            _scopeFactory = scopeFactory;
            _unitOfWorkManager = unitOfWorkManager;
        }

        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class =>
            PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete);

        public async Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true)
        {
            if (onUnitOfWorkComplete && _unitOfWorkManager.Current is { } uow)
            {
                uow.AddLocalEvent(eventData);
                return;
            }
            // Here a handler that throws ends the loop, so the later handlers never run. ABP runs
            // every handler and then throws the collected exceptions.
            foreach (var handlerType in _handlers.For(typeof(ILocalEventHandler<>), eventData.GetType()).ToList())
            {
                await EventHandlerTypes.InvokeAsync(_scopeFactory, handlerType, typeof(ILocalEventHandler<>), eventData.GetType(), eventData);
            }
        }
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class;
        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true);
    }
}

namespace Volo.Abp.EventBus.RabbitMq
{
    public class AbpRabbitMqEventBusOptions
    {
        public string HostName { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 5672;
        public string UserName { get; set; } = "guest";
        public string Password { get; set; } = "guest";
        public string ExchangeName { get; set; } = "Melteria";
        public string ClientName { get; set; } = "Pacs";
    }

    /// <summary>
    /// Publishes to one direct exchange, the routing key being the event name and the body its JSON; consumes the
    /// events that this program handles from its own queue bound to that exchange.
    /// </summary>
    public class RabbitMqDistributedEventBus : IDistributedEventBus, ISingletonDependency, IAsyncDisposable
    {
        private readonly AbpRabbitMqEventBusOptions _options;
        private readonly EventHandlerTypes _handlers;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly ILogger<RabbitMqDistributedEventBus> _logger;
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly SemaphoreSlim _publishLock = new(1, 1);
        private IConnection? _connection;
        private IChannel? _publishChannel;
        private IChannel? _consumeChannel;

        public RabbitMqDistributedEventBus(IOptions<AbpRabbitMqEventBusOptions> options, EventHandlerTypes handlers,
            IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager, ILogger<RabbitMqDistributedEventBus> logger,
            IOptions<AbpSystemTextJsonSerializerOptions> jsonOptions)
        {
            _options = options.Value;
            _handlers = handlers;
            _scopeFactory = scopeFactory;
            _unitOfWorkManager = unitOfWorkManager;
            _logger = logger;
            // Enums are read by name or number, as other services send them.
            _jsonOptions = new JsonSerializerOptions(jsonOptions.Value.JsonSerializerOptions);
            _jsonOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
        }

        private async Task<IConnection> ConnectAsync()
        {
            if (_connection != null) return _connection;
            var factory = new ConnectionFactory { HostName = _options.HostName, Port = _options.Port, UserName = _options.UserName, Password = _options.Password };
            _connection = await factory.CreateConnectionAsync(_options.ClientName);
            return _connection;
        }

        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class =>
            PublishAsync(typeof(TEvent), eventData, onUnitOfWorkComplete, useOutbox);

        /// <summary>
        /// The useOutbox argument is ignored, so events are always sent straight to RabbitMQ. ABP
        /// can route them through a configured outbox instead.
        /// </summary>
        public async Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true)
        {
            if (onUnitOfWorkComplete && _unitOfWorkManager.Current is { } uow)
            {
                uow.AddDistributedEvent(eventData);
                return;
            }
            var body = JsonSerializer.SerializeToUtf8Bytes(eventData, eventData.GetType(), _jsonOptions);
            var name = EventNameAttribute.GetNameOrDefault(eventData.GetType());
            await _publishLock.WaitAsync();
            try
            {
                if (_publishChannel == null)
                {
                    _publishChannel = await (await ConnectAsync()).CreateChannelAsync();
                    await _publishChannel.ExchangeDeclareAsync(_options.ExchangeName, ExchangeType.Direct, durable: true);
                }
                var properties = new BasicProperties { ContentType = "application/json", DeliveryMode = DeliveryModes.Persistent, MessageId = Guid.NewGuid().ToString("N") };
                await _publishChannel.BasicPublishAsync(_options.ExchangeName, name, false, properties, body);
            }
            finally
            {
                _publishLock.Release();
            }
            _logger.LogInformation("Published {EventName} to RabbitMQ", name);
        }

        public async Task StartConsumingAsync()
        {
            var eventTypes = _handlers.EventTypes(typeof(IDistributedEventHandler<>)).ToDictionary(EventNameAttribute.GetNameOrDefault);
            _consumeChannel = await (await ConnectAsync()).CreateChannelAsync();
            await _consumeChannel.ExchangeDeclareAsync(_options.ExchangeName, ExchangeType.Direct, durable: true);
            await _consumeChannel.QueueDeclareAsync(_options.ClientName, durable: true, exclusive: false, autoDelete: false);
            foreach (var name in eventTypes.Keys) await _consumeChannel.QueueBindAsync(_options.ClientName, _options.ExchangeName, name);
            var consumer = new AsyncEventingBasicConsumer(_consumeChannel);
            consumer.ReceivedAsync += async (_, message) =>
            {
                try
                {
                    if (eventTypes.TryGetValue(message.RoutingKey, out var eventType))
                    {
                        var eventData = JsonSerializer.Deserialize(Encoding.UTF8.GetString(message.Body.Span), eventType, _jsonOptions)!;
                        foreach (var handlerType in _handlers.For(typeof(IDistributedEventHandler<>), eventType).ToList())
                        {
                            await EventHandlerTypes.InvokeAsync(_scopeFactory, handlerType, typeof(IDistributedEventHandler<>), eventType, eventData);
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Handling {EventName} failed", message.RoutingKey);
                }
                // A failed handler is only logged here, and the message is still acknowledged, so
                // it is dropped. ABP's RabbitMQ consumer nacks a failed message with requeue so
                // that it is delivered again.
                await _consumeChannel.BasicAckAsync(message.DeliveryTag, false);
            };
            await _consumeChannel.BasicConsumeAsync(_options.ClientName, autoAck: false, consumer);
        }

        public async ValueTask DisposeAsync()
        {
            if (_consumeChannel != null) await _consumeChannel.CloseAsync();
            if (_publishChannel != null) await _publishChannel.CloseAsync();
            if (_connection != null) await _connection.CloseAsync();
        }
    }

    [DependsOn(typeof(AbpEventBusModule))]
    public class AbpEventBusRabbitMqModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var configuration = context.Services.GetConfiguration();
            context.Services.Configure<AbpRabbitMqEventBusOptions>(options =>
            {
                // Host, port and credentials are bound here into the event bus options. In ABP
                // they belong to a separate RabbitMQ options class bound from the RabbitMQ
                // section, and only RabbitMQ:EventBus feeds these options.
                configuration.GetSection("RabbitMQ:Connections:Default").Bind(options);
                configuration.GetSection("RabbitMQ:EventBus").Bind(options);
            });
        }

        public override Task OnApplicationInitializationAsync(ApplicationInitializationContext context) =>
            context.ServiceProvider.GetRequiredService<RabbitMqDistributedEventBus>().StartConsumingAsync();
    }
}
