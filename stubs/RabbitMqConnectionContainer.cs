// Stand-in for the message-broker client: no broker runs here, so it holds no connection.
using log4net;

namespace RabbitMqClient
{
    public class RabbitMqConnectionContainer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RabbitMqConnectionContainer));

        public void ResetConnection() => Log.Info("MQ connection dropped; it reconnects with the new settings.");
    }
}
