/*
 * Drives the trade window through console clicks between two GameHost processes and checks the
 * screen text each side prints. Grid 1 is the inventory, grid 2 your own offer and grid 3 the
 * other player's offer. click grid x y picks an item up or puts a held one down, and rclick sends
 * an offered item back to the inventory. OpenTrade is shared with TradeRuleTests and leaves both
 * windows open; each test then moves items, confirms or ends the trade, and checks where every
 * item lands.
 */
using Xunit;
using static GalviVik.Tests.GameHostProcess;

namespace GalviVik.Tests
{
    public class TradeWindowTests
    {
        /// <summary>
        /// Wood and Coins can be offered freely; the Key carries the quest flag, which the window
        /// refuses.
        /// </summary>
        internal static readonly string[] AliceItems = { "--item", "Wood:20", "--item", "Coins:30:999", "--item", "Key:1:1:quest" };

        /// <summary>Alice asks, Bob says yes, and both windows open.</summary>
        internal static void OpenTrade(GameConsole alice, GameConsole bob)
        {
            // Waiting for both opened messages makes sure both windows exist before the caller
            // starts clicking.
            alice.Send("/trade Bob");
            bob.ScreenShows("[screen] popup");
            bob.Send("yes");
            alice.WaitFor("[message] Trade with Bob opened.");
            bob.WaitFor("[message] Trade with Alice opened.");
        }

        [Fact]
        public void OffersMoveMirrorAndConfirm()
        {
            int port = FreePort();
            using GameHostProcess alice = Host(port, "Alice", AliceItems);
            using GameHostProcess bob = Join(port, "Bob", "5,0", "--item", "Stone:10");
            OpenTrade(alice, bob);
            string screen = alice.Screen();
            Assert.Contains("[screen] grid 2 \"Your offer\": \n[screen] grid 3 \"Bob's offer\": \n[screen] button \"Confirm\" enabled\n[screen] button \"Cancel\" enabled", screen);

            // Picking Wood up at inventory 0,0 and putting it down at offer 0,0 moves it, and Bob
            // sees it mirrored in his grid 3.
            alice.Send("click 1 0 0");
            alice.Send("click 2 0 0");
            bob.ScreenShows("[screen] grid 3 \"Alice's offer\": 0,0 Wood x20");
            Assert.Contains("[screen] grid 1 \"Inventory\": 1,0 Coins x30; 2,0 Key x1\n", alice.Screen());
            // A held item still shows in its grid, marked held, until it is put down; putting it
            // at 3,1 moves it, and Bob sees the new slot.
            alice.Send("click 2 0 0");
            Assert.Contains("[screen] grid 2 \"Your offer\": 0,0 Wood x20 (held)", alice.Screen());
            alice.Send("click 2 3 1");
            bob.ScreenShows("[screen] grid 3 \"Alice's offer\": 3,1 Wood x20");
            alice.Send("click 2 3 1");
            // Inventory 1,0 holds Coins, so the drop there does nothing and the Wood stays held in
            // the offer.
            alice.Send("click 1 1 0");
            Assert.Contains("\"Inventory\": 1,0 Coins x30; 2,0 Key x1\n[screen] grid 2 \"Your offer\": 3,1 Wood x20 (held)", alice.Screen());
            // An empty inventory slot takes the Wood, which also empties the offer on Bob's side.
            alice.Send("click 1 5 2");
            bob.ScreenShows("[screen] grid 3 \"Alice's offer\": \n");
            Assert.Contains("[screen] grid 1 \"Inventory\": 1,0 Coins x30; 2,0 Key x1; 5,2 Wood x20\n", alice.Screen());
            alice.Send("click 1 5 2");
            alice.Send("click 2 1 1");
            // Right-clicking an offered item sends it back to the inventory.
            alice.Send("rclick 2 1 1");
            Assert.Contains("[screen] grid 2 \"Your offer\": \n", alice.Screen());
            Assert.Contains("Wood x20", alice.Screen());
            // The quest Key is refused and then put back in its own slot.
            alice.Send("click 1 2 0");
            alice.Send("click 2 0 0");
            alice.WaitFor("[message] Quest items can't be traded.");
            alice.Send("click 1 2 0");

            bob.Send("click 1 0 0");
            bob.Send("click 2 0 0");
            alice.ScreenShows("[screen] grid 3 \"Bob's offer\": 0,0 Stone x10\n");
            // Clicking the other player's offer picks nothing up.
            alice.Send("click 3 0 0");
            Assert.DoesNotContain("(held)", alice.Screen());

            // Confirming replaces Confirm with Undo and marks the offer on both screens; while it
            // is confirmed, a drop into the offer is refused and the offer stays empty.
            alice.Send("press Confirm");
            Assert.Contains("[screen] button \"Undo\" enabled", alice.ScreenShows("[screen] grid 2 \"Your offer - CONFIRMED\""));
            bob.ScreenShows("[screen] grid 3 \"Alice's offer - CONFIRMED\"");
            alice.Send("click 1 0 0");
            alice.Send("click 2 0 0");
            Assert.Contains("[screen] grid 2 \"Your offer - CONFIRMED\": \n", alice.Screen());
            alice.Send("press Undo");
            alice.ScreenShows("[screen] button \"Confirm\" enabled");
            alice.Send("press Confirm");
            bob.ScreenShows("[screen] grid 3 \"Alice's offer - CONFIRMED\"");
            // Bob changing his own offer clears Alice's confirmation on both screens.
            bob.Send("rclick 2 0 0");
            alice.ScreenShows("[screen] grid 2 \"Your offer\": ");
            bob.ScreenShows("[screen] grid 3 \"Alice's offer\": ");
        }

