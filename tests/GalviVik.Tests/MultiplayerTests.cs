/*
 * Starts GameHost processes on a free local port and drives them through their consoles to check
 * the multiplayer side. It covers the version handshake in both directions and a raw TCP client
 * that offers the wrong version. It also checks picking a trade partner by name or by distance,
 * and how invites are declined, replaced, cancelled, crossed or left to expire. Each process is
 * disposed at the end of its using scope, so every test starts from fresh worlds and data folders.
 */
using System.IO;
using System.Net.Sockets;
using Xunit;
using static GalviVik.Tests.GameHostProcess;

namespace GalviVik.Tests
{
    public class MultiplayerTests
    {
        [Fact]
        public void VersionCheckRefusesAServerOrPlayerWithoutTheMod()
        {
            int port = FreePort();
            // In the first half the host runs without plugins, so the modded joiner gets no
            // version answer and disconnects itself.
            using (GameHostProcess bare = Host(port, "Alice", "--no-plugins"))
            {
                bare.WaitFor("[host] Alice spawned");
                using GameHostProcess bob = new GameHostProcess(NewDataFolder(), "--join", "127.0.0.1:" + port, "--name", "Bob");
                bob.WaitFor("Servidor sem GalviVik (não respondeu à checagem de versão). Desconectando.");
                bob.WaitFor("[host] Connection failed: ErrorVersion");
            }
            // A new port is needed because the bare host was disposed; the second half swaps roles
            // so the modded host refuses a joiner without the mod.
            port = FreePort();
            using GameHostProcess alice = Host(port, "Alice");
            alice.WaitFor("[host] Alice spawned");
            using GameHostProcess bareBob = new GameHostProcess(NewDataFolder(), "--join", "127.0.0.1:" + port, "--name", "Bob", "--no-plugins");
            alice.WaitFor("Cliente sem GalviVik tentou conectar; recusado.");
            bareBob.WaitFor("[host] Connection failed: ErrorVersion");
        }

        [Fact]
        public void ServerRefusesAnotherVersionString()
        {
            int port = FreePort();
            using GameHostProcess alice = Host(port, "Alice");
            alice.WaitFor("[host] Alice spawned");
            using TcpClient client = new TcpClient("127.0.0.1", port);
            NetworkStream stream = client.GetStream();
            ZPackage version = new ZPackage();
            version.Write("GalviVik_Version");
            version.Write("0.2.0");
            // Each package goes out framed as its byte length followed by its bytes, and the reply
            // is read back in the same framing.
            stream.Write(System.BitConverter.GetBytes(version.GetArray().Length));
            stream.Write(version.GetArray());
            alice.WaitFor("Cliente recusado: GalviVik 0.2.0 (servidor: 0.1.0).");
            BinaryReader reader = new BinaryReader(stream);
            ZPackage answer = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
            // The refusal comes back as a package whose first string is Error, followed by an
            // integer.
            Assert.Equal("Error", answer.ReadString());
            Assert.Equal(3, answer.ReadInt());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TradeFindsThePlayerByNameOrNearest(bool dedicated)
        {
            // With dedicated true, a separate server process hosts and Alice joins at 0,0, so both
            // setups put Bob at 5 m, Bobby at 8 m and Carol at 100 m from her; using accepts the
            // null server and skips it on dispose.
            int port = FreePort();
            using GameHostProcess server = dedicated ? Host(port, "Server", "--dedicated") : null;
            using GameHostProcess alice = dedicated ? Join(port, "Alice", "0,0") : Host(port, "Alice");
            using GameHostProcess bob = Join(port, "Bob", "5,0");
            using GameHostProcess bobby = Join(port, "Bobby", "8,0");
            using GameHostProcess carol = Join(port, "Carol", "100,0");
            // bo matches both Bob and Bobby whatever the case, so it is ambiguous; carol finds
            // Carol, but 100 m is past the 15 m limit.
            alice.Send("/trade bo");
            alice.WaitFor("[message] More than one player matches \"bo\": ");
            alice.Send("/trade zed");
            alice.WaitFor("[message] No player found matching \"zed\".");
            alice.Send("/trade carol");
            alice.WaitFor("[message] Carol is too far away (100 m, max 15 m).");
            // With no name the nearest player is chosen, and Bob at 5 m beats Bobby at 8 m.
            alice.Send("/trade");
            alice.WaitFor("[message] Trade request sent to Bob.");
            bob.ScreenShows("[screen] popup \"Trade request\": Alice wants to trade with you.");
            bob.Send("yes");
            alice.WaitFor("[message] Trade with Bob opened.");
            // Carol first moves close, so the reply to her request is about Alice being busy
            // rather than about distance.
            carol.Send("move 3 0");
            carol.Send("/trade alice");
            carol.WaitFor("[message] Alice is already in another trade.");
            alice.Send("/trade Bobby");
            alice.WaitFor("[message] You are already in a trade.");
        }
    }
}

namespace GalviVik.Tests
{
    public class InviteTests
    {
        [Fact]
        public void InviteIsDeclinedReplacedCancelledOrCrossed()
        {
            int port = FreePort();
            using GameHostProcess alice = Host(port, "Alice");
            using GameHostProcess bob = Join(port, "Bob", "5,0");
            using GameHostProcess carl = Join(port, "Carl", "8,0");
            alice.Send("/trade Bob");
            bob.ScreenShows("[screen] popup \"Trade request\": Alice wants to trade with you.");
            bob.Send("no");
            alice.WaitFor("[message] Bob declined the trade.");

            // A new invite to Carl withdraws the pending one to Bob, so Bob's popup disappears;
            // Carl quitting then cancels the invite.
            alice.Send("/trade Bob");
            bob.ScreenShows("[screen] popup");
            alice.Send("/trade Carl");
            carl.ScreenShows("[screen] popup \"Trade request\": Alice wants to trade with you.");
            Assert.DoesNotContain("popup", bob.Screen());
            carl.Send("quit");
            alice.WaitFor("[message] Carl left - trade request cancelled.");

            alice.Send("/trade Bob");
            bob.ScreenShows("[screen] popup");
            // Bob invites Alice while her invite to him is pending, which opens the trade for both
            // without a yes and closes his popup.
            bob.Send("/trade Alice");
            alice.WaitFor("[message] Trade with Bob opened.");
            bob.WaitFor("[message] Trade with Alice opened.");
            Assert.DoesNotContain("popup", bob.Screen());
            // Grid 3 always shows the other player's offer.
            Assert.Contains("[screen] grid 3 \"Alice's offer\"", bob.Screen());
            Assert.Contains("[screen] grid 3 \"Bob's offer\"", alice.Screen());
        }
    }

    public class InviteExpiryTests
    {
        [Fact]
        public void UnansweredInviteExpiresAfterThirtySeconds()
        {
            int port = FreePort();
            using GameHostProcess alice = Host(port, "Alice");
            using GameHostProcess bob = Join(port, "Bob", "5,0");
            alice.Send("/trade Bob");
            bob.ScreenShows("[screen] popup");
            // Waits longer than the thirty-second expiry to leave room for timing.
            alice.WaitFor("[message] Your trade request to Bob expired.", 40);
            Assert.DoesNotContain("popup", bob.Screen());
        }
    }
}
