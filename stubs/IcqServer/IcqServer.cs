// STAND-IN: not ICQ's servers. A small OSCAR login + BOS server on loopback, enough for ICQChat Manager:
// it checks the bot's UIN/password, relays messages between the bot and users typed at its console,
// and prints the status, x-status and authorization replies that the bot sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Account
    {
        public string Password;
        public bool Auth;
        public bool WebAware;
    }

    public class IcqServer
    {
        /// <summary>More logins of one UIN than this within RatePeriod are refused with error 0x0018.</summary>
        public int RateLimit = 5;
        public TimeSpan RatePeriod = TimeSpan.FromSeconds(30);
        public Action<string> Print = Console.WriteLine;

        private static readonly byte[] Roast = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };
        private readonly Dictionary<string, Account> accounts;
        private readonly Dictionary<string, List<DateTime>> logins = new Dictionary<string, List<DateTime>>();
        private readonly Dictionary<string, string> cookies = new Dictionary<string, string>();
        private readonly TcpListener listener;
        private readonly object sync = new object();
        private Session bot;

        private class Session
        {
            public string Uin;
            public TcpClient Client;
            public ushort Sequence;

            public void Flap(byte channel, byte[] data)
            {
                lock (this)
                {
                    byte[] frame = new byte[6 + data.Length];
                    frame[0] = 0x2A;
                    frame[1] = channel;
                    Put16(frame, 2, ++Sequence);
                    Put16(frame, 4, data.Length);
                    data.CopyTo(frame, 6);
                    Client.GetStream().Write(frame, 0, frame.Length);
                }
            }

            public void Snac(int family, int subtype, byte[] data)
            {
                byte[] snac = new byte[10 + data.Length];
                Put16(snac, 0, family);
                Put16(snac, 2, subtype);
                data.CopyTo(snac, 10);
                Flap(2, snac);
            }
        }

        public IcqServer(int port, Dictionary<string, Account> accounts)
        {
            this.accounts = accounts;
            // Binds to the loopback address only, so unlike ICQ's servers it accepts connections
            // solely from the same machine.
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            Command("drop");
        }

        /// <summary>A console line: "&lt;uin&gt; &lt;text&gt;", "auth &lt;uin&gt; [text]", "add &lt;uin&gt;" or "drop".</summary>
        public void Command(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            Session session = bot;
            if (parts[0] == "drop")
            {
                if (session != null) session.Client.Close();
                return;
            }
            if (session == null)
            {
                Print("бот не в сети");
                return;
            }
            if (parts[0] == "auth" || parts[0] == "add")
            {
                string[] args = (parts.Length > 1 ? parts[1] : "").Split(new[] { ' ' }, 2);
                List<byte> data = new List<byte>(ScreenName(args[0]));
                if (parts[0] == "auth")
                {
                    byte[] reason = Encoding.UTF8.GetBytes(args.Length > 1 ? args[1] : "");
                    data.AddRange(Bytes16(reason.Length));
                    data.AddRange(reason);
                    data.AddRange(Bytes16(0));
                }
                session.Snac(0x13, parts[0] == "auth" ? 0x19 : 0x1C, data.ToArray());
                return;
            }
            if (parts.Length < 2 || !parts[0].All(char.IsDigit))
            {
                Print("команды: <uin> <текст> | auth <uin> [текст] | add <uin> | drop");
                return;
            }
            byte[] text = Encoding.BigEndianUnicode.GetBytes(parts[1]);
            List<byte> fragments = new List<byte> { 0x05, 0x01, 0x00, 0x01, 0x01, 0x01, 0x01 };
            fragments.AddRange(Bytes16(text.Length + 4));
            fragments.AddRange(new byte[] { 0x00, 0x02, 0x00, 0x00 });
            fragments.AddRange(text);
            List<byte> message = new List<byte>(new byte[8]);
            message.AddRange(Bytes16(1));
            message.AddRange(ScreenName(parts[0]));
            message.AddRange(Bytes16(0));
            message.AddRange(Bytes16(0));
            message.AddRange(Tlv(2, fragments.ToArray()));
            session.Snac(0x04, 0x07, message.ToArray());
        }

        private void Serve(TcpClient client)
        {
            Session session = new Session { Client = client };
            try
            {
                session.Flap(1, new byte[] { 0, 0, 0, 1 });
                byte channel;
                Dictionary<int, byte[]> hello = Tlvs(ReadFlap(client, out channel), 4);
                if (hello.ContainsKey(6)) Bos(session, hello[6]);
                else Login(session, hello);
            }
            catch (Exception) { }
            finally
            {
                lock (sync) if (bot == session) bot = null;
                if (session.Uin != null) Print(session.Uin + " не в сети");
                client.Close();
            }
        }

        private void Login(Session session, Dictionary<int, byte[]> hello)
        {
            string uin = Encoding.ASCII.GetString(hello[1]);
            byte[] password = hello.ContainsKey(2) ? hello[2] : new byte[0];
            for (int i = 0; i < password.Length; i++) password[i] ^= Roast[i % Roast.Length];
            List<byte> reply = new List<byte>(Tlv(1, hello[1]));
            int error = 0;
            lock (sync)
            {
                Account account;
                List<DateTime> times;
                if (!logins.TryGetValue(uin, out times)) logins[uin] = times = new List<DateTime>();
                times.RemoveAll(t => DateTime.Now - t > RatePeriod);
                times.Add(DateTime.Now);
                // The password is checked only against the in-memory accounts given to the
                // constructor, not against any real ICQ account.
                if (!accounts.TryGetValue(uin, out account) || account.Password != Encoding.ASCII.GetString(password)) error = 0x0005;
                else if (times.Count > RateLimit) error = 0x0018;
                else
                {
                    string cookie = Guid.NewGuid().ToString("N");
                    cookies[cookie] = uin;
                    IPEndPoint local = (IPEndPoint)session.Client.Client.LocalEndPoint;
                    // The login reply names this same listener as the BOS address, so the client's
                    // second connection comes back here rather than to a separate server.
                    reply.AddRange(Tlv(5, Encoding.ASCII.GetBytes(local.Address + ":" + local.Port)));
                    reply.AddRange(Tlv(6, Encoding.ASCII.GetBytes(cookie)));
                }
            }
            if (error != 0)
            {
                reply.AddRange(Tlv(8, Bytes16(error)));
                Print("вход " + uin + " отклонён, код 0x" + error.ToString("X4"));
            }
            session.Flap(4, reply.ToArray());
        }

        private void Bos(Session session, byte[] cookie)
        {
            lock (sync)
            {
                if (!cookies.TryGetValue(Encoding.ASCII.GetString(cookie), out session.Uin)) return;
                cookies.Remove(Encoding.ASCII.GetString(cookie));
                if (bot != null) bot.Client.Close();
                bot = session;
            }
            // Advertises only families 1, 4, 0x13 and 0x15, far fewer than a real BOS server
            // offers.
            session.Snac(0x01, 0x03, new byte[] { 0, 1, 0, 4, 0, 0x13, 0, 0x15 });
            while (true)
            {
                byte channel;
                byte[] data = ReadFlap(session.Client, out channel);
                if (channel == 4) return;
                if (channel == 2) Snac(session, data);
            }
        }

        /// <summary>
        /// Only the family and subtype pairs tested below are acted on. Every other SNAC, such as a
        /// rate request, is dropped without the reply a real server would send.
        /// </summary>
        private void Snac(Session session, byte[] data)
        {
            int family = Get16(data, 0), subtype = Get16(data, 2);
            if (family == 0x01 && subtype == 0x02) Print(session.Uin + " в сети");
            else if (family == 0x01 && subtype == 0x1E)
            {
                Dictionary<int, byte[]> tlvs = Tlvs(data, 10);
                if (tlvs.ContainsKey(6)) Print("статус " + session.Uin + ": 0x" + Get16(tlvs[6], 2).ToString("X4"));
                if (tlvs.ContainsKey(0x1D))
                {
                    byte[] items = tlvs[0x1D];
                    string text = "", mood = "";
                    for (int i = 0; i + 4 <= items.Length; i += 4 + items[i + 3])
                    {
                        if (Get16(items, i) == 0x0002) text = Encoding.UTF8.GetString(items, i + 6, Get16(items, i + 4));
                        if (Get16(items, i) == 0x000E) mood = Encoding.ASCII.GetString(items, i + 4, items[i + 3]);
                    }
                    Print("доп. статус " + session.Uin + ": " + (mood == "" ? "0" : mood.Replace("icqmood", "")) + " «" + text + "»");
                }
            }
            else if (family == 0x04 && subtype == 0x06)
            {
                int pos = 20;
                string to = Encoding.ASCII.GetString(data, pos + 1, data[pos]);
                byte[] fragments = Tlvs(data, pos + 1 + data[pos])[2];
                for (int f = 0; f < fragments.Length; f += 4 + Get16(fragments, f + 2))
                {
                    if (fragments[f] != 1) continue;
                    Encoding encoding = Get16(fragments, f + 4) == 2 ? Encoding.BigEndianUnicode : Encoding.UTF8;
                    Print("-> " + to + ": " + encoding.GetString(fragments, f + 8, Get16(fragments, f + 2) - 4));
                }
            }
            else if (family == 0x13 && subtype == 0x1A)
            {
                int pos = 10 + 1 + data[10];
                Print("ответ на авторизацию " + Encoding.ASCII.GetString(data, 11, data[10]) + ": " + (data[pos] == 1 ? "разрешено" : "отказано") +
                    " «" + Encoding.UTF8.GetString(data, pos + 3, Get16(data, pos + 1)) + "»");
            }
            else if (family == 0x13 && subtype == 0x14)
                Print("авторизация выдана " + Encoding.ASCII.GetString(data, 11, data[10]));
            else if (family == 0x15 && subtype == 0x02)
            {
                Account account = accounts[session.Uin];
                List<byte> meta = new List<byte> { 13, 0 };
                meta.AddRange(BitConverter.GetBytes(Convert.ToUInt32(session.Uin)));
                meta.AddRange(new byte[] { 0xDA, 0x07, 0x02, 0x00, 0xC8, 0x00, 0x0A, (byte)(account.Auth ? 1 : 0), (byte)(account.WebAware ? 1 : 0) });
                // Every 0x15/0x02 request gets this one fixed reply, whatever it asked. Only the
                // UIN and the account's Auth and WebAware flags are filled in, unlike a real
                // server, which answers according to the request.
                session.Snac(0x15, 0x03, Tlv(1, meta.ToArray()));
            }
        }

        private static byte[] ReadFlap(TcpClient client, out byte channel)
        {
            byte[] header = Read(client.GetStream(), 6);
            channel = header[1];
            return Read(client.GetStream(), Get16(header, 4));
        }

        private static byte[] Read(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(data, read, count - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return data;
        }

        private static Dictionary<int, byte[]> Tlvs(byte[] data, int start)
        {
            Dictionary<int, byte[]> tlvs = new Dictionary<int, byte[]>();
            for (int pos = start; pos + 4 <= data.Length; pos += 4 + Get16(data, pos + 2))
                tlvs[Get16(data, pos)] = data.Skip(pos + 4).Take(Get16(data, pos + 2)).ToArray();
            return tlvs;
        }

        private static byte[] Tlv(int type, byte[] value)
        {
            return Bytes16(type).Concat(Bytes16(value.Length)).Concat(value).ToArray();
        }

        private static byte[] ScreenName(string uin)
        {
            return new[] { (byte)uin.Length }.Concat(Encoding.ASCII.GetBytes(uin)).ToArray();
        }

        private static byte[] Bytes16(int value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        private static int Get16(byte[] data, int pos)
        {
            return (data[pos] << 8) | data[pos + 1];
        }

        private static void Put16(byte[] data, int pos, int value)
        {
            data[pos] = (byte)(value >> 8);
            data[pos + 1] = (byte)value;
        }
    }
}
