/*
 * These tests drive the _MQTT driver against an in-process MQTTnet broker on loopback, with a
 * second plain MQTTnet client that publishes to the driver's topics or listens on them.
 * StartBroker hooks every broker it starts so that each connection attempt goes into connects and
 * each departure into leaves, and the assertions read those queues. Because delivery is
 * asynchronous, checks go through Until and Poll, which retry for up to 5 seconds. Payloads cross
 * the driver as nibble characters: each byte becomes two characters with values 0 to 15, high
 * nibble first.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Server;
using MQTT_VB6_Driver;
using Xunit;

// One class, so xunit runs these tests one after another: several need the broker on port 1883.
public class DriverTests
{
    private const string Hi = "\x04\x08\x06\x09"; // the nibble characters of the bytes of "Hi"
    /// <summary>
    /// xunit builds a new class instance for each test, so this queue and leaves start empty in
    /// every test, and Single over them counts only that test's broker.
    /// </summary>
    private readonly ConcurrentQueue<ValidatingConnectionEventArgs> connects = new();
    private readonly ConcurrentQueue<ClientDisconnectedEventArgs> leaves = new();

    /// <summary>
    /// Without a certificate the broker opens only a plain TCP endpoint; with one, it opens only a
    /// TLS endpoint. Either way it binds to loopback alone, and Wait returns once the broker is
    /// listening, so a test may connect at once.
    /// </summary>
    private MqttServer StartBroker(int port, X509Certificate2 certificate = null)
    {
        var options = new MqttServerOptionsBuilder();
        if (certificate == null)
        {
            options.WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port);
        }
        else
        {
            options.WithoutDefaultEndpoint().WithEncryptedEndpoint().WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback)
                .WithEncryptedEndpointPort(port).WithEncryptionCertificate(certificate);
        }
        var broker = new MqttServerFactory().CreateMqttServer(options.Build());
        // These handlers only record events and leave the reason code as it is, so every
        // connection is accepted unless a test adds its own handler.
        broker.ValidatingConnectionAsync += e => { connects.Enqueue(e); return Task.CompletedTask; };
        broker.ClientDisconnectedAsync += e => { leaves.Enqueue(e); return Task.CompletedTask; };
        broker.StartAsync().Wait();
        return broker;
    }

    /// <summary>
    /// With no topic the client never subscribes, so it is used only to publish.
    /// </summary>
    private static IMqttClient OtherClient(int port, string topic = null, ConcurrentQueue<MqttApplicationMessage> received = null)
    {
        var other = new MqttClientFactory().CreateMqttClient();
        other.ApplicationMessageReceivedAsync += e => { received.Enqueue(e.ApplicationMessage); return Task.CompletedTask; };
        other.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build()).Wait();
        if (topic != null)
        {
            other.SubscribeAsync(topic).Wait();
        }
        return other;
    }

    /// <summary>
    /// Calls run in the order the driver needs: create a client, connect, then subscribe. A count
    /// of 1 uses only the first topic at QoS 0, and the client id is "driver-" plus the topic, so
    /// Disconnect_leaves_the_broker expects "driver-bye".
    /// </summary>
    private static _MQTT Subscribed(Action<_MQTT> newClient, string topic)
    {
        _MQTT driver = new MQTT();
        newClient(driver);
        driver.MQTT_new_Connect("driver-" + topic, "user", "pass");
        driver.MQTT_new_Subscribe(1, topic, 0, "", 0, "", 0, "", 0, "", 0);
        return driver;
    }

    /// <summary>
    /// Checks the condition before any wait, then polls every 10 ms and fails the test once 5000 ms
    /// have passed.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
            Thread.Sleep(10);
        }
    }

    private static (string Message, string Topic) Poll(_MQTT driver)
    {
        string topic = "", message = "";
        // MQTT_get_new_Message returns "" while nothing is queued, so the loop ends on the first
        // non-empty message; topic is filled through the ref argument.
        Until(() => (message = driver.MQTT_get_new_Message(ref topic)) != "");
        return (message, topic);
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port. The listener is stopped again so that the
        // broker or a connect attempt can use that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static X509Certificate2 SelfSigned(string host)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from a day ago to a day ahead. Two calls with the same host
        // give different keys, so the one named stranger does not chain to the broker's
        // certificate.
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    [Fact]
    public void Version_is_2_and_GetString_gives_its_input_back_twice()
    {
        _MQTT driver = new MQTT();
        string output = null;
        Assert.Equal(2, driver.Get_VersionNummer());
        // GetString returns its second argument and also writes it to the ref argument.
        Assert.Equal("abc", driver.GetString(0, "abc", ref output));
        Assert.Equal("abc", output);
    }

    [Fact]
    public void Client_with_port_sends_nibble_characters_as_bytes_and_polls_them_back()
    {
        int port = FreePort();
        using var broker = StartBroker(port);
        var received = new ConcurrentQueue<MqttApplicationMessage>();
        using var other = OtherClient(port, "hi", received);
        var driver = Subscribed(d => d.MQTT_new_Client_with_Port("127.0.0.1", port), "hi");

        driver.MQTT_SendMessage("hi", Hi, 0, false);

        Until(() => received.Count == 1);
        // The other client sees real bytes: "\x04\x08\x06\x09" becomes 0x48 0x69, which is "Hi".
        Assert.Equal("Hi", received.Single().ConvertPayloadToString());
        Assert.Equal((Hi, "hi"), Poll(driver));
        string topic = null;
        // With the queue empty, the ref topic is set to "" even though it went in as null.
        Assert.Equal("", driver.MQTT_get_new_Message(ref topic));
        Assert.Equal("", topic);
    }

    [Fact]
    public void New_client_connects_on_port_1883()
    {
        // MQTT_new_Client takes no port, so these tests must share port 1883, which is why they
        // run one after another.
        using var broker = StartBroker(1883);
        var driver = Subscribed(d => d.MQTT_new_Client("127.0.0.1"), "default");
        driver.MQTT_SendMessage("default", Hi, 1, false);
        Assert.Equal((Hi, "default"), Poll(driver));
    }

    [Fact]
    public void Subscribe_takes_five_topics_and_only_the_first_for_a_count_outside_2_to_5()
    {
        using var broker = StartBroker(1883);
        _MQTT five = new MQTT(), zero = new MQTT();
        foreach (var (driver, count) in new[] { (five, 5), (zero, 0) })
        {
            driver.MQTT_new_Client("127.0.0.1");
            driver.MQTT_new_Connect("count" + count, "user", "pass");
            // The driver named five subscribes to s1 through s5. The driver named zero passes a
            // count of 0, so it subscribes only to s1 and should receive nothing for s2 to s5.
            driver.MQTT_new_Subscribe((byte)count, "s1", 0, "s2", 0, "s3", 0, "s4", 0, "s5", 0);
        }
        using var other = OtherClient(1883);
        var topics = new[] { "s2", "s3", "s4", "s5", "s1" };
        foreach (var topic in topics)
        {
            other.PublishStringAsync(topic, "x").Wait();
        }

        Assert.Equal(topics, topics.Select(_ => Poll(five).Topic));
        Assert.Equal("s1", Poll(zero).Topic);
        string none = null;
        Assert.Equal("", zero.MQTT_get_new_Message(ref none));
    }

    [Fact]
    public void Messages_come_out_in_arrival_order_across_the_wrap_at_100()
    {
        using var broker = StartBroker(1883);
        var driver = Subscribed(d => d.MQTT_new_Client("127.0.0.1"), "wrap");
        using var other = OtherClient(1883);
        // The messages carry bytes 0 to 179 in rounds of 60, and each round is read before the
        // next is sent, so no more than 60 messages wait unread while the rounds run past the 100
        // mark. For example, byte 100 comes out as characters 6 and 4 (100 >> 4 = 6, 100 & 15 =
        // 4).
        for (int first = 0; first < 180; first += 60)
        {
            for (int n = first; n < first + 60; n++)
            {
                other.PublishBinaryAsync("wrap", new[] { (byte)n }).Wait();
            }
            for (int n = first; n < first + 60; n++)
            {
                Assert.Equal(new string(new[] { (char)(n >> 4), (char)(n & 15) }), Poll(driver).Message);
            }
        }
    }

    [Fact]
    public void New_connect_throws_when_the_broker_refuses_or_cannot_be_reached()
    {
        int port = FreePort();
        _MQTT driver = new MQTT();
        driver.MQTT_new_Client_with_Port("127.0.0.1", port);
        // Nothing listens on the free port yet, so this connect must throw.
        Assert.ThrowsAny<Exception>(() => driver.MQTT_new_Connect("nobody", "user", "pass"));
        using var broker = StartBroker(port);
        // This handler is added after StartBroker's handler and sets a refusal code. The same
        // driver then connects again and must throw, this time because the broker refuses.
        broker.ValidatingConnectionAsync += e => { e.ReasonCode = MQTTnet.Protocol.MqttConnectReasonCode.BadUserNameOrPassword; return Task.CompletedTask; };
        Assert.ThrowsAny<Exception>(() => driver.MQTT_new_Connect("refused", "user", "pass"));
    }

    [Fact]
    public void Disconnect_leaves_the_broker()
    {
        using var broker = StartBroker(1883);
        var driver = Subscribed(d => d.MQTT_new_Client("127.0.0.1"), "bye");
        driver.MQTT_Disconnect();
        Until(() => leaves.Count == 1);
        Assert.Equal(("driver-bye", MqttClientDisconnectType.Clean), (leaves.Single().ClientId, leaves.Single().DisconnectType));
    }

    [Fact]
    public void Ssl_client_accepts_only_a_broker_that_chains_to_its_certificate_and_names_its_host()
    {
        using var certificate = SelfSigned("localhost");
        using var stranger = SelfSigned("localhost");
        int port = FreePort();
        using var broker = StartBroker(port, certificate);
        var driver = Subscribed(d => d.MQTT_new_SSL_Client("localhost", port, certificate.ExportCertificatePem()), "tls");
        driver.MQTT_SendMessage("tls", Hi, 0, false);
        Assert.Equal((Hi, "tls"), Poll(driver));

        foreach (var (host, pem) in new[] { ("localhost", stranger.ExportCertificatePem()), ("127.0.0.1", certificate.ExportCertificatePem()) })
        {
            _MQTT refused = new MQTT();
            refused.MQTT_new_SSL_Client(host, port, pem);
            Assert.ThrowsAny<Exception>(() => refused.MQTT_new_Connect("refused", "user", "pass"));
        }
    }

    [Fact]
    public void Full_connect_hands_on_its_parameters_and_the_will_goes_out_only_for_a_lost_connection()
    {
        using var broker = StartBroker(1883);
        var wills = new ConcurrentQueue<MqttApplicationMessage>();
        using var other = OtherClient(1883, "will", wills);
        _MQTT driver = new MQTT();
        driver.MQTT_new_Client("127.0.0.1");
        driver.MQTT_new_Connect_with_full_Parameter("full", "user", "secret", false, 1, true, "will", "left", false, 17);
        var seen = connects.Single(e => e.ClientId == "full");
        // A clean session of false and a keep-alive of 17 s must reach the broker unchanged.
        Assert.Equal(("user", "secret", false, (ushort)17), (seen.UserName, seen.Password, seen.CleanSession, seen.KeepAlivePeriod));
        // This driver disconnects cleanly, which counts as the first leave for "full". Its will
        // was flagged, but under MQTT 3.1.1 a clean DISCONNECT drops the will.
        driver.MQTT_Disconnect();

        foreach (var (willFlag, willMessage) in new[] { (false, "unflagged"), (true, "lost") })
        {
            driver.MQTT_new_Client("127.0.0.1");
            driver.MQTT_new_Connect_with_full_Parameter("full", "user", "secret", false, 1, willFlag, "will", willMessage, true, 17);
            // The broker drops the client, so each round adds one leave: the count reaches 2 after
            // the unflagged round and 3 after the flagged one.
            broker.DisconnectClientAsync("full", new MqttServerClientDisconnectOptions()).Wait();
            Until(() => leaves.Count(e => e.ClientId == "full") == (willFlag ? 3 : 2));
        }

        Until(() => wills.Count > 0);
        // The first will received is "lost", which shows that neither the clean disconnect nor the
        // unflagged connection sent a will.
        Assert.Equal("lost", wills.First().ConvertPayloadToString());
    }

    [Fact]
    public void Demo_connects_as_mrs567_and_polls_its_test_topic()
    {
        using var broker = StartBroker(1883);
        _MQTT driver = new MQTT();
        driver.MQTT_Test();
        var seen = connects.Single();
        Assert.Equal(("mrs567", "YOUR_USERNAME", "YOUR_TOKEN_HASH"), (seen.ClientId, seen.UserName, seen.Password));
        using var other = OtherClient(1883);
        other.PublishBinaryAsync("mrs/test", new byte[] { 0x48 }).Wait();
        // The single byte 0x48 comes back as the characters 4 and 8.
        Assert.Equal(("\x04\x08", "mrs/test"), Poll(driver));
    }
}
