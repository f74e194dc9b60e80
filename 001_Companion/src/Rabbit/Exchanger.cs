/*
 * Wraps one queue-to-exchange binding on a broker channel. Bind attaches the queue under a routing
 * key and starts a consumer. Each delivery goes to OnReceive and is acknowledged only when that
 * handler succeeds. Send publishes a serialized message, and Dispose starts the unbind without
 * waiting for it. Failures are logged and returned as Result values rather than thrown.
 */
using Companion.ZaldaLor.Payloads;
using Harmony.Grounds;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using System.Text;

namespace Companion.Rabbit;

public sealed class Exchanger : IDisposable
{
    readonly IChannel m_channel;
    readonly AsyncEventingBasicConsumer m_consumer;
    readonly string m_exchange;
    readonly string m_routingKey;
    readonly string m_bindingKey;
    readonly string m_queueName;

    public string Name => m_exchange;
    public string RoutingKey => m_routingKey;
    private AsyncEventingBasicConsumer Consumer => m_consumer;
    /// <summary>
    /// Called for each delivery; it must return an Ok result holding true for the message to be
    /// acknowledged, otherwise the message stays unacknowledged on the channel.
    /// </summary>
    public Func<object, BasicDeliverEventArgs, Task<Result<bool>>>? OnReceive { get; set; }

    private Exchanger(IChannel channel, string queueName, string exchangeName, string routingKey, string? bindingKey = null)
    {
        m_channel = channel;
        m_consumer = new AsyncEventingBasicConsumer(m_channel);
        m_exchange = exchangeName;
        m_routingKey = routingKey;
        m_bindingKey = bindingKey ?? routingKey;
        m_queueName = queueName;

        m_consumer.ReceivedAsync += async (sender, eventArguments) =>
        {
            // With no handler set, the delivery counts as unhandled and is not acknowledged.
            Result<bool> result = OnReceive is null ? false : await OnReceive(sender, eventArguments);

            if (result.Ok() && result.Value) {
                // Passing false acknowledges only this delivery tag, not all earlier ones.
                await m_channel.BasicAckAsync(eventArguments.DeliveryTag, false);
            }
        };
    }

    public static async Task<Result<Exchanger>> Bind(IChannel channel, string queueName, string exchangeName, string routingKey)
    {
        // Starts as an error so every exception path returns it unchanged; an empty routing key
        // makes routingKey[^1] throw and ends up here too.
        Result<Exchanger> result = Error.AAERROR_EXCEPTION;

        try {
            using Task binding = channel.QueueBindAsync(queueName, exchangeName, routingKey, null);

            if (routingKey[^1] != '*') {
                Exchanger exchanger = new(channel, queueName, exchangeName, routingKey);
                await binding;
                // Automatic acknowledgement is off, so the ReceivedAsync handler set up in the
                // constructor decides which deliveries get acked.
                await channel.BasicConsumeAsync(queueName, false, "", true, false, null, exchanger.Consumer);

                Logger.INF($"Bound exchange [{exchangeName}] on queue [{queueName}] through routing key [{routingKey}]");
                result = exchanger;

            } else {
                // A trailing star is dropped only from the stored key: binding with "lab.*" binds
                // the queue with "lab.*", but Send then defaults to "lab." followed by the
                // payload's Type. The full key is kept for the unbind.
                Exchanger exchanger = new(channel, queueName, exchangeName, routingKey.Remove(routingKey.Length-1, 1), routingKey);
                await binding;
                await channel.BasicConsumeAsync(queueName, false, "", true, false, null, exchanger.Consumer);

                Logger.INF($"Bound exchange [{exchangeName}] on queue [{queueName}] through routing key [{routingKey}]");
                result = exchanger;
            }
        } catch (Exception ex) {
            Logger.ERR($"Failure while binding exchange [{exchangeName}] on queue [{queueName}] through routing key [{routingKey}], exception thrown: {ex}");
        }
        return result;
    }

    public async Task<Result<_>> Send<T>(T payload, string? routingKey = null) where T : GenericMessage
    {
        Result<_> result = Error.AAOK;
        
        try {
            // When no key is given, the stored prefix is joined with the payload's Type.
            routingKey ??= m_routingKey + payload.Type;

            Logger.DEV($"Publish exchange [{m_exchange}] through routing key [{routingKey}]");

            await m_channel.BasicPublishAsync(
                exchange: m_exchange,
                routingKey: routingKey ?? "",
                mandatory: false,
                basicProperties: new BasicProperties(),
                body: Encoding.UTF8.GetBytes(payload.Serialize())
            );
        } catch (AlreadyClosedException) {
            // A closed connection is reported with its own error, separate from other failures.
            result = Error.AAERROR_NOT_INITIALIZED;
            Logger.ERR("Failure while publishing exchange [" + m_exchange + "], the RabbitMQ connection has been closed !");
        } catch (Exception ex) {
            result = Error.AAERROR_EXCEPTION;
            Logger.ERR($"Failure while publishing exchange [{m_exchange}] through routing key [{m_routingKey + payload.Type}], the following exception was\r\nthrown: {ex}");
        }
        return result;
    }

    public void Dispose()
    {
        // The unbind task is discarded, so Dispose returns before it completes and any failure
        // goes unobserved.
        m_channel.QueueUnbindAsync(m_queueName, m_exchange, m_bindingKey);
    }
}
