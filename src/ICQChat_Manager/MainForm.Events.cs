/*
 * Handles the main form's connection errors, incoming chat messages, queued outgoing replies, menu
 * commands and shutdown. Each incoming message is moved onto the UI thread. It is then checked
 * against settings.xml for admin rights, the word filter and flood limits, and passed to Message
 * on a new worker thread. Replies are not sent at once: SendMessage merges them per user into the
 * shared Messages dictionary under a lock. The Online dictionary holds per-user string fields such
 * as room and flood timestamps, and it is read and updated only from the UI-thread part of the
 * message handler.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using System.Media;
using ICQLibrary_NET;
using Components;
using Interface;
using API.ChatManager;
using Microsoft.VisualBasic;

namespace ICQChat_Manager
{
    public partial class MainForm : Form, IResult
    {
        #region События

        /// <summary>
        /// Sorts a connection error by looking for known substrings in its text. Logging goes
        /// through Invoke because this runs off the UI thread. The message boxes are shown directly
        /// from the calling thread.
        /// </summary>
        private void threaderror(string message)
        {
            if (message.Contains("Неверный логин или пароль"))
            {
                Invoke(new LogAddDelegate(LogAdd), new Object[] { "Ошибка", "Неверный логин или пароль." });
                MessageBox.Show("Не удалось подключиться.\n\nНеверный логин или пароль.", "ICQChat Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else if (message.Contains("Превышен лимит подключений"))
            {
                Invoke(new LogAddDelegate(LogAdd), new Object[] { "Ошибка", "Превышен лимит подключений." });
                MessageBox.Show("Не удалось подключиться.\n\nПревышен лимит подключений.", "ICQChat Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else if (message.Contains("разорвал") || message.Contains("Соединение разорвано"))
            {
                Invoke(new LogAddDelegate(LogAdd), new Object[] { "Информация", "Соединение разорвано." });
                Thread.Sleep(8000);
                if (!icq.KeepAlive)
                {
                    Invoke(new TextMainFormDelegate(titletext), new Object[] { "ICQChat Manager [Подключение...]" });
                    Invoke(new LogAddDelegate(LogAdd), new Object[] { "Информация", "Подключение..." });
                    icq.connect(xstatus, xstatustext, Status);
                    return;
                }
            }
            else
            {
                Invoke(new LogAddDelegate(LogAdd), new Object[] { "Ошибка", "Необрабатываемое исключение. Текст ошибки: " + message });
                MessageBox.Show("Не удалось подключиться.\n\nНеобрабатываемое исключение.", "ICQChat Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void icq_onMessage(string uin, string message)
        {
            try
            {
                // Re-posts the call to the UI thread and returns, so everything below, including
                // access to Online, runs on the UI thread.
                if (InvokeRequired)
                {
                    BeginInvoke(new MsgDelegate(icq_onMessage), new Object[] { uin, message });
                    return;
                }
                Invoke(new LogAddSendDelegate(logaddsend), new Object[] { "Получено", Convert.ToString(uin), message });
                bool admin = false;
                string antimate = null;
                string anchar = null;
                bool antiflood = true;
                long timeantiflood = 5;
                // Settings are reread from disk for every incoming message, so edits to
                // settings.xml take effect without reconnecting. A missing element makes the
                // indexer return null and throws, which ends in the catch below.
                XmlDocument xDoc = new XmlDocument();
                FileStream fRead = new FileStream(".\\settings.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                xDoc.Load(fRead);
                fRead.Close();
                XmlNodeList nodes = xDoc.GetElementsByTagName("general");
                foreach (XmlNode node in nodes)
                {
                    // Admin matching is exact string comparison against the comma-separated list.
                    // An entry written as "123, 456" therefore never matches 456 because of the
                    // leading space.
                    string[] admins = node["admins"].InnerText.Split(',');
                    foreach (string adminUin in admins)
                    {
                        if (adminUin == uin)
                        {
                            admin = true;
                        }
                    }
                    antimate = node["antimate"].InnerText;
                    anchar = node["antimate-char"].InnerText;
                    // Flags are stored as integers, and any nonzero value counts as true. For
                    // example, "0" gives false and "1" gives true.
                    antiflood = Convert.ToBoolean(Convert.ToInt64(node["antifloodactive"].InnerText));
                    timeantiflood = Convert.ToInt64(node["antifloodtime"].InnerText);
                }
                // Each value in antimate.xml is used as a regular expression, not a literal word,
                // and every match is replaced with the antimate-char text. Loading into the same
                // xDoc discards the settings document, which is no longer needed here.
                if (antimate == "1")
                {
                    FileStream fRd = new FileStream(".\\data\\antimate.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    xDoc.Load(fRd);
                    fRd.Close();
                    XmlNodeList mateNodes = xDoc.GetElementsByTagName("mate");
                    foreach (XmlNode node in mateNodes)
                    {
                        message = Regex.Replace(message, node["value"].InnerText, anchar, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    }
                    fRd.Close();
                }
                // Current Unix time in whole seconds, compared with the per-user timestamps stored
                // as strings in Online.
                long now = (Int64)(DateTime.UtcNow - new DateTime(1970, 01, 01)).TotalSeconds;
                // Flood control applies only to users who are in Online and in a non-empty room. A
                // non-numeric uin makes Convert.ToInt64 throw, which is caught below.
                if (antiflood && Online.ContainsKey(Convert.ToInt64(uin)) && Online[Convert.ToInt64(uin)]["room"] != "")
                {
                    // Worked example with antifloodtime 5: if the last accepted message was at 100
                    // and now is 103, then 3 < 5 and the message is dropped. The reply says the
                    // user can send again in 5 - 3 = 2 seconds.
                    if ((now - Convert.ToInt64(Online[Convert.ToInt64(uin)]["flood_unixtime"])) < (timeantiflood))
                    {
                        // The warning goes out at most once per antifloodtime + 5 seconds (10 in
                        // the example), so a flooding user is not answered on every message.
                        if (now - Convert.ToInt64(Online[Convert.ToInt64(uin)]["flood_timesend"]) > timeantiflood + 5)
                        {
                            SendMessage(Convert.ToInt64(uin), "Ваше сообщение проигнорировано." + Environment.NewLine + "Не посылайте сообщения чаще " + Convert.ToString(timeantiflood) + " сек. Следующее сообщение вы сможете послать через " + Convert.ToString((timeantiflood) - ((now - Convert.ToInt64(Online[Convert.ToInt64(uin)]["flood_unixtime"])))) + " сек.");
                            Online[Convert.ToInt64(uin)]["flood_timesend"] = Convert.ToString(now);
                        }
                        return;
                    }
                    else
                    {
                        // Only accepted messages move flood_unixtime forward, so dropped messages
                        // do not extend the wait.
                        Online[Convert.ToInt64(uin)]["flood_unixtime"] = Convert.ToString(now);
                    }
                }
                // Message handling runs on its own thread so the UI thread is not blocked. The
                // filtered text and the admin flag computed above are captured by the closure.
                Thread showmessage = new Thread(delegate()
                {
                    Message(Convert.ToInt64(uin), message, admin);
                });
                showmessage.Name = "Message Handler";
                showmessage.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ICQChat Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Методы

        /// <summary>
        /// Queues text for a user rather than sending it. If text is already pending for that uin,
        /// the new text is appended after Environment.NewLine. For example, "a" then "b" leaves "a"
        /// + NewLine + "b" as one entry. The lock is on the Messages dictionary itself, so other
        /// code touching it must lock the same object.
        /// </summary>
        public void SendMessage(long uin, string text)
        {
            lock (Messages)
            {
                if (Messages.ContainsKey(uin))
                {
                    Messages[uin] = Messages[uin] + Environment.NewLine + text;
                    return;
                }
                Messages.Add(uin, text);
            }
        }
        private void логToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Log.MdiParent = this;
            Log.Show();
        }
        private void выходToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }
        private void оПрограммеToolStripMenuItem_Click(object sender, EventArgs e)
        {
            About.ShowDialog();
        }
        /// <summary>
        /// Does nothing unless the client is connected. Otherwise it disconnects, resets the menus
        /// and status options to their offline state, and then raises DisconnectedEvent with null
        /// event args.
        /// </summary>
        public void Disconnect()
        {
            if (icq.KeepAlive)
            {
                icq.DisConnect();
                Text = "ICQChat Manager [Не в сети]";
                подключитьсяToolStripMenuItem.Enabled = true;
                отключитьсяToolStripMenuItem.Enabled = false;
                подключитьсяToolStripMenuItem1.Enabled = true;
                отключитьсяToolStripMenuItem1.Enabled = false;
                статусToolStripMenuItem.Enabled = false;
                допСтатусToolStripMenuItem.Enabled = false;
                // The status radio buttons and checkbox in the options form are unchecked as well
                // as disabled, so they come back blank on the next connection.
                setXstatusForm.Hide();
                options.radioButton1.Enabled = false;
                options.radioButton2.Enabled = false;
                options.checkBox11.Enabled = false;
                options.radioButton1.Checked = false;
                options.radioButton2.Checked = false;
                options.checkBox11.Checked = false;
                LogAdd("Информация", "Соединение разорвано.");
                if (DisconnectedEvent != null)
                {
                    DisconnectedEvent(this, null);
                }
            }
        }
        private void отправкаСообщенияToolStripMenuItem_Click(object sender, EventArgs e)
        {
            FormSendMessage.MdiParent = this;
            FormSendMessage.Show();
        }
        private void xMLЗапросToolStripMenuItem_Click(object sender, EventArgs e)
        {
            queryForm.MdiParent = this;
            queryForm.Show();
        }
        private void настройкиToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Fills the options dialog from settings.xml before showing it. Each field is copied
            // only when its element text is non-empty, so an empty value leaves the control's
            // current value as it is.
            XmlDocument xDoc = new XmlDocument();
			FileStream fRead = new FileStream(".\\settings.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
			xDoc.Load(fRead);
			fRead.Close();
			XmlNodeList nodes = xDoc.GetElementsByTagName("general");
			foreach (XmlNode node in nodes)
			{
                if (node["uin"].InnerText != "")
                {
					// NumericUpDown.Value throws if the stored number lies outside the control's
					// Minimum and Maximum, and the exception is not caught here.
					options.numericUpDown2.Value = Convert.ToInt64(node["uin"].InnerText);
				}
				if (node["kicktimeoutactive"].InnerText != "")
				{
					options.checkBox1.Checked = Convert.ToBoolean(Convert.ToInt64(node["kicktimeoutactive"].InnerText));
				}
				if (node["kicktimeout"].InnerText != "")
				{
					options.numericUpDown3.Value = Convert.ToInt64(node["kicktimeout"].InnerText);
				}
				if (node["warningkick"].InnerText != "")
				{
					options.numericUpDown1.Value = Convert.ToInt64(node["warningkick"].InnerText);
				}
				if (node["quiz"].InnerText != "")
				{
					options.checkBox2.Checked = Convert.ToBoolean(Convert.ToInt64(node["quiz"].InnerText));
				}
				if (node["quiztime"].InnerText != "")
				{
					options.numericUpDown4.Value = Convert.ToInt64(node["quiztime"].InnerText);
				}
                if (node["bonus"].InnerText != "")
                {
                    options.numericUpDown6.Value = Convert.ToInt64(node["bonus"].InnerText);
                }
                if (node["minus-bonus"].InnerText != "")
                {
                    options.numericUpDown7.Value = Convert.ToInt64(node["minus-bonus"].InnerText);
                }
				if (node["antimate"].InnerText != "")
				{
					options.checkBox3.Checked = Convert.ToBoolean(Convert.ToInt64(node["antimate"].InnerText));
				}
				if (node["changeroom"].InnerText != "")
				{
					options.checkBox4.Checked = Convert.ToBoolean(Convert.ToInt64(node["changeroom"].InnerText));
				}
				if (node["autoroom"].InnerText != "")
				{
					options.numericUpDown5.Value = Convert.ToInt64(node["autoroom"].InnerText);
				}
				if (node["checkupdate"].InnerText != "")
				{
					options.checkBox5.Checked = Convert.ToBoolean(Convert.ToInt64(node["checkupdate"].InnerText));
				}
				if (node["admins"].InnerText != "")
				{
					options.textBox3.Text = node["admins"].InnerText;
				}
				if (node["log"].InnerText != "")
				{
					options.checkBox6.Checked = Convert.ToBoolean(Convert.ToInt64(node["log"].InnerText));
				}
				if (node["antimate-char"].InnerText != "")
				{
					options.textBox1.Text = node["antimate-char"].InnerText;
				}
				if (node["password"].InnerText != "")
				{
					options.maskedTextBox1.Text = node["password"].InnerText;
				}
				if (node["antifloodactive"].InnerText != "")
				{
					options.checkBox7.Checked = Convert.ToBoolean(Convert.ToInt64(node["antifloodactive"].InnerText));
				}
				if (node["antifloodtime"].InnerText != "")
				{
					options.numericUpDown8.Value = Convert.ToInt64(node["antifloodtime"].InnerText);
				}
				if (node["autoacceptauth"].InnerText != "")
				{
					options.checkBox8.Checked = Convert.ToBoolean(Convert.ToInt64(node["autoacceptauth"].InnerText));
				}
				if (node["sendauthreply"].InnerText != "")
				{
					options.checkBox9.Checked = Convert.ToBoolean(Convert.ToInt64(node["sendauthreply"].InnerText));
				}
				if (node["textauthreply"].InnerText != "")
				{
					options.textBox2.Text = node["textauthreply"].InnerText;
				}
			}
            // Shown modally, so the menu handler does not return until the dialog closes.
            options.ShowDialog();
        }
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close started by the user is checked. Closes for other reasons, such as
            // Windows shutdown, go ahead without prompting.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                if (icq.KeepAlive)
                {
                    // Answering No cancels the close and keeps the chat running.
                    if (MessageBox.Show("В данный момент чат запущен.\n\nВы действительно хотите закрыть приложение?", "ICQChat Manager", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                else if (errorThread != null)
                {
                    if (errorThread.IsAlive)
                    {
                        errorThread.Abort();
                    }
                }
            }
        }

        #endregion
    }
}
