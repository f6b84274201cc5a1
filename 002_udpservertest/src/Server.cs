/*
 * A UDP relay server on port 9060. A one-byte datagram registers its sender, who gets back a new
 * 4-byte id. A longer datagram carries a 2-byte checksum, a 4-byte id and UTF-8 text; the server
 * prints the text and forwards it to every other registered client. Receiving is a chain of
 * asynchronous callbacks, and each one starts the next BeginReceive before it ends. The console
 * thread and the callback share the client list and take its lock when listing or adding clients.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Threading;

namespace udp_server_test
{
    class Program
    {
        /// <summary>
        /// Each line read from input prints the count and the ids of the registered clients.
        /// </summary>
        static void Main(string[] args)
        {
            Server server = new Server();
            server.Start();

            while (true)
            {
                // Once input is closed there is nothing more to list, and the server goes on relaying.
                if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
                lock (server.clientDatas)
                {
                    Console.WriteLine("Only {0} persons.", server.clientDatas.Count);
                    foreach (Server.ClientData data in server.clientDatas)
                        Console.WriteLine("id: " + data.id);
                }
            }
        }
    }

    public class Server
    {
        static int portReceive = 9060;
        static int portSend = 9061;
        static UdpClient client = new UdpClient(portReceive);
        string host = "127.0.0.1";
        /// <summary>
        /// Shared counter for issued ids; the pre-increment makes the first id 1.
        /// </summary>
        static int id = 0;

        public List<ClientData> clientDatas = new List<ClientData>();
        static IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, port: portReceive);
        static IPEndPoint ipEndPointSend = new IPEndPoint(IPAddress.Any, port: portSend);
        EndPoint endPointReceive = ipEndPoint;
        EndPoint endPointSend = ipEndPointSend;

        public void Start()
        {
            client.BeginReceive(ReceiveCallback, null);
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            // A fresh record is made for each datagram, and EndReceive fills its endPoint with the
            // sender's address.
            ClientData clientData = new ClientData();
            clientData.endPoint = new IPEndPoint(IPAddress.Any, 0);
            byte[] data;
            try { data = client.EndReceive(ar, ref clientData.endPoint); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
            {
                // A relay reached a client that has exited; keep receiving from the others.
                client.BeginReceive(ReceiveCallback, null);
                return;
            }

            // A one-byte datagram is a registration, whatever the value of that byte.
            if (data.Length == 1)
            {
                // Only registrations store a record, so relays go to the address each client
                // registered from.
                clientData.id = ++id;
                lock (clientDatas) clientDatas.Add(clientData);

                Console.WriteLine("added client");
                // The reply is the id as 4 bytes in machine byte order.
                client.Send(BitConverter.GetBytes(clientData.id), 4, clientData.endPoint);
            }
            else if (data.Length > 1)
            {
                // The checksum covers everything after its own 2 bytes, the id included; datagrams
                // of 2 to 5 bytes are reported as bad even when it matches.
                ushort receivedHash = BitConverter.ToUInt16(data, 0);
                byte[] byteData = new byte[data.Length - 2];
                Array.Copy(data, 2, byteData, 0, byteData.Length);
                if (data.Length >= 6 && receivedHash == GetHash(byteData))
                {
                    clientData.id = BitConverter.ToInt32(data, 2);

                    Console.WriteLine(Encoding.UTF8.GetString(data, 6, data.Length - 6));

                    // With a single client there is no one else to relay to.
                    if (clientDatas.Count > 1)
                    {
                        foreach (ClientData registeredClientData in clientDatas)
                        {
                            // The operator compares ids, so the sender's own registered record is
                            // skipped; for example, id 3 never gets its own message back.
                            if (registeredClientData != clientData)
                            {
                                // Only the text after the 6-byte header is relayed, without the
                                // checksum or the id.
                                byte[] dataSend = new byte[data.Length - 6];
                                Array.Copy(data, 6, dataSend, 0, data.Length - 6);
                                client.Send(dataSend, dataSend.Length, registeredClientData.endPoint);
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine("bad packet");
                }
            }
            // Receiving is started again after every datagram, including empty and bad ones.
            client.BeginReceive(ReceiveCallback, null);
        }

        /// <summary>
        /// XORs the data as 16-bit words in machine byte order, padding an odd length with a zero
        /// byte. For example, on a little-endian machine {1,2,3} becomes the words 0x0201 and
        /// 0x0003, which give 0x0202. Empty data hashes to 0.
        /// </summary>
        private static ushort GetHash(byte[] data)
        {
            int length = data.Length;
            byte[] dataToHash;
            if (length % 2 == 1)
            {
                dataToHash = new byte[length + 1];
                Array.Copy(data, dataToHash, length);
                dataToHash[length] = 0;
            }
            else
                dataToHash = data;
            ushort hash = 0;
            for (int i = 0; i < length; i += 2)
                hash ^= BitConverter.ToUInt16(dataToHash, i);
            return hash;
        }

        /// <summary>
        /// Equality between records is by id alone, not by endpoint.
        /// </summary>
        public class ClientData
        {
            public Socket Socket;
            public IPEndPoint endPoint;
            public int id;

            public static bool operator ==(ClientData clientData, ClientData other)
            {
                return clientData.id == other.id;
            }

            public static bool operator !=(ClientData clientData, ClientData other)
            {
                return clientData.id != other.id;
            }
        }
    }
}
