/*
 * Runs separate GameHost processes on a free port: Alice hosts with TradeWindowTests.AliceItems
 * and Bob joins, and both are driven through console lines and screen reads. Exchange opens a
 * trade with TradeWindowTests.OpenTrade, moves items into the offer grids with two clicks and has
 * both players confirm. The tests then check messages and inventories, including items kept for a
 * full inventory and claimed with /tradeclaim. They also cover an offer returned after its owner
 * quits, and kept items that survive a server restart because the same data folders are reused.
 */
using System.Linq;
using Xunit;
using static GalviVik.Tests.GameHostProcess;

namespace GalviVik.Tests
{
    public class ExchangeTests
    {
        /// <summary>
        /// A finished trade counts when the heard line contains any one of these phrases;
        /// Assert.Contains with a predicate passes on the first match.
        /// </summary>
        private static readonly string[] Completed =
            { "Deal sealed with ", "A pact made with ", "Deal done, by Odin's beard!", "A trade made under the gaze of the gods." };

        /// <summary>Alice offers her Wood, Bob the slot 0,0 of his grid (if any), and both confirm.</summary>
        private static void Exchange(GameConsole alice, GameConsole bob, bool bobOffers)
        {
            TradeWindowTests.OpenTrade(alice, bob);
            alice.Send("click 1 0 0");
            alice.Send("click 2 0 0");
            bob.ScreenShows("[screen] grid 3 \"Alice's offer\": 0,0 Wood x20");
            if (bobOffers)
            {
                bob.Send("click 1 0 0");
                bob.Send("click 2 0 0");
                alice.ScreenShows("[screen] grid 3 \"Bob's offer\": 0,0 Stone x10");
            }
            alice.Send("press Confirm");
            bob.ScreenShows("Alice's offer - CONFIRMED");
            bob.Send("press Confirm");
        }

        [Fact]
        public void ConfirmedOffersAreExchanged()
        {
            int port = FreePort();
            using GameHostProcess alice = Host(port, "Alice", TradeWindowTests.AliceItems);
            using GameHostProcess bob = Join(port, "Bob", "5,0", "--item", "Stone:10");
            Exchange(alice, bob, true);
            alice.WaitFor("Alice deu [Wood x20 q1] | Bob deu [Stone x10 q1]");
            // Each WaitFor takes the next message line after the "deu" log line, so these are the
            // messages that follow the exchange.
            string aliceHears = alice.WaitFor("[message] "), bobHears = bob.WaitFor("[message] ");
            Assert.Contains(Completed, aliceHears.Contains);
            Assert.Contains(Completed, bobHears.Contains);
            alice.Send("tab");
            Assert.Contains("\"Inventory\": 0,0 Stone x10; 1,0 Coins x30; 2,0 Key x1\n", alice.Screen());
            bob.Send("tab");
            Assert.Contains("\"Inventory\": 0,0 Wood x20\n", bob.Screen());
        }

        [Fact]
        public void ItemsThatDoNotFitAreKeptUntilClaimed()
        {
            int port = FreePort();
            using GameHostProcess alice = Host(port, "Alice", TradeWindowTests.AliceItems);
            using GameHostProcess bob = Join(port, "Bob", "5,0", "--item", "Stone:32:1");
            Exchange(alice, bob, false);
            bob.WaitFor("[message] Inventory full: 1 traded item(s) are being kept for you. Free up space and type /tradeclaim.");
            TradeWindowTests.OpenTrade(alice, bob);
            bob.Send("/tradeclaim");
            // A claim is refused while a trade window is open; cancelling the trade closes it.
            bob.WaitFor("[message] Finish your current trade first.");
            bob.Send("press Cancel");
            bob.WaitFor("[message] Bob cancelled the trade.");
            // Dropping the stone at 4,2 frees that slot, which is where the claimed Wood lands.
            bob.Send("drop 4 2");
            bob.Send("/tradeclaim");
            bob.WaitFor("[message] Items kept from a trade have reached your hands.");
            bob.Send("tab");
            Assert.Contains("3,2 Stone x1; 4,2 Wood x20; 5,2 Stone x1", bob.Screen());
            // The kept entry was used up by the claim, so a second claim finds nothing.
            bob.Send("/tradeclaim");
            bob.WaitFor("[message] You have no pending trade items.");
        }

        [Fact]
        public void OfferOfAPlayerWhoQuitComesBackFromTheEscrow()
        {
            int port = FreePort();
            string bobData = NewDataFolder();
            using GameHostProcess alice = Host(port, "Alice", TradeWindowTests.AliceItems);
            // Disposing Bob here quits him mid-trade with his Stone still offered; rejoining with
            // the same data folder and no items must bring the stones back.
            using (GameHostProcess bob = JoinIn(bobData, port, "Bob", "5,0", "--item", "Stone:10"))
            {
                TradeWindowTests.OpenTrade(alice, bob);
                bob.Send("click 1 0 0");
                bob.Send("click 2 0 0");
                alice.ScreenShows("[screen] grid 3 \"Bob's offer\": 0,0 Stone x10");
            }
            using GameHostProcess bobAgain = JoinIn(bobData, port, "Bob", "5,0");
            bobAgain.WaitFor("[message] 10 item(s) from an interrupted trade were returned to your inventory.");
            bobAgain.Send("tab");
            Assert.Contains("\"Inventory\": 0,0 Stone x10\n", bobAgain.Screen());
        }

        [Fact]
        public void KeptItemsSurviveAServerRestartAndArriveOnSpawn()
        {
            int port = FreePort();
            string aliceData = NewDataFolder(), bobData = NewDataFolder();
            // Bob drops the stone at 0,0 to make room. Both processes then quit, and the kept Wood
            // must be in Midgard's deposits file, be reloaded by the restarted host and be
            // delivered at Bob's spawn.
            using (GameHostProcess alice = HostIn(aliceData, port, "Alice", TradeWindowTests.AliceItems))
            using (GameHostProcess bob = JoinIn(bobData, port, "Bob", "5,0", "--item", "Stone:32:1"))
            {
                Exchange(alice, bob, false);
                bob.WaitFor("[message] Inventory full: 1 traded item(s)");
                bob.Send("drop 0 0");
                bob.WaitFor("[host] Dropped Stone x1");
            }
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(aliceData, "worlds", "Midgard.galvivik.deposits")));
            using GameHostProcess aliceAgain = HostIn(aliceData, port, "Alice");
            aliceAgain.WaitFor("Depósito carregado: 1 entrega(s) pendente(s).");
            using GameHostProcess bobAgain = JoinIn(bobData, port, "Bob", "5,0");
            bobAgain.WaitFor("[message] Items kept from a trade have reached your hands.");
            bobAgain.Send("tab");
            Assert.Contains("0,0 Wood x20", bobAgain.Screen());
        }
    }
}
