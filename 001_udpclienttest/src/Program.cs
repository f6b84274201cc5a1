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
                
                // A null from closed input is not checked before sending.
                Client.Send(Console.ReadLine()); //begin sending message
            }
        }
    }
}
