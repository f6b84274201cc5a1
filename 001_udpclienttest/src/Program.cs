using System;

namespace udp_client_test
{
    internal class Program
    {
        static void Main(string[] args)
        {
            Client.Start();
            //input messages from console
            while (true)
            {
                
                string line = Console.ReadLine();
                if (line == null) break; // input closed: the client ends
                Client.Send(line); //begin sending message
            }
        }
    }
}
