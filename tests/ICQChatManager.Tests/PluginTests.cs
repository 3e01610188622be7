/*
 * Exercises plug-in loading, the Components dialogs, LDictionary's events and the update check
 * against a running chat host. Each test drives the program through ChatHost by seeding its
 * folder, calling menu handlers or sending chat messages, then reads back grids, dialogs, replies
 * and balloons. A handler that opens a modal dialog is started with Begin or UiBegin, and the
 * dialog is then found with WaitDialog and answered. The update test serves its own version
 * document from a local HttpListener, and that document's content follows a captured variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Components;
using Xunit;

namespace ICQChatManager.Tests
{
    /// <summary>Plug-ins (the example plug-in), the Components dialogs and the update check.</summary>
    public class PluginTests
    {
        /// <summary>
        /// Polls through ChatHost.WaitFor until Application.OpenForms holds a visible form of type
        /// T and returns the first one found; hidden forms of that type are skipped, so a dialog
        /// left hidden after an earlier use is not returned.
        /// </summary>
        private static Form WaitDialog<T>()
        {
            Form dialog = null;
            // The assignment sits inside the predicate, so the form found on the successful poll
            // is the one returned.
            ChatHost.WaitFor(() => (dialog = ChatHost.Ui(() => Application.OpenForms.OfType<T>().Cast<Form>().FirstOrDefault(f => f.Visible))) != null);
            return dialog;
        }

        [Fact]
        public void ExamplePluginIsListedAddsHelpAnswersItsCommandAndUsesItsMenuItem()
        {
            // plugins/ of the folder that the program starts in (its data folder), not of the test runner's folder
            using (ChatHost host = new ChatHost(dir => File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExamplePlugin.dll"),
                Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "plugins")).FullName, "ExamplePlugin.dll"))))
            {
                // Row 0 of the plugins grid holds the example plug-in's four cells, joined in
                // column order to match the expected string.
                DataGridView grid = ChatHost.Control<DataGridView>(host.Get<Form>("PluginsBox"), "dataGridView1");
                Assert.Equal("Эхо|Пример плагина: повторяет текст|1.0|ICQChat Manager",
                    ChatHost.Ui(() => string.Join("|", grid.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
                // Begin is used because the handler opens the Plugins dialog, which the test finds
                // and closes itself.
                host.Begin("плагиныToolStripMenuItem_Click");
                ChatHost.Ui(() => WaitDialog<ICQChat_Manager.Plugins>().Close());

                // Antiflood is turned off before connecting, as the messages below are sent back
                // to back.
                host.Setting("antifloodactive", "0");
                host.Connect();
                // Before commands are accepted, the user registers, logs in, picks room 1 and
                // answers 2 to cancel the personal-info prompt; each Reply call names the text
                // expected for that step.
                host.Say("222001", "!рег Вася");
                host.Reply("222001", "Вы зарегистрированы!");
                host.Say("222001", "!вход");
                host.Reply("222001", "Вы вошли в чат.");
                host.Say("222001", "1");
                host.Reply("222001", "Вы в комнате");
                host.Say("222001", "2");
                host.Reply("222001", "Ввод личной информации отменен");
                // Page 2 of the help must list the plug-in's command under the user-defined
                // section.
                host.Say("222001", "!помощь 2");
                Assert.Contains("!эхо <текст> - повторить текст", host.Reply("222001", "Пользовательские:"));
                host.Say("222001", "!эхо привет");
                Assert.Equal("Эхо: привет", host.Reply("222001", "Эхо:"));

                // The plug-in adds a top-level menu item; the text entered in the InputBox it
                // opens replaces the "Эхо: " prefix, so "!эхо снова" is answered "Повторяю:
                // снова".
                ToolStripItem item = ChatHost.Ui(() => host.Form.MainMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Пример плагина"));
                // UiBegin rather than Ui, because the click shows a modal InputBox that WaitDialog
                // then finds.
                ChatHost.UiBegin(() => item.PerformClick());
                Form input = WaitDialog<InputBox>();
                ChatHost.Ui(() =>
                {
                    ChatHost.Control<TextBox>(input, "input").Text = "Повторяю: ";
                    ChatHost.Control<Button>(input, "button1").PerformClick();
                });
                ChatHost.Settle();
                host.Say("222001", "!эхо снова");
                Assert.Equal("Повторяю: снова", host.Reply("222001", "Повторяю:"));
                // Neither echo command fell through to the unknown-command reply.
                Assert.DoesNotContain(host.Printed(), l => l.Contains("Такой команды нет"));
            }
        }

        [Fact]
        public void ComponentsDialogsReturnWhatTheUserChose()
        {
            // Nullable results let WaitFor tell "not returned yet" apart from a false answer.
            string number = null;
            bool? yes = null, no = null;
            // Given the NumericUpDown input type, the chosen value comes back as a string ("42"),
            // and the dialog title is built around the first argument: "Ввод [Число]".
            ChatHost.UiBegin(() => number = Windows.InputBox("Число", Windows.InputType.NumericUpDown, null, "Сколько?"));
            Form input = WaitDialog<InputBox>();
            Assert.Equal("Ввод [Число]|Сколько?", ChatHost.Ui(() => input.Text + "|" + ((InputBox)input).label2.Text));
            ChatHost.Ui(() => { ChatHost.Control<NumericUpDown>(input, "input").Value = 42; ChatHost.Control<Button>(input, "button1").PerformClick(); });
            ChatHost.WaitFor(() => number != null);
            Assert.Equal("42", number);

            // button1 makes Confirmation return true and button2 false, checked on two separate
            // calls.
            ChatHost.UiBegin(() => yes = Windows.Confirmation("Удаление", null));
            ChatHost.Ui(() => ChatHost.Control<Button>(WaitDialog<Confirmation>(), "button1").PerformClick());
            ChatHost.WaitFor(() => yes != null);
            ChatHost.UiBegin(() => no = Windows.Confirmation("Удаление", null));
            ChatHost.Ui(() => ChatHost.Control<Button>(WaitDialog<Confirmation>(), "button2").PerformClick());
            ChatHost.WaitFor(() => no != null);
            Assert.Equal(new bool?[] { true, false }, new[] { yes, no });
        }

        [Fact]
        public void LDictionaryTellsListenersOnlyOfKeysReallyAddedOrRemoved()
        {
            // A duplicate Add throws and removing an absent key returns false; neither raises an
            // event, so only "+1" and "-1" are heard.
            LDictionary<long, string> online = new LDictionary<long, string>();
            List<string> heard = new List<string>();
            online.AddEvent += (sender, e) => heard.Add("+" + e.Key);
            online.RemoveEvent += (sender, e) => heard.Add("-" + e.Key);
            online.Add(1, "Вася");
            Assert.Throws<ArgumentException>(() => online.Add(1, "Петя"));
            Assert.False(online.Remove(2));
            Assert.True(online.Remove(1));
            Assert.Equal(new[] { "+1", "-1" }, heard);
        }

        [Fact]
        public void UpdateCheckComparesTheServedVersion()
        {
            // Binding to port 0 lets the system pick a free port, which is read and released so
            // HttpListener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string served = null;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Each request is answered with the Base64 of the current served value inside
            // <general><version>, read at request time so changing served between calls changes
            // the answer; once listener.Stop makes GetContext throw, the catch ends the loop, and
            // the background flag keeps the thread from holding the process open.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes("<general><version>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(served)) + "</version></general>");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();

            using (ChatHost host = new ChatHost())
            {
                host.Set("updateurl", "http://127.0.0.1:" + port + "/version.xml");
                // Balloons from startup are cleared so that only the four calls below are counted.
                host.Balloons.Clear();
                // Served "12" yields the new-update balloon and "11" the no-updates one.
                served = "12";
                host.Call("update");
                served = "11";
                host.Call("update");
                // With the listener stopped the check reports it is unavailable; with checkupdate
                // 0 the fourth call adds no balloon, which is why three are expected.
                listener.Stop();
                host.Call("update");
                host.Setting("checkupdate", "0");
                host.Call("update");
                Assert.Equal(new[] { "Доступно новое обновление, посетите официальный сайт программы.", "Новых обновлений не обнаружено.", "Проверка обновлений недоступна." }, host.Balloons);
            }
        }
    }
}
