/*
 * These tests drive MainForm through ChatHost: its menu handlers, the log and message views, the
 * send window, the options form and the tray menu. They check the effect of each action on the
 * window, on the files under host.Dir and on the lines the IcqServer prints. Each test makes its
 * own host, and the settings a test needs are written before Connect.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ICQChat_Manager;
using Xunit;

namespace ICQChatManager.Tests
{
    /// <summary>Connecting, the log, the send window, statuses and authorization, through MainForm.</summary>
    public class ConnectionTests
    {
        [Fact]
        public void ConnectReceiveSendAndDisconnect()
        {
            using (ChatHost host = new ChatHost())
            {
                host.Connect();
                Assert.Contains("[Информация]: Соединение установлено.", host.LogText);
                // The status menu becomes usable only once a connection is up.
                Assert.True(ChatHost.Ui(() => host.Get<ToolStripMenuItem>("статусToolStripMenuItem").Enabled));

                host.Say("222333", "Привет");
                // Incoming messages are listed with a [Получено] tag and the sender's UIN.
                ChatHost.WaitFor(() => host.MessagesText.Contains("[Получено] 222333"));
                host.Reply("222333", "Вы не зарегистрированы");

                MessageSend send = host.Get<MessageSend>("FormSendMessage");
                // The send window is opened through the menu and then filled in and submitted on
                // the UI thread.
                host.Call("отправкаСообщенияToolStripMenuItem_Click");
                ChatHost.Ui(() =>
                {
                    ChatHost.Control<NumericUpDown>(send, "numericUpDown1").Value = 222333;
                    ChatHost.Control<TextBox>(send, "textBox1").Text = "Проверка связи";
                    ChatHost.Control<Button>(send, "button1").PerformClick();
                });
                // The message typed in the window reaches the user and is listed as [Отправлено].
                host.Reply("222333", "Проверка связи");
                ChatHost.WaitFor(() => host.MessagesText.Contains("[Отправлено] 222333"));
                // Messages are also appended to a log file named after today's date in dd.MM.yy
                // format.
                Assert.Contains("Проверка связи", File.ReadAllText(Path.Combine(host.Dir, "logs", "messages", DateTime.Now.ToString("dd.MM.yy") + ".txt")));

                // Disconnecting marks the window title as offline and takes the bot off the
                // server.
                host.Call("отключитьсяToolStripMenuItem_Click");
                Assert.Equal("ICQChat Manager [Не в сети]", ChatHost.Ui(() => host.Form.Text));
                host.WaitPrinted(ChatHost.BotUin + " не в сети");
            }
        }

        [Fact]
        public void DroppedConnectionLogsAndReconnects()
        {
            using (ChatHost host = new ChatHost())
            {
                host.Connect();
                host.ClearPrinted();
                // After the server drops the link, the log records it and the client logs in again
                // by itself, going back online.
                host.Server.Command("drop");
                ChatHost.WaitFor(() => host.LogText.Contains("[Информация]: Соединение разорвано."));
                host.WaitPrinted(ChatHost.BotUin + " в сети");
                ChatHost.WaitFor(() => ChatHost.Ui(() => host.Form.Text) == "ICQChat Manager [В сети]");
            }
        }

        [Fact]
        public void StatusMenuSendsTicksAndSavesTheStatus()
        {
            using (ChatHost host = new ChatHost())
            {
                host.Connect();
                // The "do not disturb" item sends status code 0x0013, the same code that
                // ICQStatus.dnd sends in IcqClientTests. It stores 10 in settings.xml and leaves
                // only this item checked.
                host.Call("неБеспокоитьToolStripMenuItem_Click");
                host.WaitPrinted("статус " + ChatHost.BotUin + ": 0x0013");
                Assert.Contains("<status>10</status>", host.Xml("settings.xml"));
                Assert.True(ChatHost.Ui(() => host.Get<ToolStripMenuItem>("неБеспокоитьToolStripMenuItem").Checked));
                Assert.False(ChatHost.Ui(() => host.Get<ToolStripMenuItem>("готовПоболтатьToolStripMenuItem").Checked));
            }
        }

        [Fact]
        public void AuthorizationRequestsAreAcceptedAndAccountFlagsShown()
        {
            using (ChatHost host = new ChatHost())
            {
                // The reply text used for automatic authorization comes from this setting.
                host.Setting("textauthreply", "Добро пожаловать");
                host.Connect();
                Options options = host.Get<Options>("options");
                // The options form updates after login, so the test waits for it rather than
                // reading it at once.
                ChatHost.WaitFor(() => ChatHost.Ui(() => options.radioButton2.Checked && options.radioButton2.Enabled && !options.checkBox11.Checked));

                host.Server.Command("auth 555 Добавь меня");
                host.WaitPrinted("ответ на авторизацию 555: разрешено «Добро пожаловать»");
                ChatHost.WaitFor(() => host.LogText.Contains("UIN 555 получил автоматическое разрешение на авторизацию."));

                // With sendauthreply off, a request is answered by a grant only, with no reply
                // text.
                host.Setting("sendauthreply", "0");
                host.Server.Command("auth 556");
                host.WaitPrinted("авторизация выдана 556");

                host.Server.Command("add 557");
                ChatHost.WaitFor(() => host.LogText.Contains("UIN 557 добавил чат в контакт-лист."));
            }
        }

        [Fact]
        public void TrayMenuHidesAndShowsTheWindowAndExitAsksWhileConnected()
        {
            using (ChatHost host = new ChatHost())
            {
                // Hiding the window enables the tray's show item, which makes the window visible
                // again.
                host.Call("скрытьОкноToolStripMenuItem_Click");
                Assert.False(ChatHost.Ui(() => host.Form.Visible));
                Assert.True(ChatHost.Ui(() => host.Get<ToolStripMenuItem>("показатьОкноToolStripMenuItem").Enabled));
                host.Call("показатьОкноToolStripMenuItem_Click");
                Assert.True(ChatHost.Ui(() => host.Form.Visible));

                host.Connect();
                // Begin is used so that the test can answer the question the exit handler raises.
                // Answering No keeps the window open and the connection alive.
                host.Begin("выходToolStripMenuItem1_Click");
                Form question = ChatHost.WaitMessageBox();
                ChatHost.Ui(() => question.DialogResult = DialogResult.No);
                ChatHost.Settle();
                Assert.True(ChatHost.Ui(() => host.Form.Visible && !host.Form.IsDisposed));
                Assert.True(host.Form.icq.KeepAlive);
            }
        }
    }
}
