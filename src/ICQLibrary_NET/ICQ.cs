using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Interface;

namespace ICQLibrary_NET {

    /// <summary>
    /// Клиент ICQ (OSCAR): FLAP-кадры, SNAC, TLV
    /// </summary>
    public class ICQ {

        public enum ICQXStatus {
            none, angry, taking_a_pill, sick, sleeping, surebroak, smoking, i_dr, eating, watching_tv,
            meeting, coffe, listen_to_the_music, business_lunch, shave, shit, having_fun, on_the_phone, gaming, studying,
            shopping, feeling_good, feeling_sad, beerrr, thinking, fishing, typing, cooking, beer, writing,
            flirting, smiling, rofl, love, sex, question,
        }

        public delegate void onConnectEventHandler();
        public delegate void onDisconnectEventHandler();
        public delegate void onErrorEventHandler(string message);
        public delegate void onMessageEventHandler(string uin, string message);
        public delegate void onYouAddedEventHandler(string uin);
        public delegate void onAuthRequestEventHandler(string uin);
        public delegate void onMetaGeneralRequestEventHandler(bool auth, bool webaware);

        public event onConnectEventHandler onConnect;
        public event onDisconnectEventHandler onDisconnect;
        public event onErrorEventHandler onError;
        public event onMessageEventHandler onMessage;
        public event onYouAddedEventHandler onYouAdded;
        public event onAuthRequestEventHandler onAuthRequest;
        public event onMetaGeneralRequestEventHandler onMetaGeneralRequest;

        public string Server = "login.icq.com";
        public int Port = 5190;
        public long UIN;
        public string Password = "";

        /// <summary>
        /// true только пока клиент в сети
        /// </summary>
        public bool KeepAlive {
            get { return keepAlive; }
        }

        // Коды статусов в порядке Interface.ICQStatus
        private static readonly UInt16[] StatusCodes = { 0x0020, 0x3000, 0x4000, 0x5000, 0x6000, 0x2001, 0x0001, 0x0005, 0x0011, 0x0013, 0x0000, 0x0100, 0x0100 };
        private static readonly byte[] Roast = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };

        private volatile bool keepAlive;
        private volatile bool closing;
        private TcpClient client;
        private NetworkStream stream;
        private UInt16 sequence;
        private UInt32 requestId;
        private readonly object sendLock = new object();
        private ICQStatus status;
        private ICQXStatus xstatus;
        private string xstatustext = "";

        public static UInt16 BytesToUint16(byte[] data, UInt16 start) {
            return (UInt16)((data[start] << 8) | data[start + 1]);
        }

