/*
 * Exercises the server's trade rules with the in-process host as Alice and a joined GameHost
 * process as Bob. Some steps call TradeManager handlers or edit the live TradeSession directly, to
 * reach states a normal client would not send. Session reads the host's private session table by
 * reflection, keyed by the host's own peer id. Because the host is shared across the collection,
 * each test finishes or cancels its trade before returning.
 */
using System.Collections.Generic;
using System.Reflection;
using GalviVik.Network;
using GalviVik.UI;
using Xunit;
using static GalviVik.Tests.GameHostProcess;

namespace GalviVik.Tests
{
    /// <summary>The server's rules, with Alice hosting in this process and Bob as a GameHost process.</summary>
    [Collection("in-process")]
    public class TradeRuleTests
    {
        private readonly InProcessHost _alice;

        public TradeRuleTests(InProcessHost alice) => _alice = alice;

        /// <summary>
        /// The dictionary indexer throws if the host has no open session, so this is only called
        /// after OpenTrade.
        /// </summary>
        private static TradeSession Session() =>
            ((Dictionary<long, TradeSession>)typeof(TradeManager).GetField("SessionsByPeer", BindingFlags.NonPublic | BindingFlags.Static)
                .GetValue(null))[ZNet.GetUID()];

        [Fact]
        public void ConfirmAgainstAStaleOfferIsRefused()
        {
            using GameHostProcess bob = Join(_alice.Port, "Bob", "5,0", "--item", "Stone:10");
            TradeWindowTests.OpenTrade(_alice, bob);
            bob.Send("click 1 0 0");
            bob.Send("click 2 0 0");
            _alice.ScreenShows("Stone x10");
            TradeSession session = _alice.Run(Session);
            // One drop into Bob's offer raised his version to 1, while Alice's unchanged offer
            // stays at 0.
            Assert.Equal((1, 0), (session.VersionOf(session.PeerB), session.VersionOf(session.PeerA)));

            // Alice confirms while claiming to have seen version 0 of Bob's offer, which is now 1,
            // so the confirm is refused and ConfirmedA stays false.
            _alice.Run(() => { TradeManager.HandleConfirm(session.PeerA, session.Id, true, 0); return 0; });
            _alice.WaitFor("[message] Bob changed their offer - check it again before confirming.");
            Assert.False(session.ConfirmedA);
            // Bob's own confirm is accepted, and only his side counts as confirmed.
            bob.Send("press Confirm");
            _alice.ScreenShows("[screen] grid 3 \"Bob's offer - CONFIRMED\"");
            Assert.Equal((true, false), (session.ConfirmedOf(session.PeerB), session.ConfirmedOf(session.PeerA)));
            // Cancelling takes the shared host out of the trade before the next test opens one.
            _alice.Send("press Cancel");
            _alice.WaitFor("[message] Alice cancelled the trade.");
        }

        [Fact]
        public void CancelIsRefusedOnceBothConfirmed()
        {
            using GameHostProcess bob = Join(_alice.Port, "Bob", "5,0", "--item", "Stone:10");
            TradeWindowTests.OpenTrade(_alice, bob);
            _alice.Send("press Confirm");
            _alice.ScreenShows("Your offer - CONFIRMED");
            _alice.Run(() =>
            {
                TradeSession session = Session();
                // Bob's confirm completes both sides, so the cancel right after it comes too late
                // and is refused.
                TradeManager.HandleConfirm(session.PeerB, session.Id, true, 0);
                TradeManager.HandleCancel(session.PeerB, session.Id);
                return 0;
            });
            bob.WaitFor("[message] You both confirmed - the exchange is underway and can no longer be cancelled.");
            // The host logs what Bob gave, and the list is empty because Bob put nothing in his
            // offer.
            _alice.WaitFor("Bob deu []");
        }

        [Fact]
        public void DepositThatIsNotTheConfirmedOfferCancelsTheTrade()
        {
            using GameHostProcess bob = Join(_alice.Port, "Bob", "5,0", "--item", "Stone:10");
            TradeWindowTests.OpenTrade(_alice, bob);
            _alice.Send("click 1 0 0");
            _alice.Send("click 2 0 0");
            bob.Send("click 1 0 0");
            bob.Send("click 2 0 0");
            bob.ScreenShows("\"Alice's offer\": 0,0 Wood x20");
            _alice.ScreenShows("\"Bob's offer\": 0,0 Stone x10");
            // Alice takes her Wood back without telling the server, as a changed client could.
            _alice.Run(() => { Player.m_localPlayer.GetInventory().MoveItemToThis(TradeWindow.MyOffer, TradeWindow.MyOffer.GetAllItems()[0]); return 0; });
            _alice.Send("press Confirm");
            bob.ScreenShows("Alice's offer - CONFIRMED");
            bob.Send("press Confirm");
            // Once both confirm, Alice's actual deposit differs from her confirmed offer, so the
            // trade is cancelled and Bob's Stone returns to its inventory slot.
            bob.WaitFor("[message] What Alice handed over isn't the confirmed offer - trade cancelled, everyone gets their items back.");
            bob.Send("tab");
            Assert.Contains("\"Inventory\": 0,0 Stone x10\n", bob.Screen());
        }

        [Fact]
        public void DepositThatDoesNotCompleteInTimeCancelsTheTrade()
        {
            using GameHostProcess bob = Join(_alice.Port, "Bob", "5,0", "--item", "Stone:10");
            TradeWindowTests.OpenTrade(_alice, bob);
            _alice.Send("click 1 0 0");
            _alice.Send("click 2 0 0");
            bob.ScreenShows("Wood x20");
            // Forcing the session into Depositing with a deadline of zero leaves the deadline
            // already passed; the assignment's value is what Run returns.
            _alice.Run(() => { TradeSession session = Session(); session.State = TradeState.Depositing; return session.DepositDeadline = 0; });
            const string timeout = "[message] The exchange didn't complete in time - trade cancelled, everyone gets their items back.";
            _alice.WaitFor(timeout);
            bob.WaitFor(timeout);
            _alice.Send("tab");
            Assert.Contains("\"Inventory\": 0,0 Wood x20; 1,0 Coins x30; 2,0 Key x1\n", _alice.Screen());
            // The second tab closes the inventory view again, so the next test starts without it
            // open.
            _alice.Send("tab");
        }
    }
}
