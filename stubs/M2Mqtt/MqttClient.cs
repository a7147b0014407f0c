// Stand-in for the M2Mqtt client (uPLibrary.Networking.M2Mqtt), written from the driver's calls
// alone: only the members the driver uses, each handing the MQTT work on to the package
// MQTTnet 5.2.0.1603.
using System;
using System.Buffers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Adapter;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        private readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();
        private readonly string brokerHostName;
        private readonly int brokerPort;
        private readonly bool secure;
        private readonly X509Certificate caCert;

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;
        public event EventHandler<MqttMsgSubscribedEventArgs> MqttMsgSubscribed;

        public MqttClient(string brokerHostName) : this(brokerHostName, 1883, false, null) { }

        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert)
        {
            this.brokerHostName = brokerHostName;
            this.brokerPort = brokerPort;
            this.secure = secure;
            this.caCert = caCert;
            client.ApplicationMessageReceivedAsync += e =>
            {
                MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(
                    e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
        }

        /// <summary>MQTT 3.1.1, clean session, keep-alive 60 s, no will.</summary>
        public void Connect(string clientId, string username, string password)
        {
            Connect(clientId, username, password, false, 0, false, null, null, true, 60);
        }

        /// <summary>Throws when the broker cannot be reached, fails the TLS check or refuses.</summary>
        public void Connect(string clientId, string username, string password,
                bool willRetain, byte willQosLevel, bool willFlag, string willTopic, string willMessage,
                bool cleanSession, ushort keepAlivePeriod)
        {
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(brokerHostName, brokerPort)
                .WithProtocolVersion(MqttProtocolVersion.V311)
                .WithClientId(clientId)
                .WithCredentials(username, password)
                .WithCleanSession(cleanSession)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(keepAlivePeriod));
            if (secure)
            {
                // MQTTnet then accepts only a broker certificate that chains to caCert and names the host.
                options.WithTlsOptions(tls => tls.UseTls().WithTargetHost(brokerHostName)
                    .WithTrustChain(new X509Certificate2Collection(new X509Certificate2(caCert))));
            }
            if (willFlag)
            {
                options.WithWillTopic(willTopic)
                    .WithWillPayload(Encoding.UTF8.GetBytes(willMessage))
                    .WithWillQualityOfServiceLevel((MqttQualityOfServiceLevel)willQosLevel)
                    .WithWillRetain(willRetain);
            }
            // In M2Mqtt, Connect returns the broker's CONNACK code as a byte and does not throw
            // when the broker refuses; this stub returns nothing and throws
            // MqttConnectingFailedException instead.
            var result = client.ConnectAsync(options.Build()).GetAwaiter().GetResult();
            if (result.ResultCode != MqttClientConnectResultCode.Success)
            {
                throw new MqttConnectingFailedException("The broker refused the connection: " + result.ResultCode, null);
            }
        }

        public void Subscribe(string[] topics, byte[] qosLevels)
        {
            var options = new MqttClientSubscribeOptionsBuilder();
            for (int i = 0; i < topics.Length; i++)
            {
                options.WithTopicFilter(topics[i], (MqttQualityOfServiceLevel)qosLevels[i]);
            }
            client.SubscribeAsync(options.Build()).GetAwaiter().GetResult();
            // This fires right after the subscribe call returns, with empty event args; M2Mqtt's
            // args carry the message id and the granted QoS levels.
            MqttMsgSubscribed?.Invoke(this, new MqttMsgSubscribedEventArgs());
        }

        /// <summary>
        /// M2Mqtt's Publish returns the message id; this one returns nothing.
        /// </summary>
        public void Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(message)
                .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qosLevel).WithRetainFlag(retain).Build())
                .GetAwaiter().GetResult();
        }

        public void Disconnect()
        {
            client.DisconnectAsync().GetAwaiter().GetResult();
        }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }

        public string Topic { get; }
        public byte[] Message { get; }
    }

    public class MqttMsgSubscribedEventArgs : EventArgs { }
}
