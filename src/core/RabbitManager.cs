/*
 * Opens one RabbitMQ connection with three channels: one for reading the SyncDB queue and two for
 * publishing to the integration and log-puller queues. Each channel declares the shared durable
 * direct exchange and its own durable queue bound with its routing key. The constructor retries
 * the connection until it succeeds, then configures the channels and creates a consumer on the
 * read channel. Publish sends UTF-8 text to the exchange on any given channel, and
 * CloseRabbitConnection shuts the connection.
 */
using System;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;



namespace SyncDB.core
{
    class RabbitManager

    {
        private ConfigManager cm;
        public IModel readChannelSyncDB;
        public IModel publishChannelIntegration;
        public IModel publishChannelLogPuller;
        private IConnection connection;
        public EventingBasicConsumer consumerSyncDB;

        public RabbitManager(ConfigManager cm)
        {
            this.cm = cm;
            cm.logger.log("INFO", "Open Rabbit Connection", 0);

            // An unreachable broker returns null, so this loop retries immediately with no delay
            // and no limit. Any other connection error escapes the constructor as an Exception.
            while (connection == null)
            {
                connection = RabbitConfigConnection();
            }


            readChannelSyncDB = connection.CreateModel();
            publishChannelIntegration = connection.CreateModel();
            publishChannelLogPuller = connection.CreateModel();
            RabbitConfigChannel(readChannelSyncDB, cm.MQ_EXCHANGE_NAME, cm.MQ_SYNCDB_QUEUE_NAME, cm.MQ_SYNCDB_ROUTING_KEY);
            RabbitConfigChannel(publishChannelIntegration, cm.MQ_EXCHANGE_NAME, cm.MQ_INTEGRATION_QUEUE_NAME, cm.MQ_INTEGRATION_ROUTING_KEY);
            RabbitConfigChannel(publishChannelLogPuller, cm.MQ_EXCHANGE_NAME, cm.MQ_LOGPULLER_QUEUE_NAME, cm.MQ_LOGPULLER_ROUTING_KEY);
            // The consumer is only created here, and no BasicConsume call in this class starts it.
            consumerSyncDB = new EventingBasicConsumer(readChannelSyncDB);

        }

        public IConnection RabbitConfigConnection()
        {
            cm.logger.log("DEBUG", "RabbitConfigConnection start", 0);

            try
            {
                ConnectionFactory factory = new ConnectionFactory();
                // "LOCAL" sets the fields one by one, and "REMOTE" uses an amqps URI for TLS. Any
                // other value leaves the factory defaults in place.
                if (cm.MQ_AUTH_TYPE == "LOCAL")
                {
                    factory.UserName = cm.MQ_USERNAME;
                    factory.Password = cm.MQ_PASSWORD;
                    factory.VirtualHost = cm.MQ_VIRTUALHOST;
                    factory.HostName = cm.MQ_HOSTNAME;
                    // A non-numeric port makes int.Parse throw, which the general catch rethrows
                    // as a bare Exception.
                    factory.Port = int.Parse(cm.MQ_PORT);
                }
                else if (cm.MQ_AUTH_TYPE == "REMOTE")
                {
                    factory.Uri = new Uri("amqps://" + cm.MQ_USERNAME + ":" + cm.MQ_PASSWORD +
                                              "@" + cm.MQ_HOSTNAME + ":" + cm.MQ_PORT + "/");
                }
                var conn = factory.CreateConnection();
                cm.logger.log("DEBUG", "RabbitMQ CONNECTION initialized", 0);

                return conn;

            }
            catch (BrokerUnreachableException e)
            {
                cm.logger.log("ERROR", "RabbitMQ connection BrokerUnreachableException: " + e, 0);
                return null;
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "RabbitMQ connection config : " + e, 0);
                throw new Exception();
            }
        }

        void RabbitConfigChannel(IModel channel, String exchangeName, String queueName, String routingKey)
        {
            cm.logger.log("DEBUG", "RabbitConfigChannel start -> exchange: " + exchangeName +
                 ", queue: " + queueName + ", routingKey: " + routingKey, 0);

            try
            {

                // Declaring is idempotent only if the exchange and queue properties match any
                // existing ones; otherwise the broker rejects the declaration.
                channel.ExchangeDeclare(exchangeName, "direct", true);
                // The queue is durable, not exclusive and not auto-deleted.
                channel.QueueDeclare(queueName, true, false, false, null);
                channel.QueueBind(queueName, exchangeName, routingKey);
                cm.logger.log("DEBUG", "RabbitMQ CHANNEL initialized", 0);
            }

            catch (Exception e)
            {
                cm.logger.log("ERROR", "RabbitMQ channel config : " + e, 0);
                throw new Exception();
            }

        }

        public void Publish(String message, String routingKey, IModel channel)
        {

            var body = System.Text.Encoding.UTF8.GetBytes(message);
            // Null properties mean the message is sent without a persistent delivery mode.
            channel.BasicPublish(cm.MQ_EXCHANGE_NAME, routingKey, null, body);
        }

        public void CloseRabbitConnection()
        {
            try
            {
                // Closing the connection also closes its three channels.
                connection.Close();
                cm.logger.log("DEBUG", "RabbitMQ connection Close", 0);
            }
            catch (Exception e)
            {
                cm.logger.log("ERROR", "RabbitMQ close reader: " + e, 0);
            }
        }
    }
}
