/*
 * Sends ICMP echo requests with System.Net.NetworkInformation.Ping and turns the results into a
 * PingEntry, a JSON string, or ping-style text, and runs a traceroute by raising the TTL one hop
 * at a time. Ping collects every reply and derives counts, min/max/avg/total and loss.
 * PingResultAsJSON, FormatDetail and FormatSimple only read a PingEntry that Ping has already
 * filled. Tracert is a lazy iterator that yields one TracertEntry per probe, and FormatTrace
 * drives the probes by enumerating it. All members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace GaldeVex
{
    /// <summary>Ping、TraceRoute を行うクラスです</summary>
    public class Pinger
    {
        /// <summary>Pingの結果をJSONの文字列で返します</summary>
        /// <param name="hostname">対象のホスト名</param>
        /// <param name="timeout">Pingのタイムアウト時間(ミリ秒)</param>
        /// <param name="count">Pingの回数</param>
        /// <param name="bufferSize">送信データのバッファサイズ</param>
        public static string PingResultAsJSON(string hostname, int timeout, int count, int bufferSize)
        {
            //Ping結果を取得
            PingEntry pingEntry = Ping(hostname, timeout, count, bufferSize);

            //格納先の辞書
            Dictionary<string, object> jsonObj = new Dictionary<string, object>();

            //PingEntryの結果を格納
            jsonObj.Add("successFlg", pingEntry.SuccessFlg);
            // Dictionary.Add throws on a duplicate key, so each new key added here must be
            // distinct.
            jsonObj.Add("hostname", pingEntry.Hostname);
            jsonObj.Add("bufferSize", pingEntry.BufferSize);
            jsonObj.Add("sentCount", pingEntry.SentCount);
            jsonObj.Add("recvCount", pingEntry.RecvCount);
            jsonObj.Add("lostCount", pingEntry.LostCount);
            jsonObj.Add("min", pingEntry.Min);
            jsonObj.Add("max", pingEntry.Max);
            jsonObj.Add("avg", pingEntry.Avg);
            jsonObj.Add("total", pingEntry.Total);
            jsonObj.Add("packetLoss", pingEntry.PacketLoss);
            jsonObj.Add("message", pingEntry.Message);

            //リプライリストの配列
            List<Dictionary<string, object>> replyList = new List<Dictionary<string, object>>();

            // Ping always sets ReplyList to a list, so this loop only sees an empty list when the
            // first send threw.
            foreach (PingReply reply in pingEntry.ReplyList)
            {
                //リプライ情報
                Dictionary<string, object> replyInfo = new Dictionary<string, object>();

                //結果
                string status = reply.Status.ToString();

                //Address
                string address = "";
                // A null Address becomes an empty string rather than throwing on ToString.
                if (reply.Address != null)
                {
                    address = reply.Address.ToString();
                }

                //Options
                int ttl = 0;
                // A ttl of 0 in the JSON means the reply carried no Options.
                if (reply.Options != null)
                {
                    ttl = reply.Options.Ttl;
                }

                //格納
                replyInfo.Add("status", status);
                replyInfo.Add("address", address);
                replyInfo.Add("roundtripTime", reply.RoundtripTime);
                replyInfo.Add("ttl", ttl);

                //リプライリストに追加
                replyList.Add(replyInfo);
            }

            jsonObj.Add("replyList", replyList);

            // When nothing succeeded, min, max and avg are serialized as 0.
            return JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
        }

        /// <summary>PingEntryクラスでPingの結果を返す</summary>
        /// <param name="hostname">対象のホスト名</param>
        /// <param name="timeout">Pingのタイムアウト時間(ミリ秒)</param>
        /// <param name="count">Pingの回数</param>
        /// <param name="bufferSize">送信データのバッファサイズ</param>
        /// <returns>Pingの実行結果</returns>
        public static PingEntry Ping(string hostname, int timeout, int count, int bufferSize)
        {
            using Ping ping = new Ping();
            // With DontFragment set, a buffer too large for the path is not split, so it shows up
            // as a failed status instead.
            PingOptions pingOptions = new PingOptions();
            pingOptions.DontFragment = true;
            // A negative bufferSize throws here, before the try block, so the exception reaches
            // the caller.
            byte[] buffer = new byte[bufferSize];
            // The random payload is filled once and reused for every send in the loop.
            new Random().NextBytes(buffer);

            List<PingReply> pingReplyList = new List<PingReply>();

            //成功したか
            bool successFlg;

            //送信回数
            int sendCount = 0;

            //受信回数
            int receiveCount = 0;

            //ロスト回数
            int lostCount = 0;

            //回答時間(全部)
            long total = 0;

            //最短応答時間
            long min = 0;

            //最大応答時間
            long max = 0;

            //平均応答時間
            long avg = 0;

            //パケットロス率
            int packetLoss = 0;

            //エラーメッセージ
            string message = "";

            //Pingの実行
            try
            {
                // If count is 0 or less, nothing is sent and the method takes the failure branch
                // with packetLoss 100 and an empty message, which also keeps sendCount from being
                // a zero divisor.
                for (int i = 0; i < count; i++)
                {
                    //送信回数のインクリメント
                    sendCount++;

                    //Ping実行し、結果を追加
                    PingReply reply = ping.Send(hostname, timeout, buffer, pingOptions);
                    // Failed replies are stored too, so ReplyList matches sendCount unless Send
                    // throws, in which case sendCount is one higher than the list length.
                    pingReplyList.Add(reply);

                    // After the loop, avg = total / receiveCount and packetLoss = 100 -
                    // receiveCount*100/sendCount, both using integer division. For example, 3 of 4
                    // replies gives 100 - 75 = 25, and 2 of 3 gives 100 - 66 = 34.
                    if (reply.Status == IPStatus.Success)
                    {
                        //受信回数のインクリメント
                        receiveCount++;

                        //最短応答時間の計算
                        if (receiveCount == 1 || reply.RoundtripTime < min)
                        {
                            // min starts at 0, so the first success seeds it, because otherwise no
                            // RTT would ever be lower.
                            min = reply.RoundtripTime;
                        }

                        //最大応答時間の計算
                        if (max == 0 || reply.RoundtripTime > max)
                        {
                            // Because max starts at 0, any positive RTT replaces it. A run of 0 ms
                            // replies leaves it at 0.
                            max = reply.RoundtripTime;
                        }

                        //応答時間(total)の計算
                        total += reply.RoundtripTime;
                    }
                    else
                    {
                        //ロスト回数のインクリメント
                        lostCount++;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop but keeps the counts so far. The inner exception's
                // message is preferred when it is non-empty.
                if (e.InnerException != null && !string.IsNullOrEmpty(e.InnerException.Message))
                {
                    message = e.InnerException.Message;
                }
                // This falls back to the outer message when there is no usable inner one.
                if (string.IsNullOrEmpty(message))
                {
                    message = e.Message;
                }
            }

            //成功数があれば、SuccessをTrue
            successFlg = receiveCount > 0;

            //成功時の処理
            if (successFlg)
            {
                //応答時間(avg)の計算
                avg = total / receiveCount;

                //パケットロス率の計算
                packetLoss = (100 - receiveCount * 100 / sendCount);
            }

            //失敗時の処理
            else
            {
                //エラーメッセージの取得
                foreach (PingReply reply in pingReplyList)
                {
                    // The loop leaves message set to the status of the last reply, which replaces
                    // any exception message. It only keeps the exception text, or an empty string,
                    // when no reply was recorded.
                    message = reply.Status.ToString();
                }

                //パケットロス率の計算
                packetLoss = 100;
            }

            //返却用のPingEntryの作成
            return new PingEntry
            {
                Hostname = hostname,                                //接続先のホスト名
                BufferSize = bufferSize,                            //送信バッファサイズ
                SentCount = sendCount,                              //送信回数
                RecvCount = receiveCount,                           //受信回数
                LostCount = lostCount,                              //ロスト回数
                ReplyList = pingReplyList,                          //リプライリスト
                Min = min,                                          //最短応答時間
                Max = max,                                          //最大応答時間
                Avg = avg,                                          //平均応答時間
                Total = total,                                      //総応答時間
                PacketLoss = packetLoss,                            //パケットロス率
                SuccessFlg = successFlg,                            //Pingに成功したか
                Message = message,                                  //エラーメッセージ
            };
        }

        /// <summary>Tracertの文字列を返す</summary>
        /// <param name="address">対象のホスト名</param>
        /// <param name="timeout">Pingのタイムアウト時間(ミリ秒)</param>
        /// <param name="maxHops">TracertのmaxHop</param>
        /// <returns>Tracertの結果を表した文字列</returns>
        public static string TracerouteToFormattedString(string address, int timeout, int maxHops)
        {
            // Tracert is lazy, so its probes and its argument checks run inside FormatTrace's
            // loop.
            return FormatTrace(address, maxHops, Tracert(address, timeout, maxHops));
        }

        /// <summary>TracertEntryの配列で、Tracertの結果を返す</summary>
        /// <param name="address">対象のホスト名</param>
        /// <param name="timeout">Pingのタイムアウト時間(ミリ秒)</param>
        /// <param name="maxHops">TracertのmaxHop</param>
        /// <returns>TracertEntryの配列</returns>
        public static IEnumerable<TracertEntry> Tracert(string address, int timeout, int maxHops)
        {
            // As an iterator, these checks run on the first MoveNext, not when Tracert is called.
            if (maxHops < 1)
                throw new ArgumentException("Max hops can't be lower than 1.");
            if (timeout < 1)
                throw new ArgumentException("Timeout value must be higher than 0.");

            using Ping pinger = new Ping();
            // TTL starts at 1 so the first router on the path answers first. Fragmentation is
            // disabled.
            PingOptions pingerOptions = new PingOptions(1, true);
            Stopwatch pingReplyTime = new Stopwatch();

            PingReply reply;
            // Each pass probes one TTL. With maxHops 3, TTLs 1, 2 and 3 are probed, then Ttl
            // becomes 4 and the loop stops, so at most maxHops entries are yielded.
            do
            {
                // The stopwatch times the whole Send call, which includes resolving the address,
                // rather than using the reply's RoundtripTime.
                pingReplyTime.Start();
                // A one-byte zero payload is sent for each hop.
                reply = pinger.Send(address, timeout, new byte[] { 0x00 }, pingerOptions);
                pingReplyTime.Stop();

                string hostname = string.Empty;
                string repliedHostname = string.Empty;

                if (reply.Address != null)
                {
                    try
                    {
                        // The local machine's name is looked up again on every hop. If the second
                        // lookup throws, hostname is kept and repliedHostname stays empty.
                        hostname = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                        repliedHostname = Dns.GetHostEntry(reply.Address).HostName;
                    }
                    catch (SocketException) { }
                }

                // HopID is the TTL used for this probe.
                TracertEntry hop = new TracertEntry
                {
                    HopID = pingerOptions.Ttl,
                    Address = reply.Address == null ? "N/A" : reply.Address.ToString(),
                    Hostname = hostname,
                    RepliedHostname = repliedHostname,
                    ReplyTime = pingReplyTime.ElapsedMilliseconds,
                    ReplyStatus = reply.Status,
                };

                // The hop is yielded before the stop check, so the final hop, whatever its status,
                // is also reported.
                yield return hop;

                // TtlExpired comes from an intermediate router, and TimedOut is recorded as a
                // silent hop and skipped. Any other status, Success included, ends the trace.
                if (reply.Status == IPStatus.TtlExpired || reply.Status == IPStatus.TimedOut)
                {
                    //Next entry on the next iteration.
                    pingerOptions.Ttl++;
                    // Without this Reset, the next hop's time would include the time of all
                    // earlier hops.
                    pingReplyTime.Reset();
                    continue;
                }
                else
                {
                    //The host has been reached (hopefully) so we're done.
                    break;
                }
            }
            while (reply.Status != IPStatus.Success && pingerOptions.Ttl <= maxHops);
        }

        /// <summary>PingEntryからpingコマンドの出力内容の文字列を作る</summary>
        /// <param name="pingEntry">Pingの結果</param>
        /// <returns>pingコマンドの出力内容の文字列</returns>
        public static string FormatDetail(PingEntry pingEntry)
        {
            // The output is built by repeated string concatenation.
            string output = "";

            if (pingEntry.SuccessFlg)
            {
                output += string.Format("PING {0} {1} bytes of data.{2}", pingEntry.Hostname, pingEntry.BufferSize,
                    Environment.NewLine);

                int i = 1;

                // Every reply in ReplyList, failed ones included, gets a line, with icmp_seq
                // counting from 1 in send order.
                foreach (PingReply reply in pingEntry.ReplyList)
                {
                    // A reply without Options prints ttl=0.
                    output += string.Format("{0} bytes from {1} icmp_seq={2} ms ttl={3} time={4}ms{5}",
                        reply.Buffer.Length, reply.Address, i++, reply.Options != null ? reply.Options.Ttl : 0,
                        reply.RoundtripTime, Environment.NewLine);
                }
                output += string.Format("--- {0} ping statistics ---{1}", pingEntry.Hostname, Environment.NewLine);
                // The "time" field shows Total, which is the sum of successful RTTs and not the
                // elapsed run time.
                output += string.Format("{0} packets transmitted, {1} received, {2}% packet loss, time {3}ms{4}",
                    pingEntry.SentCount, pingEntry.RecvCount, pingEntry.PacketLoss, pingEntry.Total,
                    Environment.NewLine);
                output += string.Format("rtt min/ avg / max = {0} / {1} / {2} m", pingEntry.Min, pingEntry.Avg,
                    pingEntry.Max);
            }
            else
            {
                // On failure only the host and Message are shown. Message holds an exception text,
                // the last reply status, or an empty string.
                output += string.Format("ping: {0}: {1}", pingEntry.Hostname, pingEntry.Message);
            }

            return output;
        }

        /// <summary>PingEntryからpingコマンドの出力内容の文字列を作る</summary>
        /// <param name="pingEntry">Pingの結果</param>
        /// <returns>pingコマンドの出力内容の文字列</returns>
        public static string FormatSimple(PingEntry pingEntry)
        {
            // This produces the same output as FormatDetail without the per-reply lines.
            string output = "";

            if (pingEntry.SuccessFlg)
            {
                output += string.Format("PING {0} {1} bytes of data.{2}", pingEntry.Hostname, pingEntry.BufferSize,
                    Environment.NewLine);
                output += string.Format("{0} packets transmitted, {1} received, {2}% packet loss, time {3}ms{4}",
                    pingEntry.SentCount, pingEntry.RecvCount, pingEntry.PacketLoss, pingEntry.Total,
                    Environment.NewLine);
                output += string.Format("rtt min/ avg / max = {0} / {1} / {2} m", pingEntry.Min, pingEntry.Avg,
                    pingEntry.Max);
            }
            else
            {
                output += string.Format("ping: {0}: {1}", pingEntry.Hostname, pingEntry.Message);
            }

            return output;
        }

        /// <summary>TracertEntryの配列からtracertコマンドの出力内容の文字列を作る</summary>
        /// <param name="address">対象のホスト名</param>
        /// <param name="maxHops">TracertのmaxHops</param>
        /// <param name="tracertEntry">TracertEntryの配列</param>
        /// <returns>tracertコマンドの出力内容の文字列</returns>
        public static string FormatTrace(string address, int maxHops, IEnumerable<TracertEntry> tracertEntry)
        {
            // The header shows the maxHops argument, not the number of hops actually traced.
            string output = string.Format("Traceroute to {0}, {1} hops max{2}",
                   address,
                   maxHops,
                   Environment.NewLine);

            // Enumerating here is what sends the probes when a lazy Tracert sequence is passed in.
            foreach (TracertEntry hop in tracertEntry)
            {
                // The entry's local Hostname is not printed, only RepliedHostname.
                output += string.Format("{0}: {1}ms {2} {3} {4}{5}",
                    hop.HopID,
                    hop.ReplyTime,
                    hop.RepliedHostname,
                    hop.Address,
                    hop.ReplyStatus,
                    Environment.NewLine);
            }

            // This footer is appended whether or not the destination was reached.
            output += "Traceroute completed.";

            return output;
        }
    }
}