        public static byte[] Uint16toBytes(UInt16 value) {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        public static byte[] Uint32toBytes(UInt32 value) {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public void connect(ICQXStatus xstatus, string xstatustext, ICQStatus status) {
            this.xstatus = xstatus;
            this.xstatustext = xstatustext ?? "";
            this.status = status;
            closing = false;
            new Thread(Session) { Name = "ICQ Session", IsBackground = true }.Start();
        }

        public void DisConnect() {
            closing = true;
            keepAlive = false;
            try {
                lock (sendLock) WriteFlap(stream, 4, new byte[0]);
                client.Close();
            }
            catch (Exception) {}
        }

        public void SendMessage(string uin, string text) {
            byte[] body = Encoding.BigEndianUnicode.GetBytes(text);
            List<byte> fragments = new List<byte> { 0x05, 0x01, 0x00, 0x01, 0x01, 0x01, 0x01 };
            fragments.AddRange(Uint16toBytes((UInt16)(body.Length + 4)));
            fragments.AddRange(new byte[] { 0x00, 0x02, 0x00, 0x00 });
            fragments.AddRange(body);
            List<byte> data = new List<byte>();
            byte[] cookie = new byte[8];
            new Random().NextBytes(cookie);
            data.AddRange(cookie);
            data.AddRange(Uint16toBytes(1));
            data.AddRange(ScreenName(uin));
            data.AddRange(Tlv(2, fragments.ToArray()));
            data.AddRange(Tlv(6, new byte[0]));
            SendSnac(0x04, 0x06, data.ToArray());
        }

        public void SetStatus(ICQStatus status) {
            this.status = status;
            if (keepAlive) SendSnac(0x01, 0x1E, Tlv(6, Uint32toBytes(StatusCodes[(int)status])));
        }

        public void SetXStatus(ICQXStatus xstatus, string text) {
            this.xstatus = xstatus;
            xstatustext = text ?? "";
            if (keepAlive) SendSnac(0x01, 0x1E, XStatusTlv());
        }

        public void AuthReply(string uin, string text, bool accept) {
            byte[] reason = Encoding.UTF8.GetBytes(text ?? "");
            List<byte> data = new List<byte>(ScreenName(uin));
            data.Add((byte)(accept ? 1 : 0));
            data.AddRange(Uint16toBytes((UInt16)reason.Length));
            data.AddRange(reason);
            SendSnac(0x13, 0x1A, data.ToArray());
        }

        public void AuthGrant(string uin) {
            List<byte> data = new List<byte>(ScreenName(uin));
            data.AddRange(new byte[] { 0, 0, 0, 0 });
            SendSnac(0x13, 0x14, data.ToArray());
        }

        private void Session() {
            TcpClient bosClient = null;
            try {
                string bos;
                byte[] cookie;
                using (TcpClient login = new TcpClient(Server, Port)) {
                    NetworkStream s = login.GetStream();
                    ReadFlap(s);
                    List<byte> hello = new List<byte>(Uint32toBytes(1));
                    hello.AddRange(Tlv(1, Encoding.ASCII.GetBytes(Convert.ToString(UIN))));
                    hello.AddRange(Tlv(2, RoastPassword(Password)));
                    hello.AddRange(Tlv(3, Encoding.ASCII.GetBytes("ICQChat Manager")));
                    WriteFlap(s, 1, hello.ToArray());
                    Dictionary<UInt16, byte[]> reply = ParseTlvs(ReadFlap(s), 0);
                    if (reply.ContainsKey(8)) {
                        UInt16 code = BytesToUint16(reply[8], 0);
                        if (code == 0x0005) throw new IOException("Неверный логин или пароль");
                        if (code == 0x0018) throw new IOException("Превышен лимит подключений");
                        throw new IOException("Сервер отказал во входе, код " + code);
                    }
                    bos = Encoding.ASCII.GetString(reply[5]);
                    cookie = reply[6];
                }
                string[] address = bos.Split(':');
                client = bosClient = new TcpClient(address[0], address.Length > 1 ? Convert.ToInt32(address[1]) : Port);
                stream = client.GetStream();
                ReadFlap(stream);
                List<byte> signon = new List<byte>(Uint32toBytes(1));
                signon.AddRange(Tlv(6, cookie));
                lock (sendLock) WriteFlap(stream, 1, signon.ToArray());
                ReadFlap(stream);
                List<byte> online = new List<byte>(Tlv(6, Uint32toBytes(StatusCodes[(int)status])));
                online.AddRange(XStatusTlv());
                SendSnac(0x01, 0x1E, online.ToArray());
                List<byte> ready = new List<byte>();
                foreach (UInt16 family in new UInt16[] { 0x01, 0x04, 0x13, 0x15 }) {
                    ready.AddRange(Uint16toBytes(family));
                    ready.AddRange(Uint16toBytes(1));
                    ready.AddRange(Uint32toBytes(0x0110164F));
                }
                SendSnac(0x01, 0x02, ready.ToArray());
                keepAlive = true;
                if (onConnect != null) onConnect();
                List<byte> meta = new List<byte> { 14, 0 };
                meta.AddRange(BitConverter.GetBytes((UInt32)UIN));
                meta.AddRange(new byte[] { 0xD0, 0x07, 0x02, 0x00, 0xB2, 0x04 });
                meta.AddRange(BitConverter.GetBytes((UInt32)UIN));
                SendSnac(0x15, 0x02, Tlv(1, meta.ToArray()));
                while (true) {
                    byte channel;
                    byte[] data = ReadFlap(stream, out channel);
                    if (channel == 4) {
                        keepAlive = false;
                        client.Close();
                        if (onDisconnect != null) onDisconnect();
                        return;
                    }
                    if (channel == 2) Snac(data);
                }
            }
            catch (Exception ex) {
                bool online = keepAlive;
                keepAlive = false;
                if (bosClient != null) bosClient.Close();
                if (closing) return;
                if (onError != null) onError(online || ex is EndOfStreamException ? "Соединение разорвано" : ex.Message);
            }
        }

        private void Snac(byte[] data) {
            UInt16 family = BytesToUint16(data, 0);
            UInt16 subtype = BytesToUint16(data, 2);
            int pos = 10;
            if (family == 0x04 && subtype == 0x07) {
                pos += 10;
                string uin = Encoding.ASCII.GetString(data, pos + 1, data[pos]);
                pos += 1 + data[pos] + 2;
                int count = BytesToUint16(data, (UInt16)pos);
                pos += 2;
                for (int i = 0; i < count; i++) pos += 4 + BytesToUint16(data, (UInt16)(pos + 2));
                Dictionary<UInt16, byte[]> tlvs = ParseTlvs(data, pos);
                if (!tlvs.ContainsKey(2)) return;
                byte[] block = tlvs[2];
                for (int f = 0; f < block.Length; f += 4 + BytesToUint16(block, (UInt16)(f + 2))) {
                    if (block[f] != 1 || block[f + 1] != 1) continue;
                    int length = BytesToUint16(block, (UInt16)(f + 2)) - 4;
                    Encoding encoding = BytesToUint16(block, (UInt16)(f + 4)) == 2 ? Encoding.BigEndianUnicode : Encoding.UTF8;
                    if (onMessage != null) onMessage(uin, encoding.GetString(block, f + 8, length));
                }
            }
            else if (family == 0x13 && (subtype == 0x19 || subtype == 0x1C)) {
                string uin = Encoding.ASCII.GetString(data, pos + 1, data[pos]);
                if (subtype == 0x19 && onAuthRequest != null) onAuthRequest(uin);
                if (subtype == 0x1C && onYouAdded != null) onYouAdded(uin);
            }
            else if (family == 0x15 && subtype == 0x03) {
                // TLV(1): длина, UIN, тип 0x07DA, номер, подтип 0x00C8, успех, авторизация (1 — нужна), webaware
                byte[] meta = new TLV(data, (UInt16)pos).Data;
                if (meta.Length >= 15 && meta[10] == 0xC8 && meta[12] == 0x0A && onMetaGeneralRequest != null)
                    onMetaGeneralRequest(meta[13] == 1, meta[14] == 1);
            }
        }

        private byte[] XStatusTlv() {
            byte[] text = Encoding.UTF8.GetBytes(xstatustext);
            byte[] mood = Encoding.ASCII.GetBytes(xstatus == ICQXStatus.none ? "" : "icqmood" + (int)xstatus);
            List<byte> items = new List<byte>(Uint16toBytes(0x0002));
            items.Add(0x04);
            items.Add((byte)(text.Length + 4));
            items.AddRange(Uint16toBytes((UInt16)text.Length));
            items.AddRange(text);
            items.AddRange(new byte[] { 0, 0, 0, 0x0E, 0 });
            items.Add((byte)mood.Length);
            items.AddRange(mood);
            return Tlv(0x1D, items.ToArray());
        }

        private static byte[] RoastPassword(string password) {
            byte[] data = Encoding.ASCII.GetBytes(password);
            for (int i = 0; i < data.Length; i++) data[i] ^= Roast[i % Roast.Length];
            return data;
        }

        private static byte[] ScreenName(string uin) {
            List<byte> data = new List<byte> { (byte)uin.Length };
            data.AddRange(Encoding.ASCII.GetBytes(uin));
            return data.ToArray();
        }

        private static byte[] Tlv(UInt16 type, byte[] data) {
            TLV tlv = new TLV();
            tlv.CreateFromBlock(type, data);
            return tlv.ToBytes();
        }

        private static Dictionary<UInt16, byte[]> ParseTlvs(byte[] data, int start) {
            Dictionary<UInt16, byte[]> tlvs = new Dictionary<UInt16, byte[]>();
            for (int pos = start; pos + 4 <= data.Length; pos += 4 + BytesToUint16(data, (UInt16)(pos + 2))) {
                TLV tlv = new TLV(data, (UInt16)pos);
                tlvs[tlv.Type] = tlv.Data;
            }
            return tlvs;
        }

        private void SendSnac(UInt16 family, UInt16 subtype, byte[] data) {
            List<byte> snac = new List<byte>(Uint16toBytes(family));
            snac.AddRange(Uint16toBytes(subtype));
            snac.AddRange(Uint16toBytes(0));
            lock (sendLock) {
                snac.AddRange(Uint32toBytes(++requestId));
                snac.AddRange(data);
                try {
                    WriteFlap(stream, 2, snac.ToArray());
                }
                catch (Exception) {
                    // не в сети: о разрыве сообщает поток сессии
                }
            }
        }

        private void WriteFlap(Stream s, byte channel, byte[] data) {
            List<byte> flap = new List<byte> { 0x2A, channel };
            flap.AddRange(Uint16toBytes(++sequence));
            flap.AddRange(Uint16toBytes((UInt16)data.Length));
            flap.AddRange(data);
            s.Write(flap.ToArray(), 0, flap.Count);
        }

        private static byte[] ReadFlap(Stream s) {
            byte channel;
            return ReadFlap(s, out channel);
        }

        private static byte[] ReadFlap(Stream s, out byte channel) {
            byte[] header = ReadExact(s, 6);
            if (header[0] != 0x2A) throw new EndOfStreamException();
            channel = header[1];
            return ReadExact(s, BytesToUint16(header, 4));
        }

        private static byte[] ReadExact(Stream s, int count) {
            byte[] data = new byte[count];
            for (int read = 0; read < count; ) {
                int n = s.Read(data, read, count - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return data;
        }
    }
}