        [Fact]
        public void CancelGivesEveryOfferBack()
        {
            int port = FreePort();
            using GameHostProcess alice = Host(port, "Alice", AliceItems);
            using GameHostProcess bob = Join(port, "Bob", "5,0", "--item", "Stone:10");
            // Each round ends the trade a different way: the Cancel button, closing with tab, or
            // Bob walking 40 m away, past the 15 m limit.
            foreach (string cancel in new[] { "press Cancel", "tab", "move 40 0" })
            {
                OpenTrade(alice, bob);
                alice.Send("click 1 0 0");
                alice.Send("click 2 2 2");
                bob.Send("click 1 0 0");
                bob.Send("click 2 1 1");
                alice.ScreenShows("[screen] grid 3 \"Bob's offer\": 1,1 Stone x10");
                (cancel == "move 40 0" ? bob : alice).Send(cancel);
                string reason = cancel == "move 40 0" ? "Alice and Bob moved too far apart - trade cancelled." : "Alice cancelled the trade.";
                alice.WaitFor("[message] " + reason);
                bob.WaitFor("[message] " + reason);
                // Alice no longer has a window open, and Bob's Stone is back at inventory 0,0
                // rather than in the 1,1 offer slot.
                Assert.Equal("[screen] end", alice.Screen());
                bob.Send("tab");
                Assert.Contains("[screen] grid 1 \"Inventory\": 0,0 Stone x10\n", bob.Screen());
                bob.Send("tab");
                // Bob walks back so that the next round's invite is within range.
                if (cancel == "move 40 0")
                    bob.Send("move 5 0");
            }
            alice.Send("tab");
            Assert.Contains("[screen] grid 1 \"Inventory\": 0,0 Wood x20; 1,0 Coins x30; 2,0 Key x1\n", alice.Screen());
            alice.Send("tab");

            OpenTrade(alice, bob);
            alice.Send("click 1 0 0");
            alice.Send("click 2 2 2");
            bob.ScreenShows("Wood x20");
            // A disconnect also hands Alice's offered Wood back to her.
            bob.Send("quit");
            alice.WaitFor("[message] Bob disconnected - trade cancelled.");
            alice.Send("tab");
            Assert.Contains("[screen] grid 1 \"Inventory\": 0,0 Wood x20; 1,0 Coins x30; 2,0 Key x1\n", alice.Screen());
        }

        [Fact]
        public void TradeBotTriesTheWindowAloneForTheHostOnly()
        {
            int port = FreePort();
            using GameHostProcess alice = Host(port, "Alice", AliceItems);
            using GameHostProcess bob = Join(port, "Bob", "5,0");
            // The debug preview opens the window with no partner.
            alice.Send("/tradebot");
            Assert.Contains("[screen] grid 2 \"Your offer (debug preview)\": \n[screen] grid 3 \"Other player's offer\": \n"
                + "[screen] button \"Confirm (lock)\" enabled\n[screen] button \"Close\" enabled", alice.Screen());
            alice.Send("click 1 0 0");
            alice.Send("click 2 0 0");
            alice.Send("press Confirm (lock)");
            // After locking, clicking the offer picks nothing up, and Close returns the Wood to
            // the inventory.
            alice.Send("click 2 0 0");
            Assert.Contains("\"Your offer (debug preview)\": 0,0 Wood x20\n[screen] grid 3 \"Other player's offer\": \n[screen] button \"Unlock\"", alice.Screen());
            alice.Send("press Close");
            Assert.Equal("[screen] end", alice.Screen());
            alice.Send("tab");
            Assert.Contains("\"Inventory\": 0,0 Wood x20;", alice.Screen());
            alice.Send("tab");

            // Only the host may use it, and not while a real trade is open.
            bob.Send("/tradebot");
            bob.WaitFor("[message] /tradebot only works for the player hosting the world (solo test).");
            OpenTrade(alice, bob);
            alice.Send("/tradebot");
            alice.WaitFor("[message] You are in a real trade right now.");
        }
    }
}
