/*
 * Drives the windows MainForm opens from its menus: the settings dialog, the MDI editors for
 * messages, users, rooms, groups and commands, the XML query, the extra-status dialog and the
 * about box. Open calls an editor's menu handler, requires it to be a visible MDI child and
 * returns its grid; the test edits cells; Close closes the editor, after which the saved XML is
 * read through host.Xml or the API getters. Dialogs shown modally are started with Begin and
 * polled until visible. User is a complete users.xml record that two tests seed as is or with an
 * unknown group.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using ICQChat_Manager;
using Xunit;

namespace ICQChatManager.Tests
{
    /// <summary>The windows that MainForm opens from its menus.</summary>
    public class WindowsTests
    {
        /// <summary>
        /// A fully filled user: group 1, sex 1, blocknick 0, with empty status and ignorepm.
        /// </summary>
        private const string User = "<user><uin>222333</uin><id>1</id><regtimestamp>1700000000</regtimestamp><nick>Вася</nick><group>1</group>" +
            "<personalinfo>1</personalinfo><name>Василий</name><sex>1</sex><city>Тула</city><money>5</money><status></status><ignorepm></ignorepm><blocknick>0</blocknick></user>";

        [Fact]
        public void SettingsDialogShowsAndSavesEveryField()
        {
            using (ChatHost host = new ChatHost())
            {
                // The same options instance is shown three times, so closing it only hides it.
                Options options = host.Get<Options>("options");
                host.Begin("настройкиToolStripMenuItem_Click");
                ChatHost.WaitFor(() => ChatHost.Ui(() => options.Visible));
                // 900 is the kicktimeout default written on first start.
                Assert.Equal(900, ChatHost.Ui(() => options.numericUpDown3.Value));
                ChatHost.Ui(() =>
                {
                    // 4000000001 is above the int range and is saved in full as the uin text.
                    options.numericUpDown2.Value = 4000000001; options.maskedTextBox1.Text = "pw"; options.textBox3.Text = "111,222";
                    options.checkBox1.Checked = false; options.numericUpDown3.Value = 600; options.numericUpDown1.Value = 500;
                    options.checkBox7.Checked = false; options.numericUpDown8.Value = 9; options.checkBox3.Checked = false; options.textBox1.Text = "***";
                    options.checkBox4.Checked = false; options.numericUpDown5.Value = 2; options.checkBox6.Checked = false; options.checkBox2.Checked = false;
                    options.numericUpDown4.Value = 3; options.numericUpDown6.Value = 30; options.numericUpDown7.Value = 4; options.checkBox5.Checked = false;
                    options.checkBox8.Checked = false; options.checkBox9.Checked = false; options.textBox2.Text = "Привет";
                    ChatHost.Control<Button>(options, "button1").PerformClick();
                });
                ChatHost.WaitFor(() => !ChatHost.Ui(() => options.Visible));
                // The file text may start with a byte-order mark, which is trimmed before it is
                // parsed as a string.
                XmlNode general = new XmlDocument { InnerXml = host.Xml("settings.xml").TrimStart('\uFEFF') }.SelectSingleNode("//general");
                // The node order matches the control order above, e.g. numericUpDown3 600 to
                // kicktimeout and textBox2 to textauthreply; every unchecked box is saved as 0.
                Assert.Equal("4000000001|pw|111,222|0|600|500|0|9|0|***|0|2|0|0|3|30|4|0|0|0|Привет", string.Join("|", new[] {
                    "uin", "password", "admins", "kicktimeoutactive", "kicktimeout", "warningkick", "antifloodactive", "antifloodtime", "antimate", "antimate-char",
                    "changeroom", "autoroom", "log", "quiz", "quiztime", "bonus", "minus-bonus", "checkupdate", "autoacceptauth", "sendauthreply", "textauthreply" }
                    .Select(n => general[n].InnerText)));

                // Edits made without pressing button1 are discarded: reopening reloads 600 and
                // "Привет" from the saved settings, and button2 closes without saving.
                ChatHost.Ui(() => { options.numericUpDown3.Value = 1; options.textBox2.Text = ""; });
                host.Begin("настройкиToolStripMenuItem_Click");
                ChatHost.WaitFor(() => ChatHost.Ui(() => options.Visible));
                Assert.Equal(600, ChatHost.Ui(() => options.numericUpDown3.Value));
                Assert.Equal("Привет", ChatHost.Ui(() => options.textBox2.Text));
                ChatHost.Ui(() => ChatHost.Control<Button>(options, "button2").PerformClick());

                host.Begin("настройкиToolStripMenuItem_Click");
                ChatHost.WaitFor(() => ChatHost.Ui(() => options.Visible));
                // A uin of 0 is saved as an empty uin element.
                ChatHost.Ui(() => { options.numericUpDown2.Value = 0; ChatHost.Control<Button>(options, "button1").PerformClick(); });
                ChatHost.WaitFor(() => !ChatHost.Ui(() => options.Visible));
                Assert.Equal("", new XmlDocument { InnerXml = host.Xml("settings.xml").TrimStart('\uFEFF') }.SelectSingleNode("//uin").InnerText);
            }
        }

        /// <summary>
        /// Call runs the handler, after which the editor must already be visible as an MDI child of
        /// the main form; returns its dataGridView1.
        /// </summary>
        private static DataGridView Open(ChatHost host, string menu, string field)
        {
            host.Call(menu);
            Form editor = host.Get<Form>(field);
            Assert.True(ChatHost.Ui(() => editor.Visible && editor.MdiParent == host.Form));
            return ChatHost.Control<DataGridView>(editor, "dataGridView1");
        }

        /// <summary>
        /// The editor must end neither visible nor disposed, so a later Open can show the same
        /// instance again.
        /// </summary>
        private static void Close(ChatHost host, string field)
        {
            Form editor = host.Get<Form>(field);
            ChatHost.Ui(() => editor.Close());
            Assert.False(ChatHost.Ui(() => editor.Visible || editor.IsDisposed));
        }

        /// <summary>
        /// Convert.ToString turns null into "" and booleans into "True"/"False", so values are
        /// matched as text; First throws when no row matches.
        /// </summary>
        private static DataGridViewRow Row(DataGridView grid, int column, string value)
        {
            return ChatHost.Ui(() => grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[column].Value) == value));
        }

        [Fact]
        public void MessagesEditorSavesNewLinesOnClose()
        {
            using (ChatHost host = new ChatHost())
            {
                DataGridView grid = Open(host, "редакторСообщенийToolStripMenuItem_Click", "messageEditor");
                int rows = ChatHost.Ui(() => grid.Rows.Count);
                // The <line:new> marker becomes Environment.NewLine in messages.xml and turns back
                // into the marker on reload, with the row count unchanged.
                ChatHost.Ui(() => Row(grid, 0, "logoutok").Cells[1].Value = "Пока!<line:new>Заходите");
                Close(host, "messageEditor");
                Assert.Contains("<value>Пока!" + Environment.NewLine + "Заходите</value>", host.Xml("data/messages.xml"));

                grid = Open(host, "редакторСообщенийToolStripMenuItem_Click", "messageEditor");
                Assert.Equal(rows, ChatHost.Ui(() => grid.Rows.Count));
                Assert.Equal("Пока!<line:new>Заходите", ChatHost.Ui(() => Row(grid, 0, "logoutok").Cells[1].Value));
            }
        }

        [Fact]
        public void UsersEditorSavesGroupSexAndFlagsBackAsIds()
        {
            using (ChatHost host = new ChatHost(dir => File.WriteAllText(Path.Combine(dir, "data", "users.xml"), "<users version=\"11\">" + User + "</users>")))
            {
                DataGridView grid = Open(host, "редакторПользователейToolStripMenuItem_Click", "usersEditor");
                ChatHost.Ui(() =>
                {
                    DataGridViewRow row = Row(grid, 0, "222333");
                    // Group and sex show as text and columns 11 and 12 as booleans; on save
                    // "Администраторы" becomes group 2 and "женский" sex 2, and column 12 is the
                    // inverse of blocknick (0 shows True, unchecking saves 1).
                    Assert.Equal("Пользователи|мужской|True|True", string.Join("|", new[] { 4, 6, 11, 12 }.Select(i => row.Cells[i].Value)));
                    row.Cells[4].Value = "Администраторы";
                    row.Cells[6].Value = "женский";
                    row.Cells[12].Value = false;
                });
                Close(host, "usersEditor");
                string xml = host.Xml("data/users.xml");
                Assert.Contains("version=\"11\"", xml);
                // Whitespace and line breaks are stripped because the saved file is indented.
                Assert.Contains("<group>2</group><personalinfo>1</personalinfo><name>Василий</name><sex>2</sex>", xml.Replace(" ", "").Replace("\n", "").Replace("\r", ""));
                Assert.Contains("<blocknick>1</blocknick>", xml);
                // The Users API still reads the nick, so the saved file stays loadable.
                Assert.Equal("Вася", API.ChatManager.Modules.Users.Get.Operation(API.ChatManager.Modules.Users.Get.TypeId.Uin, 222333)[API.ChatManager.Modules.Users.Get.TypeInfo.Nick]);
            }
        }

        [Fact]
        public void UsersEditorRefusesAUserOfAnUnknownGroup()
        {
            // Group 9 is unknown: opening shows a message box, and the editor stays hidden after
            // it is closed.
            using (ChatHost host = new ChatHost(dir => File.WriteAllText(Path.Combine(dir, "data", "users.xml"), "<users version=\"11\">" + User.Replace("<group>1</group>", "<group>9</group>") + "</users>")))
            {
                host.Begin("редакторПользователейToolStripMenuItem_Click");
                Form box = ChatHost.WaitMessageBox();
                ChatHost.Ui(() => box.Close());
                Assert.False(ChatHost.Ui(() => host.Get<Form>("usersEditor").Visible));
            }
        }

        [Fact]
        public void RoomsEditorSavesFlagsAndSkipsRowsWithAnEmptyCell()
        {
            using (ChatHost host = new ChatHost())
            {
                DataGridView grid = Open(host, "редакторКомнатToolStripMenuItem_Click", "roomsEditor");
                ChatHost.Ui(() =>
                {
                    // Closed is entered as the text "True" and saved as "1"; the new row 9 has an
                    // empty second cell and is not saved, so Rooms.Get returns null for it.
                    Row(grid, 0, "1").Cells[2].Value = "Новая тема";
                    Row(grid, 0, "1").Cells[3].Value = "True";
                    grid.Rows.Add("9", null, "Без названия", "False", "False", "False", "1");
                });
                Close(host, "roomsEditor");
                Assert.Equal("Новая тема", API.ChatManager.Modules.Rooms.Get.Operation(1)[API.ChatManager.Modules.Rooms.Get.TypeInfo.Description]);
                Assert.Equal("1", API.ChatManager.Modules.Rooms.Get.Operation(1)[API.ChatManager.Modules.Rooms.Get.TypeInfo.Closed]);
                Assert.Null(API.ChatManager.Modules.Rooms.Get.Operation(9));

                grid = Open(host, "редакторКомнатToolStripMenuItem_Click", "roomsEditor");
                Assert.Equal("True", ChatHost.Ui(() => Row(grid, 0, "1").Cells[3].Value));
            }
        }

        [Fact]
        public void GroupsAndCommandsEditorsSaveOnClose()
        {
            using (ChatHost host = new ChatHost())
            {
                // Group 3 is renamed and its blocked "False" is saved as 0; "\r" is removed so the
                // indented layout matches with "\n" alone.
                DataGridView grid = Open(host, "редакторГруппToolStripMenuItem_Click", "groupsEditor");
                ChatHost.Ui(() => { Row(grid, 0, "3").Cells[1].Value = "Бан"; Row(grid, 0, "3").Cells[2].Value = "False"; });
                Close(host, "groupsEditor");
                Assert.Contains("<id>3</id>\n    <name>Бан</name>\n    <blocked>0</blocked>", host.Xml("data/groups.xml").Replace("\r", ""));

                grid = Open(host, "редакторКомандToolStripMenuItem_Click", "commandsEditor");
                // The command value is stored as the comma-separated text typed.
                ChatHost.Ui(() => Row(grid, 0, "logout").Cells[1].Value = "!выход,!пока");
                Close(host, "commandsEditor");
                Assert.Contains("<value>!выход,!пока</value>", host.Xml("data/commands.xml"));
            }
        }

        [Fact]
        public void QueryRunsXPathOverTheProgramsFiles()
        {
            using (ChatHost host = new ChatHost())
            {
                Form query = host.Get<Form>("queryForm");
                host.Call("xMLЗапросToolStripMenuItem_Click");
                // The file list holds relative paths such as ".\data\rooms.xml".
                Assert.Contains(".\\data\\rooms.xml", ChatHost.Ui(() => ChatHost.Control<ComboBox>(query, "comboBox1").Items.Cast<string>().ToArray()));
                ChatHost.Ui(() =>
                {
                    ChatHost.Control<ComboBox>(query, "comboBox1").Text = ".\\data\\rooms.xml";
                    ChatHost.Control<TextBox>(query, "textBox1").Text = "//room[quiz=1]/name";
                    ChatHost.Control<Button>(query, "button1").PerformClick();
                });
                string result = ChatHost.Ui(() => ChatHost.Control<TextBox>(query, "textBox2").Text);
                // Each matched node is printed as its XML; of the rooms only the quiz room
                // matches, and with debug off no timing line is added.
                Assert.Contains("<name>Викторина</name>", result);
                Assert.DoesNotContain("Общая", result);
                Assert.DoesNotContain("Затраченное время", result);

                ((Query)query).debug = true;
                // A count query prints the number, 3 rooms here, and with debug set the timing
                // line follows it.
                ChatHost.Ui(() => { ChatHost.Control<TextBox>(query, "textBox1").Text = "count(//room)"; ChatHost.Control<Button>(query, "button1").PerformClick(); });
                Assert.StartsWith("3" + Environment.NewLine + "Затраченное время", ChatHost.Ui(() => ChatHost.Control<TextBox>(query, "textBox2").Text));
            }
        }

        [Fact]
        public void ExtraStatusDialogSendsAndSavesTheExtraStatus()
        {
            using (ChatHost host = new ChatHost())
            {
                host.Connect();
                SetXStatusForm dialog = host.Get<SetXStatusForm>("setXstatusForm");
                host.Begin("допСтатусToolStripMenuItem_Click");
                ChatHost.WaitFor(() => ChatHost.Ui(() => dialog.Visible));
                // Index 12 is sent as extra status 12, saved to settings.xml and read back as
                // listen_to_the_music; WaitPrinted waits for the line reporting the sent status.
                Assert.Equal(36, ChatHost.Ui(() => dialog.iconListBox1.Items.Count));
                ChatHost.Ui(() =>
                {
                    dialog.iconListBox1.SelectedIndex = 12;
                    dialog.textBox1.Text = "Слушаю музыку";
                    ChatHost.Control<Button>(dialog, "button1").PerformClick();
                });
                host.WaitPrinted("доп. статус " + ChatHost.BotUin + ": 12 «Слушаю музыку»");
                Assert.Contains("<xstatus>12</xstatus>", host.Xml("settings.xml"));
                Assert.Contains("<xstatustext>Слушаю музыку</xstatustext>", host.Xml("settings.xml"));
                Assert.Equal(ICQLibrary_NET.ICQ.ICQXStatus.listen_to_the_music, host.Form.xstatus);
                // a draw event without an item (index -1) falls back to the list's text
                ChatHost.Ui(() =>
                {
                    // OnDrawItem is protected, so it is invoked by reflection; the test passes as
                    // long as the call does not throw.
                    using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(100, 30))
                    using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                        typeof(IconListBox).GetMethod("OnDrawItem", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(dialog.iconListBox1,
                            new object[] { new DrawItemEventArgs(graphics, dialog.iconListBox1.Font, new System.Drawing.Rectangle(0, 0, 100, 26), -1, DrawItemState.Focus) });
                });
            }
        }

        [Fact]
        public void AboutBoxShowsNameAndVersion()
        {
            using (ChatHost host = new ChatHost())
            {
                Form about = host.Get<Form>("About");
                host.Begin("оПрограммеToolStripMenuItem_Click");
                ChatHost.WaitFor(() => ChatHost.Ui(() => about.Visible));
                // label1 carries the version text.
                Assert.Contains("Версия 1.3", ChatHost.Ui(() => ChatHost.Control<Label>(about, "label1").Text));
                ChatHost.Ui(() => ChatHost.Control<Button>(about, "button1").PerformClick());
            }
        }
    }
}
