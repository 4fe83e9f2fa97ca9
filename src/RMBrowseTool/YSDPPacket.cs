/*
 * Encodes and decodes YSDP discovery packets: FromData parses a received byte array into the
 * private fields, the Get and Is methods read those fields back, and ToData serialises the same
 * fields into a new packet. The wire layout is a 4-byte "YSDP" tag, then a 2-byte big-endian
 * length of everything after the first 6 bytes, a flags byte, an address-type byte, a 16-byte
 * address slot and a 6-byte MAC. A length-prefixed service name and a 2-byte entry count follow,
 * and when that count is nonzero, length-prefixed maker, model and host names.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Linq;

namespace RMBrowseTool
{
    public class YSDPPacket
    {
        /// <summary>
        /// メッセージタイプ
        /// </summary>
        private enum MessageType
        {
            Request,    //リクエスト
            Response    //レスポンス
        }
        /// <summary>
        /// Defaults to Request, and FromData can only switch it to Response, so a reused instance
        /// keeps Response from an earlier packet.
        /// </summary>
        private MessageType m_messageType = MessageType.Request;

        /// <summary>
        /// YSDPステータス
        /// </summary>
        private enum YSDPStatus
        {
            Normal,     //通常
            SessionEmpty//接続可能なセッションがない
        }
        /// <summary>
        /// FromData can set SessionEmpty but never clears it, so the status likewise carries over
        /// between packets on a reused instance.
        /// </summary>
        private YSDPStatus m_ysdpStatus = YSDPStatus.Normal;

        /// <summary>
        /// IPアドレス
        /// </summary>
        private IPAddress m_ipAddress = null;

        /// <summary>
        /// MACアドレス
        /// </summary>
        private byte []m_macAddress = null;

        /// <summary>
        /// サービス名
        /// </summary>
        private string m_serviceName = "_ypa-scp";

        /// <summary>
        /// メーカー名
        /// </summary>
        private string m_makerName = "";

        /// <summary>
        /// モデル名
        /// </summary>
        private string m_modelName = "";

        /// <summary>
        /// ホスト名
        /// </summary>
        private string m_hostName = "";

        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        public YSDPPacket()
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="ipAddress">IPアドレス</param>
        public YSDPPacket(IPAddress ipAddress)
        {
            m_ipAddress = ipAddress;
        }

        /// <summary>
        /// レスポンスかどうか
        /// </summary>
        /// <returns>true:レスポンス false:レスポンスでない</returns>
        public bool IsResponse()
        {
            if (m_messageType != MessageType.Response)
                return false;
            return true;
        }

        /// <summary>
        /// 接続可能なセッションがないかどうか
        /// </summary>
        /// <returns>true:接続可能なセッションがない false:接続可能なセッションがある</returns>
        public bool IsSessionEmpty()
        {
            if (m_ysdpStatus != YSDPStatus.SessionEmpty)
                return false;
            return true;
        }

        /// <summary>
        /// IPアドレス取得
        /// </summary>
        /// <returns>IPアドレス</returns>
        public string GetIPAddress()
        {
            // Returns an empty string rather than null when no address was given or decoded.
            if (m_ipAddress == null)
                return "";
            return m_ipAddress.ToString();
        }

        /// <summary>
        /// MACアドレス取得
        /// </summary>
        /// <returns>MACアドレス</returns>
        public string GetMacAddress()
        {
            // Formats the first six bytes as colon-separated two-digit uppercase hex, e.g.
            // 0A,0B,0C,0D,0E,0F gives "0A:0B:0C:0D:0E:0F"; it needs the MAC field to have been
            // filled by FromData.
            return string.Format ("{0,0:X2}:{1,0:X2}:{2,0:X2}:{3,0:X2}:{4,0:X2}:{5,0:X2}",
                m_macAddress[0],
                m_macAddress[1],
                m_macAddress[2],
                m_macAddress[3],
                m_macAddress[4],
                m_macAddress[5]);
        }

        /// <summary>
        /// サービス名取得
        /// </summary>
        /// <returns>サービス名</returns>
        public string GetServiceName()
        {
            return m_serviceName;
        }

        /// <summary>
        /// メーカー名取得
        /// </summary>
        /// <returns>メーカー名</returns>
        public string GetMakerName()
        {
            return m_makerName;
        }

        /// <summary>
        /// モデル名取得
        /// </summary>
        /// <returns>モデル名</returns>
        public string GetModelName()
        {
            return m_modelName;
        }

        /// <summary>
        /// ホスト名取得
        /// </summary>
        /// <returns>ホスト名</returns>
        public string GetHostName()
        {
            return m_hostName;
        }

        /// <summary>
        /// YSDPパケットからクラスデータを取得
        /// </summary>
        /// <param name="bytes">YSDPパケットデータ</param>
        /// <returns>
        /// true :成功
        /// false:失敗
        /// </returns>
        public bool FromData(Byte[] bytes)
        {
            // This is the expected value of the length field: the byte count after the 4-byte tag
            // and the 2-byte length itself, so a 41-byte packet must carry 35.
            int length = bytes.Length - 6;

            //パケットを取得できない
            if (bytes.Length < 4)
                return false;

            //ヘッダーが違う
            if (bytes[0] != 'Y' || bytes[1] != 'S' || bytes[2] != 'D' || bytes[3] != 'P')
                return false;

            //パケットが欠けている
            if (bytes.Length < 6)
                return false;

            //Length
            if ((bytes[4] * 256 + bytes[5]) != length)
                return false;

            //Service Nameの長さまでが欠けている
            if (bytes.Length < 31)
                return false;

            //TMS, RSV, Operation Code
            if ((bytes[6] & 0x80) == 0x80)
                m_messageType = MessageType.Response;
            // Only the low four bits are compared, so 0x81 marks a response with no free session,
            // while 0x82 marks a response with normal status.
            if ((bytes[6] & 0x0f) == 0x01)
                m_ysdpStatus = YSDPStatus.SessionEmpty;

            //Device Address
            switch (bytes[7])
            {
                // The 31-byte minimum checked above lets both the 4-byte copy and the 16-byte copy
                // from offset 8 pass Copy's bounds check.
                case 0x04:
                    m_ipAddress = new IPAddress(Copy(bytes, 8, 4));
                    break;
                case 0x06:
                    m_ipAddress = new IPAddress(Copy(bytes, 8, 16));
                    break;
                // Any other address type leaves the current address unchanged.
                default:
                    break;
            }

            //Physical Address
            m_macAddress = Copy(bytes, 24, 6);

            //Service NameとSDP Entry Countが欠けている
            int iNextIndex = 31 + bytes[30];
            // Byte 30 is the service name length. With the default 8-byte name, the name spans
            // bytes 31 to 38 and the entry count sits at 39 and 40, so at least 41 bytes are
            // needed.
            if (iNextIndex + 2 > bytes.Length)
                return false;

            UTF8Encoding encoding = new UTF8Encoding();
            // The name is decoded only after the bounds check, so a name length running past the
            // array makes the method return false instead of reading out of range.
            m_serviceName = encoding.GetString(bytes, 31, bytes[30]);

            //SDP Entry Count
            if ((bytes[iNextIndex] * 256 + bytes[iNextIndex + 1]) != 0)
            {
                // A nonzero count means three length-prefixed strings follow; only zero versus
                // nonzero matters here, not the count's actual value.
                iNextIndex += 2;
                //Maker Name
                if (iNextIndex >= bytes.Length)
                    return false;
                byte byLength = bytes[iNextIndex];
                // Each name is read only if its length byte and its whole text lie inside the
                // array. A missing or short name makes the method return false, though names
                // decoded before it stay set.
                if (iNextIndex + 1 + byLength > bytes.Length)
                    return false;
                m_makerName = encoding.GetString(bytes, iNextIndex + 1, byLength);

                // Steps past the length byte and the text to the next prefix, e.g. from 41 with a
                // 5-byte maker name to 47.
                iNextIndex = iNextIndex + 1 + byLength;
                //Model Name
                if (iNextIndex >= bytes.Length)
                    return false;
                byLength = bytes[iNextIndex];
                if (iNextIndex + 1 + byLength > bytes.Length)
                    return false;
                m_modelName = encoding.GetString(bytes, iNextIndex + 1, byLength);

                iNextIndex = iNextIndex + 1 + byLength;
                //Host Name
                if (iNextIndex >= bytes.Length)
                    return false;
                byLength = bytes[iNextIndex];
                if (iNextIndex + 1 + byLength > bytes.Length)
                    return false;
                m_hostName = encoding.GetString(bytes, iNextIndex + 1, byLength);
            }

            // Reaching here with a zero count leaves the maker, model and host names at their
            // previous values.
            return true;
        }


        /// <summary>
        /// 指定された配列から指定位置、指定長のデータをコピー
        /// </summary>
        /// <param name="bytes">配列</param>
        /// <param name="start">開始位置</param>
        /// <param name="length">取得長</param>
        /// <returns>指定のデータ</returns>
        private byte [] Copy(byte [] bytes, int start, int length)
        {
            // Returns null unless the array holds at least one byte beyond start + length; e.g.
            // with 31 bytes, start 24 and length 6 succeeds because 31 > 30.
            if (bytes.Length <= start)
                return null;
            if (bytes.Length <= (start + length))
                return null;

            // Copies into a new array, so the result does not share storage with the packet
            // buffer.
            byte[] copy = new byte[length];

            for (int i = 0; i < length; ++i)
                copy[i] = bytes[i + start];

            return copy;
        }

        /// <summary>
        /// パケットデータに変更
        /// </summary>
        /// <returns>パケットデータ</returns>
        public byte [] ToData()
        {
            // Builds the packet as a list because its size depends on the name lengths. The length
            // and entry-count fields are first written as zero placeholders and filled in once the
            // bytes after them are known.
            List<byte> data = new List<byte>();

            //Header
            data.Add((byte)'Y');
            data.Add((byte)'S');
            data.Add((byte)'D');
            data.Add((byte)'P');
            
            //Length
            data.Add(0x00);
            data.Add(0x00);

            //TMS, RSV, Operation Code
            byte tmsData = 0;
            // Mirrors FromData: bit 0x80 marks a response, and 0x01 in the low bits marks no free
            // session.
            if (m_messageType == MessageType.Response)
                tmsData |= 0x80;
            if (m_ysdpStatus == YSDPStatus.SessionEmpty)
                tmsData |= 0x01;
            data.Add(tmsData);

            //ADDRESS TYPE
            //0x00: Unknown
            //0x04 : IPV4
            //0x06 : IPV6
            byte addressType = (byte)(m_ipAddress == null ? 0x00 :
                m_ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 0x04 :
                m_ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 0x06 : 0x00);
            // Writes type 0x00 when no address is set or its family is neither IPv4 nor IPv6.
            data.Add(addressType);
            
            //IP Address
            //16バイトでIP情報を格納する。
            byte[] ipAddress = m_ipAddress != null ? m_ipAddress.GetAddressBytes() : new byte[0];
            // The address slot is always 16 bytes: an IPv4 address fills the first 4 and the rest
            // are zero, which matches where FromData reads it.
            for (int i = 0; i < 16; ++i)
            {
                if (i < ipAddress.Length)
                    data.Add(ipAddress[i]);
                else
                    data.Add(0x00);
            }

            //MAC Address
            if (m_macAddress != null && m_macAddress.Length == 6)
                data.AddRange(m_macAddress);
            else
            {
                // A missing MAC, or one not exactly 6 bytes long, is sent as six zero bytes so
                // that later offsets stay fixed.
                byte[] macAddress = new byte[6];
                data.AddRange(macAddress);
            }

            //Service Name
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] serviceNameData = encoding.GetBytes(m_serviceName);
            // The one-byte prefix holds the UTF-8 byte count, not the character count.
            data.Add((byte)serviceNameData.Length);
            data.AddRange(serviceNameData);

            // Remembers where the 2-byte entry count goes so it can be overwritten after the names
            // are appended.
            int iConfigIndex = data.Count();
            data.Add(0x00);
            data.Add(0x00);

            // The three names are sent only when all are non-empty; otherwise the count stays zero
            // and the packet ends after it, which FromData reads as no names.
            if(m_makerName != "" && m_modelName != "" && m_hostName != "")
            {
                
                byte[] makerNameData = encoding.GetBytes(m_makerName);
                data.Add((byte)makerNameData.Length);
                data.AddRange(makerNameData);

                byte[] modelNameData = encoding.GetBytes(m_modelName);
                data.Add((byte)modelNameData.Length);
                data.AddRange(modelNameData);

                byte[] hostNameData = encoding.GetBytes(m_hostName);
                data.Add((byte)hostNameData.Length);
                data.AddRange(hostNameData);

                // The count holds the byte size of the entries: the three texts plus their three
                // length bytes. For example, names of 5, 4 and 6 bytes give 18, written big-endian
                // as 0x00, 0x12.
                int iParamLength = makerNameData.Length + modelNameData.Length + hostNameData.Length + 3;
                data[iConfigIndex] = (byte)(iParamLength / 256);
                data[iConfigIndex + 1] = (byte)(iParamLength % 256);
            }

            // パケットデータ長の書き込み
            int iLength = data.Count() - 6;
            // Writes the big-endian length of everything after the first 6 bytes. For example, a
            // 41-byte packet with the default service name and no names gives 35, stored as 0x00
            // and 0x23.
            data[4] = (byte)(iLength / 256);
            data[5] = (byte)(iLength % 256);

            return data.ToArray();
        }
    }
}
