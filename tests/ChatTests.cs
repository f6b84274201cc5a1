using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace udp_chat_tests
{
    // Runs the built programs as a user does; all tests sit in this one class so that they never
    // run at once, since the server holds UDP 9060.
    public class ChatTests
    {
        [Fact]
        public void ServerAddsEachClientAndListsThemOnEnter()
        {
            using var server = Running.Server();
            using var client1 = Running.Client(server);
            using var client2 = Running.Client(server);

            server.Type("");
            server.Expect("Only 2 persons.");
            server.Expect("id: 1");
            server.Expect("id: 2");
        }

        [Fact]
        public void ClientsGetEachOthersLinesButNotTheirOwn()
        {
            using var server = Running.Server();
            using var client1 = Running.Client(server);
            using var client2 = Running.Client(server);

            client1.Type("hello"); // odd byte length
            server.Expect("hello");
            client2.Expect("hello");
            client2.Type("Привет"); // even byte length, not ASCII
            server.Expect("Привет");
            client1.Expect("Привет");
            var longLine = new string('a', 1100); // more than 1 KB, so a short receive buffer cuts it
            client1.Type(longLine); // reaches client2 after any echo of its own line would have
            client2.Expect(longLine);
        }

        [Fact]
        public void ServerRejectsPacketsWithBadHashOrLengthWithoutRelaying()
        {
            using var server = Running.Server();
            using var client1 = Running.Client(server);
            using var client2 = Running.Client(server);

            using (var udp = new UdpClient())
            {
                // Hash 0 over id 99 and "hi" (words 0x0063, 0x0000, 0x6968) is wrong.
                udp.Send(new byte[] { 0, 0, 99, 0, 0, 0, (byte)'h', (byte)'i' }, 8, "127.0.0.1", 9060);
                server.Expect("bad packet");
                // Hash 0 over nothing is right, but 2 bytes hold no id.
                udp.Send(new byte[] { 0, 0 }, 2, "127.0.0.1", 9060);
                server.Expect("bad packet");
            }
            client1.Type("after");
            server.Expect("after");
            client2.Expect("after");
        }

        private sealed class Running : IDisposable
        {
            private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
            private readonly Process process;
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            private Running(string dll)
            {
                var utf8 = new UTF8Encoding(false);
                var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, dll))
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardInputEncoding = utf8,
                    StandardOutputEncoding = utf8,
                };
                process = Process.Start(info);
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
                process.BeginOutputReadLine();
            }

            public static Running Server()
            {
                var server = new Running("udp-server-test.dll");
                // The server prints nothing when it starts, so wait until it holds its port.
                var deadline = DateTime.Now + Timeout;
                while (!IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == 9060))
                {
                    if (DateTime.Now > deadline) { server.Dispose(); Assert.Fail("server never bound UDP 9060"); }
                    Thread.Sleep(50);
                }
                return server;
            }

            public static Running Client(Running server)
            {
                var client = new Running("udp-client-test.dll");
                try { server.Expect("added client"); }
                catch { client.Dispose(); throw; }
                return client;
            }

            public void Type(string line)
            {
                process.StandardInput.WriteLine(line);
                process.StandardInput.Flush();
            }

            public void Expect(string line)
            {
                Assert.True(lines.TryTake(out var next, Timeout), "no line where \"" + line + "\" was expected");
                Assert.Equal(line, next);
            }

            public void Dispose()
            {
                process.Kill(true);
                process.WaitForExit();
                process.Dispose();
            }
        }
    }
}
