/*
 * Lets a COM caller such as a VB6 program create an M2Mqtt client, connect, subscribe, publish and
 * disconnect, and collect received messages by polling. One of the client-creating methods
 * (MQTT_new_Client, MQTT_new_Client_with_Port, MQTT_new_SSL_Client or MQTT_Test) must run before
 * connect, subscribe, publish or disconnect, since those all use the client field. Incoming
 * publishes arrive on the library's thread through client_MqttMsgPublishReceived, which writes
 * them into a ring of topic and message slots. MQTT_get_new_Message reads them back in the same
 * order, one per call. Payloads travel as strings with one character per four-bit nibble: ToString
 * splits received bytes and ToByteArray packs outgoing pairs.
 */
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace MQTT_VB6_Driver
{
    /// <summary>
    /// With ClassInterfaceType.None, COM sees only the members declared on _MQTT, so a public
    /// method added here is not callable from VB6 unless it is also added to that interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("MQTT_VB6_Driver.MQTT")]

    /////  Class
    public class MQTT : _MQTT
    {
        #region Driver info
        private const int Driver_VersionNummer = 2;

        
        #endregion

        // Create client instance 
        uPLibrary.Networking.M2Mqtt.MqttClient client;



        public void Numbers() { }

        /// ////////////////////////////////////////////////////////////////////////////////////////////
        /// Driver Information
        /// ////////////////////////////////////////////////////////////////////////////////////////////
        /// 
        public int Get_VersionNummer()
        {
            return Driver_VersionNummer;
        }



        //String Test 
        public string GetString(byte index, string Input, ref string Output)  
        {
            Output = Input; //return the input string using output pointer 
            return Input; // the input string will be copied to the return value
        }


        /// <summary>
        /// Both ring indexes wrap back to 0 on reaching this value, so only slots 0 to 99 are used
        /// and the two extra array elements are never reached.
        /// </summary>
        private const int RX_BUFFER_ANZ = 100;

        /// <summary>
        /// pos_read is the next slot MQTT_get_new_Message looks at, and pos_write is the next slot
        /// the receive handler fills; both change only under rx_lock.
        /// </summary>
        private int pos_read = 0;
        private int pos_write = 0;


        ////////////////////////////////
        //Cyphyapps.com 
        private string USERNAME = "YOUR_USERNAME";
        private string TOKEN_HASH = "YOUR_TOKEN_HASH";


        private string[] ReceiveMessage = new string[RX_BUFFER_ANZ + 2]; //100 Messages are stored internally
        private string[] ReceiveTopic = new string[RX_BUFFER_ANZ + 2]; //100 Messages are stored internally

        /// <summary>
        /// A slot is readable only while its flag is 1: the handler sets it after storing topic and
        /// message, and the reader clears it when the slot is handed out.
        /// </summary>
        private int[] new_data = new int[RX_BUFFER_ANZ + 2]; //Binary flag for the receive message

        private readonly object rx_lock = new object(); //Held by the receive thread and the COM caller alike


        /// <summary>
        /// Returns the oldest unread message and puts its topic in Topic, or returns "" with an
        /// empty Topic when nothing waits; an empty payload also comes back as "", but with its
        /// topic set.
        /// </summary>
        public string MQTT_get_new_Message(ref string Topic)
        {
            lock (rx_lock)
            {
                int read_pos;
                read_pos = pos_read;
                // Slots are filled and read in the same wrapping order, so only the flag at
                // pos_read is checked.
                if (new_data[pos_read] == 1)
                {
                    pos_read++;

                    if (pos_read >= RX_BUFFER_ANZ)
                    {
                        pos_read = 0;
                    }

                    // read_pos still names the slot being returned after pos_read has moved on;
                    // for example, at slot 99 pos_read wraps to 0 while flag, topic and message
                    // come from 99.
                    new_data[read_pos] = 0;
                    Topic = ReceiveTopic[read_pos];
                    return ReceiveMessage[read_pos];
                }
                else
                {
                    Topic = "";
                    return "";
                }
            }
        }


        /// <summary>
        /// Packs each pair of characters into one byte as (first &lt;&lt; 4) + second, using the
        /// character codes; codes 3 and 10 give 48 + 10 = 58. This reverses ToString when every
        /// code is 0 to 15, and Convert.ToByte throws OverflowException for a code above 255.
        /// </summary>
        public static byte[] ToByteArray(string value)
        {
            int return_pos = 0;
            char[] return_chars = value.ToCharArray();

            // Two characters make one byte; an odd-length string's last character has no partner
            // and is left out.
            byte[] Payload = new byte[return_chars.Length / 2];

            // For five characters the loop runs at c_pos 0 and 2 and fills both bytes of the
            // array.
            for (int c_pos = 0; c_pos + 1 < return_chars.Length; c_pos += 2)
            {
                byte left_byte = Convert.ToByte(return_chars[c_pos]);
                byte right_byte = Convert.ToByte(return_chars[c_pos + 1]);


                Payload[return_pos] = (byte) (((left_byte << 4) + right_byte));
                

                return_pos++;
            }

            return Payload;
        }



        /// <summary>
        /// Copies each character code into one byte, one byte per character; a code above 255 makes
        /// Convert.ToByte throw OverflowException.
        /// </summary>
        public static byte[] StringToByteArray(string value)
        {
            char[] return_chars = value.ToCharArray();
            byte[] Payload = new byte[return_chars.Length];


            for (int c_pos = 0; c_pos < return_chars.Length; c_pos ++)
            {
                Payload[c_pos] = Convert.ToByte(return_chars[c_pos]);
            }

            return Payload;
        }


        



        //Demo Function for a fast test 
        public void MQTT_Test()
        {
           // Uses a fixed host, client id and topic with the USERNAME and TOKEN_HASH fields;
           // received messages then reach the same ring as with any other client.
           client = new uPLibrary.Networking.M2Mqtt.MqttClient("io.cyphyapps.com");


            client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
            client.MqttMsgSubscribed += client_MqttMsgSubscribed;


            string clientId = "mrs567";
            string topic = "mrs/test";
            
            // Server username & token
            client.Connect(clientId, USERNAME, TOKEN_HASH);
            
            // QoS 0 means the broker delivers each message at most once, with no acknowledgement.
            client.Subscribe(new string[] { topic }, new byte[] { 0 });
        }



        void client_MqttMsgSubscribed(object sender, MqttMsgSubscribedEventArgs e)
        {
            
        }

        /// <summary>
        /// Turns each byte into two characters whose codes are its high and low four bits, so 0x3A
        /// becomes codes 3 and 10; an n-byte payload gives a 2n-character string.
        /// </summary>
        private string ToString(byte[] bytes)
        {
            string response = string.Empty;

            foreach (byte b in bytes)
            {
                response += (char)(b >> 4);
                response += (char)(b & 0x0f);
            }


            return response;
        }



        /// <summary>
        /// If writing comes round to a slot that has not been read yet, that slot's topic and
        /// message are replaced by the newer ones.
        /// </summary>
        void client_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            // Runs on the client's receive thread while the COM caller polls MQTT_get_new_Message;
            // both hold rx_lock, so neither sees the slots, flags and indexes half written.
            lock (rx_lock)
            {
                ReceiveMessage[pos_write] = ToString(e.Message);
                ReceiveTopic[pos_write] = e.Topic;

                new_data[pos_write] = 1;
                pos_write++;

                // After slot 99 is written, pos_write becomes 100, equal to RX_BUFFER_ANZ, and is
                // reset to 0.
                if (pos_write >= RX_BUFFER_ANZ)
                {
                    pos_write = 0;
                }
            }
        }



        /// <summary>
        /// Creates a client on the library's default port and wires both handlers without
        /// connecting, so a connect call must follow; a later call replaces the client in the
        /// field.
        /// </summary>
        public void MQTT_new_Client(string name)
        {
            client = new uPLibrary.Networking.M2Mqtt.MqttClient(name);

            client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
            client.MqttMsgSubscribed += client_MqttMsgSubscribed;
        }

        /// <summary>
        /// Like MQTT_new_Client, but with an explicit port and TLS off (false, no CA certificate).
        /// </summary>
        public void MQTT_new_Client_with_Port(string name, int brokerPort)
        {
            client = new uPLibrary.Networking.M2Mqtt.MqttClient(name, brokerPort, false, null);

            client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
            client.MqttMsgSubscribed += client_MqttMsgSubscribed;
        }


        /// <summary>
        /// Builds the certificate from the given text, one byte per character, and creates a TLS
        /// client; connecting is still a separate step.
        /// </summary>
        public void MQTT_new_SSL_Client(string name, int brokerPort, string certificate)
        {
            byte[] pemCertData = StringToByteArray(certificate);

            client = new uPLibrary.Networking.M2Mqtt.MqttClient(name, brokerPort, true, new X509Certificate(pemCertData));

            client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
            client.MqttMsgSubscribed += client_MqttMsgSubscribed;
        }

        public void MQTT_new_Connect(string input_clientId, string input_username, string input_token_hash)
        {
            client.Connect(input_clientId, input_username, input_token_hash);
        }



        public void MQTT_new_Connect_with_full_Parameter(string clientId, string username, string password,
                bool willRetain, byte willQosLevel, bool willFlag, string willTopic, string willMessage,
                bool cleanSession, int input_keepAlivePeriod)
        {
            // The int from COM is narrowed to the ushort the library takes; values 0 to 65535 pass
            // unchanged, so 60 stays 60.
            ushort keepAlivePeriod = (ushort)input_keepAlivePeriod;

            client.Connect(clientId, username, password,
                    willRetain, willQosLevel, willFlag, willTopic, willMessage,
                    cleanSession, keepAlivePeriod);
        }


        public void MQTT_Disconnect()
        {
            client.Disconnect();
        }


        public void MQTT_new_Subscribe(byte rx_anz, 
                string input_receive_msg1, byte QoS1, 
                string input_receive_msg2, byte QoS2, 
                string input_receive_msg3, byte QoS3,
                string input_receive_msg4, byte QoS4,
                string input_receive_msg5, byte QoS5)
        {
            // rx_anz picks how many of the five topic and QoS pairs are used, from 2 to 5; the
            // parameters past that count are ignored.
            if (rx_anz == 2)
            {
                client.Subscribe(new String[] { input_receive_msg1, input_receive_msg2 }, new byte[] { QoS1, QoS2 });
            }
            else if (rx_anz == 3)
            {
                client.Subscribe(new String[] { input_receive_msg1, input_receive_msg2, input_receive_msg3 }, new byte[] { QoS1, QoS2, QoS3 });
            }
            else if (rx_anz == 4)
            {
                client.Subscribe(new String[] { input_receive_msg1, input_receive_msg2, input_receive_msg3, input_receive_msg4 }, new byte[] { QoS1, QoS2, QoS3, QoS4});
            }
            else if (rx_anz == 5)
            {
                client.Subscribe(new String[] { input_receive_msg1, input_receive_msg2, input_receive_msg3, input_receive_msg4, input_receive_msg5 }, new byte[] { QoS1, QoS2, QoS3, QoS4, QoS5 });
            }
            else
            {
                // Any other count, including 0, 1 and values above 5, subscribes to the first
                // topic only.
                client.Subscribe(new String[] { input_receive_msg1 }, new byte[] { QoS1 });
            }
                      

        }

        
        /// <summary>
        /// The payload is packed two characters per byte by ToByteArray, so a nibble string like
        /// those MQTT_get_new_Message returns publishes the original bytes; an odd last character
        /// is dropped.
        /// </summary>
        public void MQTT_SendMessage(string topic, string payload, byte QoS, bool retain)
        {
             client.Publish(topic, ToByteArray(payload), QoS, retain);
        }
    }
    
    //class End

    /////  end

    [Guid("D6F88E95-8A27-4ae6-B6DE-0542A0FC7039")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _MQTT
    {
        /// <summary>
        /// Each DispId identifies its method to IDispatch callers; keeping the numbers unique and
        /// unchanged keeps existing callers reaching the same methods.
        /// </summary>
        [DispId(1)]
        void MQTT_Test();
        [DispId(2)]
        void MQTT_SendMessage(string topic, string payload, byte QoS, bool retain);



        [DispId(3)]
        void MQTT_new_SSL_Client(string name, int brokerPort, string certificate);


        [DispId(4)]
        string GetString(byte index, string Input, ref string Output);
        [DispId(5)]
        int Get_VersionNummer();

        [DispId(6)]
        void MQTT_new_Client(string name);

        [DispId(7)]
        void MQTT_new_Connect(string input_clientId, string input_username, string input_token_hash);

        [DispId(8)]
        void MQTT_new_Subscribe(byte rx_anz,
                string input_receive_msg1, byte QoS1,
                string input_receive_msg2, byte QoS2,
                string input_receive_msg3, byte QoS3,
                string input_receive_msg4, byte QoS4,
                string input_receive_msg5, byte QoS5);

        [DispId(9)]
        string MQTT_get_new_Message(ref string Topic);

        [DispId(10)]
        void MQTT_Disconnect();

        [DispId(11)]
        void MQTT_new_Client_with_Port(string name, int brokerPort);

        [DispId(12)]
        void MQTT_new_Connect_with_full_Parameter(string clientId, string username, string password,
                bool willRetain, byte willQosLevel, bool willFlag, string willTopic, string willMessage,
                bool cleanSession, int keepAlivePeriod);

        }
}
