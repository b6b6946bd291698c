/*
 * Drives TradeClient, TradeManager and DepositStore directly on the hosted player's game thread
 * through InProcessHost.Run, feeding them inventories saved into ZPackage bytes and reading
 * results back from Player.m_localPlayer's items and custom data. Every test takes away the items
 * it added and removes the custom-data keys it set, because all tests in the collection run
 * against the same host and player. WriteEscrow reaches TradeClient's nonpublic escrow writer by
 * reflection to set up interrupted trades. Host messages are checked with WaitFor after Run
 * returns. The last test writes deposit files into the host's data folder and compares them
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GalviVik.Network;
using GalviVik.Persistence;
using Xunit;

namespace GalviVik.Tests
{
    /// <summary>Deliveries, deposits and escrows, run on Alice's game thread in this process.</summary>
    [Collection("in-process")]
    public class DeliveryRuleTests
    {
        private readonly InProcessHost _alice;

        public DeliveryRuleTests(InProcessHost alice) => _alice = alice;

        /// <summary>
        /// Owner key for Alice's deposits, passed to DepositStore and to TradeManager.DepositId.
        /// </summary>
        private static string AliceKey => "host:" + Player.m_localPlayer.GetPlayerID();

        /// <summary>
        /// The whole count goes into one ItemData's m_stack, whatever maxStack is, so how a count
        /// above maxStack is split is left to Inventory and to the receiving code.
        /// </summary>
        private static byte[] Items(string name, int count, int maxStack = 50)
        {
            Inventory inventory = new Inventory("test", null, 8, 8);
            ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = count };
            item.m_shared.m_name = name;
            item.m_shared.m_maxStackSize = maxStack;
            inventory.AddItem(item);
            ZPackage pkg = new ZPackage();
            inventory.Save(pkg);
            return pkg.GetArray();
        }

        /// <summary>
        /// Each listed transfer id carries its own Amber x3 payload, so a repeated id shows up as
        /// extra Amber if it is applied twice.
        /// </summary>
        private static ZPackage Delivery(params string[] transferIds)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(transferIds.Length);
            foreach (string id in transferIds)
            {
                pkg.Write(id);
                pkg.Write(Items("Amber", 3));
            }
            // Handed over as a fresh package built from the written bytes, as a received one would
            // be.
            return new ZPackage(pkg.GetArray());
        }

        /// <summary>How many of the item Alice holds; then takes them away again.</summary>
        private static int TakeAll(string name)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // Collected into an array before removing, so the removals do not change the sequence
            // being read, and the stacks can still be summed afterwards.
            ItemDrop.ItemData[] found = inventory.GetAllItems().Where(i => i.m_shared.m_name == name).ToArray();
            Array.ForEach(found, inventory.RemoveItem);
            return found.Sum(i => i.m_stack);
        }

        private static void WriteEscrow(int state, string sessionId, string name, int count, int maxStack = 50)
        {
            Inventory items = new Inventory("escrow", null, 8, 8);
            items.Load(new ZPackage(Items(name, count, maxStack)));
            // The int is converted to the nonpublic nested EscrowState enum as is, so callers pass
            // the raw enum value.
            Type stateType = typeof(TradeClient).GetNestedType("EscrowState", BindingFlags.NonPublic);
            typeof(TradeClient).GetMethod("WriteEscrow", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new[] { Enum.ToObject(stateType, state), sessionId, items });
        }

        [Fact]
        public void DeliveryIsAppliedOnceAndOnlyTheNewest200IdsAreKept()
        {
            (int amber, string[] applied) = _alice.Run(() =>
            {
                // Seeds 205 old ids. Delivering "t1" twice in one package and again in a second
                // must add Amber x3 only once. The kept list is then 205 + 1 = 206 ids cut to 200,
                // which drops old0 to old5, leaving old6 first and t1 last.
                Player.m_localPlayer.m_customData["galvivik_applied"] = string.Join(",", Enumerable.Range(0, 205).Select(i => "old" + i));
                TradeClient.OnDeliver(Delivery("t1", "t1"));
                TradeClient.OnDeliver(Delivery("t1"));
                string[] ids = Player.m_localPlayer.m_customData["galvivik_applied"].Split(',');
                Player.m_localPlayer.m_customData.Remove("galvivik_applied");
                return (TakeAll("Amber"), ids);
            });
            Assert.Equal(3, amber);
            Assert.Equal(200, applied.Length);
            Assert.Equal(("old6", "t1"), (applied[0], applied[^1]));
        }

        [Fact]
        public void LeftoversAreKeptPerTransfer()
        {
            (int gems, int[] kept) = _alice.Run(() =>
            {
                // With three stacks already held, free is 29. Each deposit then carries 20 single
                // gems: the first fits, the second fills the last 9 slots, and its own entry keeps
                // the other 11, which is what the asserts expect.
                int free = 32 - Player.m_localPlayer.GetInventory().NrOfItems();
                foreach (string deposit in new[] { "first", "second" })
                    DepositStore.Release(DepositStore.Hold("test|" + deposit, AliceKey, Items("Gem", free - 9, 1)), AliceKey);
                TradeManager.TryDeliverPending(ZNet.GetUID());
                int[] left = DepositStore.Deliverable(AliceKey).Select(e =>
                {
                    Inventory leftovers = new Inventory("left", null, 16, 16);
                    leftovers.Load(new ZPackage(e.Items));
                    // Acknowledging each leftover entry clears it, so later tests find no
                    // deliverable deposits for Alice.
                    DepositStore.Acknowledge(e.Id, null, false);
                    return leftovers.NrOfItems();
                }).ToArray();
                // Subtracting free leaves 0 only when exactly the free slots were filled, no more
                // and no fewer.
                return (TakeAll("Gem") - free, left);
            });
            Assert.Equal(0, gems);
            Assert.Equal(new[] { 11 }, kept);
            _alice.WaitFor("[message] Inventory full: 11 traded item(s) are being kept for you.");
        }

        [Fact]
        public void RepeatedDepositIsAcknowledgedWithoutASecondHold()
        {
            int pearls = _alice.Run(() =>
            {
                for (int i = 0; i < 2; i++)
                    TradeManager.HandleDeposit(ZNet.GetUID(), "vanished-session", new ZPackage(Items("Pearl", 2)));
                return TakeAll("Pearl");
            });
            Assert.Equal(2, pearls);
        }

        [Fact]
        public void DepositedEscrowIsSettledByTheServersAnswer()
        {
            (int returned, int kept, bool escrowLeft) = _alice.Run(() =>
            {
                // With a session the server does not know, Claim gives the 4 rubies back. The next
                // block first holds and acknowledges a deposit under that session's DepositId, so
                // Claim must then return nothing.
                WriteEscrow(1, "unknown-session", "Ruby", 4);
                TradeClient.Claim();
                int rubies = TakeAll("Ruby");
                string id = DepositStore.Hold(TradeManager.DepositId("received-session", AliceKey), AliceKey, Items("Ruby", 4));
                DepositStore.Acknowledge(id, null, false);
                WriteEscrow(1, "received-session", "Ruby", 4);
                TradeClient.Claim();
                return (rubies, TakeAll("Ruby"), Player.m_localPlayer.m_customData.ContainsKey("galvivik_escrow"));
            });
            Assert.Equal((4, 0), (returned, kept));
            _alice.WaitFor("[message] 4 item(s) from an interrupted trade were returned to your inventory.");
            Assert.False(escrowLeft);
        }

        [Fact]
        public void EscrowIntoAFullInventoryKeepsTheRest()
        {
            (int restored, int kept) = _alice.Run(() =>
            {
                int free = 32 - Player.m_localPlayer.GetInventory().NrOfItems();
                // The escrow holds free + 5 single gems; free of them fit, and the 5 left must
                // stay in the escrow.
                WriteEscrow(0, "", "Gem", free + 5, 1);
                TradeClient.Claim();
                ZPackage escrow = new ZPackage(Player.m_localPlayer.m_customData["galvivik_escrow"]);
                // A rewritten escrow starts with state 0 and an empty session id, followed by the
                // remaining inventory.
                Assert.Equal((0, ""), (escrow.ReadInt(), escrow.ReadString()));
                Inventory rest = new Inventory("rest", null, 16, 16);
                rest.Load(escrow);
                Player.m_localPlayer.m_customData.Remove("galvivik_escrow");
                return (TakeAll("Gem") - free, rest.GetAllItems().Sum(i => i.m_stack));
            });
            Assert.Equal((0, 5), (restored, kept));
            _alice.WaitFor("[message] Items from an interrupted trade came back, but your inventory is full. Free up space and type /tradeclaim.");
        }

        /// <summary>Bob asks Alice, she says yes, and the trade is cancelled at once to keep what she holds.</summary>
        private void TradeIsCancelledKeeping(GameConsole bob, string message)
        {
            bob.Send("/trade Alice");
            _alice.ScreenShows("[screen] popup");
            _alice.Send("yes");
            _alice.WaitFor("[message] " + message);
            bob.WaitFor("[message] Alice cancelled the trade.");
        }

        [Fact]
        public void ItemsKeptForAFullInventoryAreNotLostToANewTrade()
        {
            using GameHostProcess bob = GameHostProcess.Join(_alice.Port, "Bob", "5,0");
            _alice.Send("/tradebot");
            _alice.Send("click 1 0 0");
            _alice.Send("click 2 0 0");
            _alice.ScreenShows("\"Your offer (debug preview)\": 0,0 Wood x20");
            _alice.Run(() =>
            {
                // A single gem stack sized to the free slots, with max stack 1, is meant to leave
                // no room for what the trades return.
                ItemDrop.ItemData gems = new ItemDrop.ItemData { m_stack = 32 - Player.m_localPlayer.GetInventory().NrOfItems() };
                gems.m_shared.m_name = "Gem";
                gems.m_shared.m_maxStackSize = 1;
                Player.m_localPlayer.GetInventory().AddItem(gems);
                // This escrow is claimed when the next trade opens and, with the inventory full,
                // must stay put.
                WriteEscrow(0, "", "Ruby", 3);
                return 0;
            });
            _alice.Send("press Close");

            // The first trade finds the Ruby escrow but no room, so the escrow is read back and
            // checked to still hold Ruby x3.
            TradeIsCancelledKeeping(bob, "Items from an interrupted trade came back, but your inventory is full.");
            string raw = _alice.Run(() => Player.m_localPlayer.m_customData["galvivik_escrow"]);
            Inventory kept = new Inventory("kept", null, 16, 16);
            ZPackage escrow = new ZPackage(raw);
            Assert.Equal((0, ""), (escrow.ReadInt(), escrow.ReadString()));
            kept.Load(escrow);
            Assert.Equal("Ruby x3", string.Join(", ", kept.GetAllItems().Select(i => $"{i.m_shared.m_name} x{i.m_stack}")));
            _alice.Run(() => Player.m_localPlayer.m_customData.Remove("galvivik_escrow"));

            // The second trade keeps the Wood x20 offered earlier. Once the gems are taken away,
            // Claim brings it back into slot 0,0 beside the Coins and Key.
            TradeIsCancelledKeeping(bob, "Inventory full: part of your offer is being kept for you.");
            _alice.Run(() => { TakeAll("Gem"); TradeClient.Claim(); return 0; });
            _alice.WaitFor("[message] 20 item(s) from an interrupted trade were returned to your inventory.");
            _alice.Send("tab");
            Assert.Contains("\"Inventory\": 0,0 Wood x20; 1,0 Coins x30; 2,0 Key x1\n", _alice.Screen());
            _alice.Send("tab");
        }

        [Fact]
        public void ReloadReturnsHeldEntriesToTheirOwnerAndLeavesAnUnknownOrCutFileAlone()
        {
            string root = Path.Combine(_alice.Data, "worlds");
            ZPackage held = new ZPackage();
            // Layout read by the store: a format number of 1, one entry with id, owner, a held
            // flag of true and its item bytes, then a closing 0.
            held.Write(1);
            held.Write(1);
            held.Write("entry");
            held.Write("owner");
            held.Write(true);
            held.Write(Items("Wood", 5));
            held.Write(0);
            File.WriteAllBytes(Path.Combine(root, "Restarted.galvivik.deposits"), held.GetArray());
            // A file in a format the store does not know, as the expected "(2)" log line shows; it
            // must be neither read nor overwritten.
            byte[] future = { 2, 0, 0, 0, 7, 7 };
            File.WriteAllBytes(Path.Combine(root, "Future.galvivik.deposits"), future);
            // The same valid file with its last 10 bytes cut off, so it can no longer be read
            // completely.
            byte[] cut = held.GetArray()[..^10];
            File.WriteAllBytes(Path.Combine(root, "Cut.galvivik.deposits"), cut);

            (int deliverable, string hold, string cutHold) = _alice.Run(() =>
            {
                World midgard = ZNet.World;
                // Switching ZNet.World makes DepositStore use the file named after that world. The
                // original world is restored before Run returns.
                ZNet.World = new World("Restarted");
                int count = DepositStore.Deliverable("owner").Count;
                ZNet.World = new World("Future");
                string id = DepositStore.Hold("future|owner", "owner", Items("Wood", 1));
                ZNet.World = new World("Cut");
                DepositStore.Deliverable("owner");
                string cutId = DepositStore.Hold("cut|owner", "owner", Items("Wood", 1));
                ZNet.World = midgard;
                DepositStore.Deliverable("owner");
                return (count, id, cutId);
            });
            // Hold gives null for both the unknown and the cut file, and both files keep their
            // exact bytes.
            Assert.Equal((1, null, null), (deliverable, hold, cutHold));
            Assert.Equal(future, File.ReadAllBytes(Path.Combine(root, "Future.galvivik.deposits")));
            Assert.Equal(cut, File.ReadAllBytes(Path.Combine(root, "Cut.galvivik.deposits")));
            ZPackage saved = new ZPackage(File.ReadAllBytes(Path.Combine(root, "Restarted.galvivik.deposits")));
            // After the reload the entry is written back with its held flag false, meaning it is
            // now deliverable to its owner.
            Assert.Equal((1, 1, "entry", "owner", false), (saved.ReadInt(), saved.ReadInt(), saved.ReadString(), saved.ReadString(), saved.ReadBool()));
            _alice.WaitFor("Depósito em formato desconhecido (2)");
            _alice.WaitFor("Depósito ilegível em");
        }
    }
}
