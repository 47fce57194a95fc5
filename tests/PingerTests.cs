using System;
using System.Linq;
using System.Net.NetworkInformation;
using GaldeVex;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Pings and traces go to loopback only.</summary>
    public class PingerTests
    {
        [Fact]
        public void PingCountsThreeRepliesOfLoopback()
        {
            PingEntry entry = Pinger.Ping("127.0.0.1", 1000, 3, 32);

            Assert.True(entry.SuccessFlg);
            Assert.Equal(3, entry.SentCount);
            Assert.Equal(3, entry.RecvCount);
            Assert.Equal(0, entry.LostCount);
            Assert.Equal(0, entry.PacketLoss);
            Assert.Equal(3, entry.ReplyList.Count);
            // Min and Max are expected to be the smallest and largest RoundtripTime among the
            // replies themselves.
            Assert.Equal(entry.ReplyList.Min(r => r.RoundtripTime), entry.Min);
            Assert.Equal(entry.ReplyList.Max(r => r.RoundtripTime), entry.Max);
        }

        [Fact]
        public void PingResultAsJsonHoldsTheFieldsAndReplies()
        {
            // PingResultAsJSON runs its own ping from the host, timeout, count and size, and its
            // keys are camelCase; on success message is an empty string, not null or missing.
            JObject json = JObject.Parse(Pinger.PingResultAsJSON("127.0.0.1", 1000, 3, 32));

            Assert.True((bool)json["successFlg"]);
            Assert.Equal("127.0.0.1", (string)json["hostname"]);
            Assert.Equal(32, (int)json["bufferSize"]);
            Assert.Equal(3, (int)json["sentCount"]);
            Assert.Equal(3, (int)json["recvCount"]);
            Assert.Equal(0, (int)json["packetLoss"]);
            Assert.Equal("", (string)json["message"]);
            JArray replies = (JArray)json["replyList"];
            Assert.Equal(3, replies.Count);
            Assert.All(replies, r =>
            {
                Assert.Equal("Success", (string)r["status"]);
                Assert.Equal("127.0.0.1", (string)r["address"]);
            });
        }

        [Fact]
        public void FormatDetailAndSimpleWritePingLikeText()
        {
            PingEntry entry = Pinger.Ping("127.0.0.1", 1000, 3, 32);
            string[] detail = Pinger.FormatDetail(entry).Split(Environment.NewLine);
            string[] simple = Pinger.FormatSimple(entry).Split(Environment.NewLine);

            Assert.Equal("PING 127.0.0.1 32 bytes of data.", detail[0]);
            Assert.Equal(3, detail.Count(l => l.StartsWith("32 bytes from 127.0.0.1 icmp_seq=")));
            // With three replies the header is at index 0, the reply lines at 1 to 3, the
            // statistics header at 4, the counts at 5 and the round trip times at 6; another count
            // would shift these indexes.
            Assert.Equal("--- 127.0.0.1 ping statistics ---", detail[4]);
            Assert.StartsWith("3 packets transmitted, 3 received, 0% packet loss", detail[5]);
            Assert.StartsWith("rtt min/ avg / max = ", detail[6]);

            Assert.Equal(new[] { detail[0], detail[5], detail[6] }, simple);
        }

        [Fact]
        public void TracertReachesLoopbackInOneHop()
        {
            // Assert.Single demands exactly one hop and returns it; loopback must answer the first
            // probe with Success rather than TtlExpired.
            TracertEntry hop = Assert.Single(Pinger.Tracert("127.0.0.1", 1000, 30));

            Assert.Equal(1, hop.HopID);
            Assert.Equal("127.0.0.1", hop.Address);
            Assert.Equal(IPStatus.Success, hop.ReplyStatus);
        }

        [Fact]
        public void TracerouteToFormattedStringListsTheHop()
        {
            string[] lines = Pinger.TracerouteToFormattedString("127.0.0.1", 1000, 30).Split(Environment.NewLine);

            Assert.Equal("Traceroute to 127.0.0.1, 30 hops max", lines[0]);
            Assert.StartsWith("1: ", lines[1]);
            Assert.EndsWith(" 127.0.0.1 Success", lines[1]);
            Assert.Equal("Traceroute completed.", lines[2]);
        }

        [Fact]
        public void PingFailuresReportFullLossAndTheMessage()
        {
            PingEntry empty = Pinger.Ping("", 1000, 3, 32);
            // The expected text comes from Ping.Send itself, so the test holds whatever wording
            // the runtime uses for an empty host.
            string expected = Assert.ThrowsAny<ArgumentException>(() => new Ping().Send("", 1000)).Message;

            Assert.False(empty.SuccessFlg);
            Assert.Equal(100, empty.PacketLoss);
            Assert.Equal(expected, empty.Message);
            // A failed ping formats as ping: host: message in both forms; with the empty host this
            // reads ping: : followed by the message.
            Assert.Equal("ping: : " + expected, Pinger.FormatDetail(empty));
            Assert.Equal("ping: : " + expected, Pinger.FormatSimple(empty));

            // A count of zero sends nothing, yet it is expected to report failure with 100% loss
            // rather than 0%.
            PingEntry none = Pinger.Ping("127.0.0.1", 1000, 0, 32);
            Assert.False(none.SuccessFlg);
            Assert.Equal(0, none.SentCount);
            Assert.Empty(none.ReplyList);
            Assert.Equal(100, none.PacketLoss);
        }

        [Fact]
        public void TracertRejectsBadArgumentsWhenEnumerated()
        {
            // Neither call throws here; the argument checks run only once the sequence is
            // enumerated, as ToList does below.
            var noHops = Pinger.Tracert("127.0.0.1", 1000, 0);
            var noTimeout = Pinger.Tracert("127.0.0.1", 0, 30);

            Assert.Equal("Max hops can't be lower than 1.", Assert.Throws<ArgumentException>(() => noHops.ToList()).Message);
            Assert.Equal("Timeout value must be higher than 0.", Assert.Throws<ArgumentException>(() => noTimeout.ToList()).Message);
        }

        [Fact]
        public void FormatTraceWritesEachHop()
        {
            var hops = new[]
            {
                new TracertEntry { HopID = 1, ReplyTime = 3, RepliedHostname = "gw", Address = "10.0.0.1", ReplyStatus = IPStatus.TtlExpired },
                new TracertEntry { HopID = 2, ReplyTime = 7, RepliedHostname = "host", Address = "10.0.0.2", ReplyStatus = IPStatus.Success },
            };

            Assert.Equal(string.Join(Environment.NewLine,
                "Traceroute to host, 5 hops max",
                "1: 3ms gw 10.0.0.1 TtlExpired",
                "2: 7ms host 10.0.0.2 Success",
                "Traceroute completed."), Pinger.FormatTrace("host", 5, hops));
        }
    }
}
