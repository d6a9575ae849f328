using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace Gravitation_Helper.Tests
{
    // The service serves one game at a time on its fixed port and keeps its bodies between games,
    // so every test stands in this one class (xunit runs them one at a time) and begins with CLEAR.
    public class ProgramTests
    {
        static ProgramTests()
        {
            // The service runs as on a machine whose culture writes a decimal comma and a Unicode minus (Swedish);
            // the game still reads and writes a dot and an ASCII minus.
            Thread Service = new Thread(() =>
            {
                CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("sv-SE");
                Assembly.Load("Gravitation_Helper").EntryPoint.Invoke(null, null);
            });
            // The service loop never returns, so a background thread lets the test process exit.
            Service.IsBackground = true;
            Service.Start();
        }

        // Talks to the service as the game's TorqueScript does.
        sealed class Game : IDisposable
        {
            readonly TcpClient Client;
            readonly StreamReader Reader;

            public Game()
            {
                // The service thread may not be listening yet. Retry for up to ten seconds; after
                // that the filter no longer matches and the SocketException fails the test.
                DateTime Deadline = DateTime.Now.AddSeconds(10);
                while(true)
                {
                    try
                    {
                        Client = new TcpClient("127.0.0.1", 11239);
                        break;
                    }
                    catch(SocketException) when(DateTime.Now < Deadline)
                    {
                        Thread.Sleep(50);
                    }
                }
                // A dropped line gets no reply, so without this timeout a missing answer would
                // hang ReadLine forever instead of failing.
                Client.ReceiveTimeout = 10000;
                Reader = new StreamReader(Client.GetStream(), Encoding.ASCII);
            }

            public void Send(params string[] Lines)
            {
                byte[] Bytes = Encoding.ASCII.GetBytes(String.Join("\r\n", Lines) + "\r\n");
                Client.GetStream().Write(Bytes, 0, Bytes.Length);
            }

            public string Ask(string Line)
            {
                Send(Line);
                return Reader.ReadLine();
            }

            public void Dispose()
            {
                Client.Dispose();
            }
        }

        [Fact]
        public void WorldIsAcknowledgedWithFlooredId()
        {
            using Game Game = new Game();
            // CLEAR gets no reply, so it is sent rather than asked.
            Game.Send("CLEAR");
            Assert.Equal("ACK 5", Game.Ask("WORLD 5 10 100 0 0 0 1"));
            Assert.Equal("ACK 9", Game.Ask("WORLD 9.7 10 100 0 0 0 1"));
        }

        [Fact]
        public void ParentNamesNearestBody()
        {
            using Game Game = new Game();
            Game.Send("CLEAR");
            Game.Ask("WORLD 1 1 1 0 0 0 1");
            Game.Ask("WORLD 2 1 1 10 0 0 1");
            Game.Ask("WORLD 3 1 1 0 10 0 1");
            // P at (8,1,0) lies about 2.24 from body 2, against about 8.06 from body 1.
            Assert.Equal("PARENT P 2", Game.Ask("PARENT P 8 1 0"));
        }

        [Fact]
        public void CalcSumsPullAndNamesStrongestBody()
        {
            using Game Game = new Game();
            Game.Send("CLEAR");
            Game.Ask("WORLD 6 1 50 10 0 0 1");
            Game.Ask("WORLD 5 1 100 0 0 0 1");
            string[] Reply = Game.Ask("CALC C 3 0 0 2 1").Split(' ');
            Assert.Equal(new[] { "CALC", "C", "5" }, Reply[..3]);
            // Body 5 is 3 away: -2·100/9 ≈ -22.22. Body 6 is 7 away: 2·50/49 ≈ 2.04. The sum is
            // about -20.18, and body 5 pulls hardest.
            Assert.Equal(-2.0 * 100 / 9 + 2.0 * 50 / 49, double.Parse(Reply[3], CultureInfo.InvariantCulture), 1e-9);
            Assert.Equal(new[] { "0", "0" }, Reply[4..]);
        }

        [Fact]
        public void ClearForgetsEveryBody()
        {
            using Game Game = new Game();
            Game.Send("CLEAR");
            Game.Ask("WORLD 5 1 100 0 0 0 1");
            Game.Send("CLEAR");
            Assert.Equal("PARENT P 0", Game.Ask("PARENT P 1 0 0"));
            Assert.Equal("CALC C 0 0 0 0", Game.Ask("CALC C 1 0 0 1 1"));
        }

        [Fact]
        public void NextGameIsServedWithBodiesKept()
        {
            // Disposing ends this game so the service accepts the next connection.
            using(Game First = new Game())
            {
                First.Send("CLEAR");
                First.Ask("WORLD 5 1 100 0 0 0 1");
            }
            using Game Second = new Game();
            Assert.Equal("PARENT P 5", Second.Ask("PARENT P 1 0 0"));
        }

        [Fact]
        public void CommandRules()
        {
            using Game Game = new Game();
            Game.Send("CLEAR");
            // Lower case is answered, upper-cased.
            Assert.Equal("ACK 7", Game.Ask("world 7 1 1 0 0 0 1"));
            // A wrong field count or an unknown command gets no reply; the next line still does.
            Game.Send("WORLD 8 1 1 0 0 0", "PARENT P 0 0", "CALC C 0 0 0 1", "HELLO");
            Assert.Equal("PARENT P 7", Game.Ask("parent p 0 0 0"));
            // Numbers parse as GetTSNumber reads TorqueScript's.
            Assert.Equal("ACK -20", Game.Ask("WORLD -2e+1x 1 1 0 0 0 1"));
            Assert.Equal("ACK 0", Game.Ask("WORLD abc 1 1 0 0 0 1"));
            // Bodies 7, -20 and 0 each have mass 1 at the origin, and each pulls -1.5 at distance
            // 1, giving -4.5. "1.5.5" reads as 1.5.
            Assert.Equal("CALC C 7 -4.5 0 0", Game.Ask("CALC C 1 0 0 1.5.5 1"));
            // A negative id comes back with an ASCII minus in every reply.
            Game.Ask("WORLD -3 1 1 50 0 0 1");
            // Body -3 at x 50 is 1 away.
            Assert.Equal("PARENT P -3", Game.Ask("PARENT P 49 0 0"));
            Assert.StartsWith("CALC C -3 ", Game.Ask("CALC C 49 0 0 1 1"));
        }
    }
}
