using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace GaldeVex
{
    /// <summary>Pingのエントリ</summary>
    public class PingEntry
    {
        /// <summary>ホスト名</summary>
        public string Hostname { get; set; }

        /// <summary>送信するデータのバッファ量(byte)</summary>
        public int BufferSize { get; set; }

        /// <summary>送信回数</summary>
        public int SentCount { get; set; }

        /// <summary>受信回数</summary>
        public int RecvCount { get; set; }

        /// <summary>ロスト回数</summary>
        public int LostCount { get; set; }

        /// <summary>レスポンスのリスト</summary>
        public List<PingReply> ReplyList { get; set; }

        /// <summary>最短応答時間</summary>
        public long Min { get; set; }

        /// <summary>最大応答時間</summary>
        public long Max { get; set; }

        /// <summary>平均応答時間</summary>
        public long Avg { get; set; }

        /// <summary>総応答時間</summary>
        public long Total { get; set; }

        /// <summary>パケットロス率</summary>
        public int PacketLoss { get; set; }

        /// <summary>成功したか</summary>
        public bool SuccessFlg { get; set; }

        /// <summary>エラーメッセージ</summary>
        public string Message { get; set; }
    }
}
