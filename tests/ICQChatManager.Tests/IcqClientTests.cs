/*
 * These tests run the ICQ client against an IcqServer that holds one account, 100100. Client
 * events and server printouts are each collected into a list under a lock, and the tests wait for
 * the expected entries. Each test gets a fresh instance from xUnit, so the server and the client
 * are new every time.
 */
using System.Collections.Generic;
using ICQLibrary_NET;
using Interface;
using Stubs;
using Xunit;

namespace ICQChatManager.Tests
{
    /// <summary>The OSCAR client against the stand-in server.</summary>
    public class IcqClientTests
    {
        /// <summary>
        /// Filled from client event handlers and read by WaitEvent, so every access is taken under
        /// a lock.
        /// </summary>
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// Filled through server.Print and read by WaitPrinted under the same lock.
        /// </summary>
        private readonly List<string> printed = new List<string>();
        private readonly IcqServer server;
        private readonly ICQ icq;

        public IcqClientTests()
        {
            // Auth true and WebAware false are the flags that come back to the client as "meta
            // True False" after login.
            server = new IcqServer(0, new Dictionary<string, Account> { { "100100", new Account { Password = "secret", Auth = true, WebAware = false } } });
            server.Print = line => { lock (printed) printed.Add(line); };
            server.Start();
            // The client connects to the port the server reports after Start.
            icq = new ICQ { Server = "127.0.0.1", Port = server.Port, UIN = 100100, Password = "secret" };
            icq.onConnect += () => Event("connect");
            icq.onError += message => Event("error " + message);
            icq.onMessage += (uin, message) => Event("message " + uin + " " + message);
            icq.onAuthRequest += uin => Event("auth " + uin);
            icq.onYouAdded += uin => Event("added " + uin);
            icq.onMetaGeneralRequest += (auth, webaware) => Event("meta " + auth + " " + webaware);
        }

        private void Event(string text)
        {
            lock (events) events.Add(text);
        }

        /// <summary>
        /// Polls until an event with exactly this text has been recorded.
        /// </summary>
        private void WaitEvent(string text)
        {
            ChatHost.WaitFor(() => { lock (events) return events.Contains(text); });
        }

        private void WaitPrinted(string text)
        {
            ChatHost.WaitFor(() => { lock (printed) return printed.Contains(text); });
        }

        [Fact]
        public void LogsInAndExchangesCyrillicMessages()
        {
            icq.connect(ICQ.ICQXStatus.none, "", ICQStatus.online);
            WaitEvent("connect");
            Assert.True(icq.KeepAlive);
            WaitEvent("meta True False");

            // Cyrillic text, including Ё, has to survive the trip in both directions.
            server.Command("222333 Привет, бот! Ёжик");
            WaitEvent("message 222333 Привет, бот! Ёжик");
            icq.SendMessage("222333", "Здравствуй, Ёжик");
            WaitPrinted("-> 222333: Здравствуй, Ёжик");

            // DisConnect clears KeepAlive, and the server reports the account offline.
            icq.DisConnect();
            Assert.False(icq.KeepAlive);
            WaitPrinted("100100 не в сети");

            // a TLV cut short by the end of its packet holds only the bytes that came
            TLV cut = new TLV(new byte[] { 0, 1, 0, 5, 0xAA, 0xBB }, 0);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, cut.Data);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            // A wrong password ends in an error event, and KeepAlive stays false.
            icq.Password = "не тот";
            icq.connect(ICQ.ICQXStatus.none, "", ICQStatus.online);
            WaitEvent("error Неверный логин или пароль");
            Assert.False(icq.KeepAlive);
        }

        [Fact]
        public void TooManyLoginsAreRefused()
        {
            // With a limit of 1, the second login in a row is refused.
            server.RateLimit = 1;
            icq.connect(ICQ.ICQXStatus.none, "", ICQStatus.online);
            WaitEvent("connect");
            icq.DisConnect();
            icq.connect(ICQ.ICQXStatus.none, "", ICQStatus.online);
            WaitEvent("error Превышен лимит подключений");
            Assert.False(icq.KeepAlive);
        }

        [Fact]
        public void DroppedConnectionIsReported()
        {
            icq.connect(ICQ.ICQXStatus.none, "", ICQStatus.online);
            WaitEvent("connect");
            server.Command("drop");
            WaitEvent("error Соединение разорвано");
            Assert.False(icq.KeepAlive);
        }

        [Fact]
        public void StatusExtraStatusAndAuthorizationReachTheServer()
        {
            // The status and extra status given to connect are sent at login. Later calls replace
            // them, so away sends 0x0001 and none sends code 0 with empty text.
            icq.connect(ICQ.ICQXStatus.coffe, "Кофе", ICQStatus.dnd);
            WaitEvent("connect");
            WaitPrinted("статус 100100: 0x0013");
            WaitPrinted("доп. статус 100100: 11 «Кофе»");

            icq.SetStatus(ICQStatus.away);
            WaitPrinted("статус 100100: 0x0001");
            icq.SetXStatus(ICQ.ICQXStatus.none, "");
            WaitPrinted("доп. статус 100100: 0 «»");

            server.Command("auth 555 Добавь меня");
            WaitEvent("auth 555");
            // AuthReply with true and a text gives a grant with a message, while AuthGrant sends
            // the grant alone.
            icq.AuthReply("555", "Добро пожаловать", true);
            WaitPrinted("ответ на авторизацию 555: разрешено «Добро пожаловать»");
            icq.AuthGrant("555");
            WaitPrinted("авторизация выдана 555");
            server.Command("add 555");
            WaitEvent("added 555");
            icq.DisConnect();
        }
    }
}
