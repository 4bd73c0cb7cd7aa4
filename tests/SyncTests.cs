/*
 * Tests how the plugin syncs settings over one routed RPC. A server sends its settings to a
 * joining peer after a delay, and to everyone after a change. A client accepts only version-1
 * packets from its server peer, and goes back to local settings when the connection ends. Read and
 * Packet use the same layout: an int version, an int pair count, then alternating key and value
 * strings.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChestReach.Tests
{
    public class SyncTests : World
    {
        private const string Rpc = "velvalor.chestreach.config";

        private static Dictionary<string, string> Read(ZPackage pkg)
        {
            // The version must be 1; the pair count then drives Range, and each step reads a key
            // string followed by its value string.
            Assert.Equal(1, pkg.ReadInt());
            return Enumerable.Range(0, pkg.ReadInt()).ToDictionary(_ => pkg.ReadString(), _ => pkg.ReadString());
        }

        private static ZPackage Packet(int version, params string[] pairs)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(version);
            pkg.Write(pairs.Length / 2);
            foreach (string text in pairs) { pkg.Write(text); }
            return pkg;
        }

        private static ZRoutedRpc.RoutedCall[] Sent() => ZRoutedRpc.s_sent.Where(c => c.m_method == Rpc).ToArray();

        [Fact]
        public void AServerSendsItsSyncedSettingsToAJoiningPeerASecondLaterAndToAllAfterAChange()
        {
            ZNetPeer peer = new ZNetPeer { m_uid = 5, m_playerName = "Ada" };
            ZNet.instance.m_peers.Add(peer);
            ZNet.instance.RPC_PeerInfo(peer.m_rpc);
            Frames.Run(0.8f);
            // After 0.8 s nothing has gone out; 0.4 s more (1.2 s in all) brings exactly one call,
            // addressed to peer 5.
            Assert.Empty(Sent());
            Frames.Run(0.4f);
            ZRoutedRpc.RoutedCall joined = Assert.Single(Sent());
            Assert.Equal(5, joined.m_target);
            Dictionary<string, string> values = Read((ZPackage)joined.m_args[0]);
            Assert.Equal(17, values.Count);
            Assert.Equal("20", values["02 Crafting/RangeMeters"]);
            // Only 17 entries are synced, and this key is not one of them.
            Assert.DoesNotContain("06 Repair/AreaRepairKey", values.Keys);

            Set("02 Crafting", "RangeMeters", "30");
            Frames.Step();
            // Target 0 means the change goes to all peers.
            Assert.Equal(0, Sent().Last().m_target);
            Assert.Equal("30", Read((ZPackage)Sent().Last().m_args[0])["02 Crafting/RangeMeters"]);

            Set("08 Sync", "SyncConfig", "false");
            Set("02 Crafting", "RangeMeters", "40");
            ZNet.instance.RPC_PeerInfo(peer.m_rpc);
            Frames.Run(1.5f);
            // With SyncConfig off, neither the later change nor the new join sends anything, so
            // the count stays at 2.
            Assert.Equal(2, Sent().Length);
        }

        [Fact]
        public void AClientUsesTheServersSettingsWhileConnectedAndOnlyFromTheServer()
        {
            Chest(5f);
            ZNet.instance.m_isServer = false;
            ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 9, m_server = true });
            ZPackage settings = Packet(1, "02 Crafting/RangeMeters", "35", "01 General/Enabled", "maybe",
                "05 Chests/ExcludedPrefabs", "piece_chest_wood", "09 Other/Unknown", "1");

            // Sender 3 is not the server peer (uid 9), and version 2 is rejected, so both packets
            // leave the local 20 m in place.
            ZRoutedRpc.instance.Deliver(3, Rpc, Packet(1, "02 Crafting/RangeMeters", "35"));
            ZRoutedRpc.instance.Deliver(9, Rpc, Packet(2, "02 Crafting/RangeMeters", "35"));
            Assert.Contains("Local settings: enabled on; crafting on 20 m", Status());

            ZRoutedRpc.instance.Deliver(9, Rpc, settings);
            string status = Status();
            // The unparsable "maybe" still shows enabled on, and the unknown key doesn't stop the
            // other values from being applied.
            Assert.Contains("Settings from the server: enabled on; crafting on 35 m", status);
            Assert.Contains("excluded 1;", status);
            // The chest at 5 m is a piece_chest_wood, which the server's list excludes, so no
            // chest is usable.
            Assert.Contains("usable: 0", status);

            Object.Destroy(ZNet.instance.gameObject);
            Assert.Contains("Local settings: enabled on; crafting on 20 m", Status());
        }
    }
}
