using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace udp_client_test
{
    //client with User Datagram Protocol
    public static class Client
    {
        private static string host = "127.0.0.1"; //server ip
        private static int portReceive = 9061; //server port receive
        private static int portSend = 9060; //server port send
        private static Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp); //socket
        private static byte[] buffer = new byte[65507]; //buffer, as big as the largest UDP datagram
        private static IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(host), portSend); 
        private static EndPoint endPointSend = ipEndPoint; 
        public static EndPoint endPointReceive = new IPEndPoint(IPAddress.Parse(host), portReceive);
        private static bool isConnected = false;
        private static int ID = 0;


        public static void Start()
        {
            // The empty send, made while ID is 0, becomes the id request.
            Send("");
            // The socket gets its local port from the first send, so the send must come before the
            // receive is started.
            socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref endPointReceive, new AsyncCallback(ReceiveCallback), socket); //start listening for incoming data
        }

        //Receive
        private static void ReceiveCallback(IAsyncResult ar)
        {
            Socket soc = (Socket)ar.AsyncState;            
            int bytesReceived;
            try { bytesReceived = soc.EndReceiveFrom(ar, ref endPointReceive); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
            {
                // The server is not running yet; keep listening for the id it sends once it is.
                soc.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref endPointReceive, new AsyncCallback(ReceiveCallback), soc);
                return;
            }

            // A 4-byte datagram while no id is held is taken as the session id; any other datagram
            // before that is dropped, and once the id is set every datagram is printed.
            if (ID == 0 && bytesReceived == 4) ID = BitConverter.ToInt32(buffer, 0);

            else if (ID != 0)
            {
                Console.WriteLine(Encoding.UTF8.GetString(buffer, 0, bytesReceived)); //print recieved data
            }

            // Re-arm the receive after each datagram, otherwise only one reply is ever read.
            soc.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref endPointReceive, new AsyncCallback(ReceiveCallback), soc); //continue listening for incoming data
        }

        public static void Send(string message)
        {
            byte[] data = GetPacket(message);
            socket.BeginSendTo(data, 0, data.Length, SocketFlags.None, endPointSend, new AsyncCallback(SendCallback), socket); //start sending data
        }

        //Send
        private static void SendCallback(IAsyncResult ar)
        {
            Socket soc = (Socket)ar.AsyncState;
            soc.EndSendTo(ar);            
        }

        public static void Connect()
        {
            string message = "connect";
            byte[] data = Encoding.UTF8.GetBytes(message);
            socket.SendTo(data, 0, data.Length, SocketFlags.None, endPointSend);
        }


        private static byte[] GetPacket(string s)
        {
            if (ID != 0)
            {
                byte[] data = Encoding.UTF8.GetBytes(s);
                // Layout is the 2-byte GetHash of the id and text, then the 4-byte id, then the UTF-8
                // text; for id 7 and "hi" the packet is 8 bytes.
                byte[] packet = new byte[data.Length + 4]; //4 - index of begining message 
                data.CopyTo(packet, 4);
                BitConverter.GetBytes(ID).CopyTo(packet, 0);
                return BitConverter.GetBytes(GetHash(packet)).Concat(packet).ToArray();
            }
            // Until an id arrives, every message is replaced by the single byte "1".
            return Encoding.UTF8.GetBytes("1");
        }
        private static ushort GetHash(byte[] data)
        {
            //return 16 bits hash of bytes data
            int count = data.Length;

            byte[] dataToHash;
            // Odd lengths get a zero pad byte so the last 16-bit read stays in range; e.g. 3 bytes
            // XOR two words.
            if (count % 2 == 1)
            {
                dataToHash = new byte[count + 1];
                Array.Copy(data, dataToHash, count);
                dataToHash[count] = 0;
            }
            else dataToHash = data;
            ushort result = 0;

            for (int i = 0; i < count; i += 2)
                result ^= BitConverter.ToUInt16(dataToHash, i);
            return result;
        }

    }
}
