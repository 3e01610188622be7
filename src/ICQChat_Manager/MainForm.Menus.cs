/*
 * Handles the main window's menu actions and a few helpers. It connects or disconnects, opens
 * modal dialogs for plugins and the extra status, and fills the MDI child editors for users,
 * rooms, groups and commands from XML files under .\data before showing them. Each editor loader
 * pairs tag lists by position, so the i-th "id", "name" and other tags are taken to belong to the
 * i-th record. A timer tick takes everything out of the shared Messages queue under a lock and
 * sends it from a background thread, pausing between sends.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using Components;
using Interface;
using ICQLibrary_NET;
using API.ChatManager;
using System.Collections.Generic;
using System.Threading;
using Microsoft.VisualBasic;

namespace ICQChat_Manager
{
    public partial class MainForm : Form, IResult
    {
        /// <summary>
        /// Treats the value as seconds since the Unix epoch and converts it to local time. It then
        /// replaces each "&lt;timestamp:{fmt}&gt;" placeholder with that time formatted by fmt.
        /// Single-letter formats get a "%" prefix so .NET reads them as custom specifiers rather
        /// than standard patterns; a bare "d" would give the whole short date. Example: at 14:05:09
        /// local time, "{H}" becomes "14" and "{mm}" becomes "05".
        /// </summary>
        private string timestamps(string message, int timestamp)
        {
            // The epoch DateTime has Unspecified kind, which ToLocalTime treats as UTC. The int
            // parameter limits the input to about ±68 years around 1970.
            DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(Convert.ToDouble(timestamp)).ToLocalTime();
            return message.Replace("<timestamp:{d}>", time.ToString("%d")).Replace("<timestamp:{dd}>", time.ToString("dd")).Replace("<timestamp:{ddd}>", time.ToString("ddd")).Replace("<timestamp:{dddd}>", time.ToString("dddd")).Replace("<timestamp:{h}>", time.ToString("%h")).Replace("<timestamp:{hh}>", time.ToString("hh")).Replace("<timestamp:{H}>", time.ToString("%H")).Replace("<timestamp:{HH}>", time.ToString("HH")).Replace("<timestamp:{m}>", time.ToString("%m")).Replace("<timestamp:{mm}>", time.ToString("mm")).Replace("<timestamp:{M}>", time.ToString("%M")).Replace("<timestamp:{MM}>", time.ToString("MM")).Replace("<timestamp:{MMM}>", time.ToString("MMM")).Replace("<timestamp:{MMMM}>", time.ToString("MMMM")).Replace("<timestamp:{s}>", time.ToString("%s")).Replace("<timestamp:{ss}>", time.ToString("ss")).Replace("<timestamp:{t}>", time.ToString("%t")).Replace("<timestamp:{tt}>", time.ToString("tt")).Replace("<timestamp:{y}>", time.ToString("%y")).Replace("<timestamp:{yy}>", time.ToString("yy")).Replace("<timestamp:{yyy}>", time.ToString("yyy")).Replace("<timestamp:{yyyy}>", time.ToString("yyyy")).Replace("<timestamp:{yyyyy}>", time.ToString("yyyyy"));
        }

        /// <summary>
        /// Maps an hour to one of four bands: 0–5 → 1, 6–11 → 2, 12–17 → 3, 18 and above → 4.
        /// Example: 13 → 3. Any value of 18 or more, even 30, gives 4, and only negative input
        /// reaches the final 0.
        /// </summary>
        public long timeofday(long hour)
        {
            if (hour >= 0L && hour < 6L)
            {
                return 1L;
            }
            if (hour >= 6L && hour < 12L)
            {
                return 2L;
            }
            if (hour >= 12L && hour < 18L)
            {
                return 3L;
            }
            if (hour >= 18L)
            {
                return 4L;
            }
            return 0L;
        }

        /// <summary>
        /// Maps a month number to one of four bands: 12, 1 and 2 → 1, 3–5 → 2, 6–8 → 3, 9–11 → 4.
        /// Example: 7 → 3. Because of the "&lt;= 2" test, 0 and negative values also give 1. Values
        /// above 12 fall through to 0.
        /// </summary>
        public long season(long month)
        {
            if (month == 12L || month <= 2L)
            {
                return 1L;
            }
            if (month >= 3L && month <= 5L)
            {
                return 2L;
            }
            if (month >= 6L && month <= 8L)
            {
                return 3L;
            }
            if (month >= 9L && month <= 11L)
            {
                return 4L;
            }
            return 0L;
        }

        #region Основные настройки

        /// <summary>
        /// Opens the plugins dialog modally, so the main window is blocked until it closes.
        /// </summary>
        private void плагиныToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PluginsBox.ShowDialog();
        }

        private void подключитьсяToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Connect();
        }

        private void отключитьсяToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Disconnect();
        }

        /// <summary>
        /// Rebuilds the users editor from groups.xml and users.xml each time it opens. Groups must
        /// load first, because every user row looks up its group in usersEditor.groups.
        /// </summary>
        private void редакторПользователейToolStripMenuItem_Click(object sender, EventArgs e)
        {
            usersEditor.MdiParent = this;
            // Clearing the dictionary, the rows and the group combo items prevents duplicates when
            // the editor is opened again.
            usersEditor.groups.Clear();
            usersEditor.dataGridView1.Rows.Clear();
            ((DataGridViewComboBoxColumn)usersEditor.dataGridView1.Columns[4]).Items.Clear();
            XmlDocument xmlDocument = new XmlDocument();
            // A null resolver keeps the loader from fetching any external DTDs or entities the
            // file references.
            xmlDocument.XmlResolver = null;
            // The share flags let other code read, write or delete the file while it is open. The
            // stream is closed right after Load.
            FileStream fileStream = new FileStream(".\\data\\groups.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            xmlDocument.Load(fileStream);
            fileStream.Close();
            XmlNodeList elementsByTagName = xmlDocument.GetElementsByTagName("group");
            for (int i = 0; i < elementsByTagName.Count; i++)
            {
                // Maps each group id to a pair of its position as text and its name. The position
                // equals the index of the combo item added in the same iteration, which is what
                // the user rows later use to pick their group cell. A repeated id makes
                // Dictionary.Add throw.
                usersEditor.groups.Add(xmlDocument.GetElementsByTagName("id")[i].InnerText, new string[]
                {
                    Convert.ToString(i),
                    xmlDocument.GetElementsByTagName("name")[i].InnerText
                });
                ((DataGridViewComboBoxColumn)usersEditor.dataGridView1.Columns[4]).Items.Add(xmlDocument.GetElementsByTagName("name")[i].InnerText);
            }
            xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            fileStream = new FileStream(".\\data\\users.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            xmlDocument.Load(fileStream);
            fileStream.Close();
            elementsByTagName = xmlDocument.GetElementsByTagName("user");
            for (int j = 0; j < elementsByTagName.Count; j++)
            {
                // If any user names a group id that is not loaded, the method shows the user's
                // UIN, id and group id, empties the editor state and returns without showing the
                // editor.
                if (!usersEditor.groups.ContainsKey(xmlDocument.GetElementsByTagName("group")[j].InnerText))
                {
                    MessageBox.Show(string.Concat(new string[]
                    {
                        "Группа пользователя имеет неверный идентификатор.",
                        Environment.NewLine,
                        "Редактирование списка пользователей недоступно.",
                        Environment.NewLine,
                        Environment.NewLine,
                        "UIN пользователя: ",
                        xmlDocument.GetElementsByTagName("uin")[j].InnerText,
                        Environment.NewLine,
                        "ID пользователя: ",
                        xmlDocument.GetElementsByTagName("id")[j].InnerText,
                        Environment.NewLine,
                        "Идентификатор группы: ",
                        xmlDocument.GetElementsByTagName("group")[j].InnerText
                    }), "ICQChat Manager", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    usersEditor.groups.Clear();
                    usersEditor.dataGridView1.Rows.Clear();
                    ((DataGridViewComboBoxColumn)usersEditor.dataGridView1.Columns[4]).Items.Clear();
                    return;
                }
                // The group cell is chosen through the stored index. The sex cell uses the numeric
                // "sex" text directly as an index into column 6's items. "personalinfo" becomes
                // true for any non-zero number, and "blocknick" is inverted. Example: blocknick
                // "1" shows as false in the last column.
                usersEditor.dataGridView1.Rows.Add(new object[]
                {
                    xmlDocument.GetElementsByTagName("uin")[j].InnerText,
                    xmlDocument.GetElementsByTagName("id")[j].InnerText,
                    xmlDocument.GetElementsByTagName("regtimestamp")[j].InnerText,
                    xmlDocument.GetElementsByTagName("nick")[j].InnerText,
                    ((DataGridViewComboBoxColumn)usersEditor.dataGridView1.Columns[4]).Items[Convert.ToInt32(usersEditor.groups[xmlDocument.GetElementsByTagName("group")[j].InnerText][0])],
                    xmlDocument.GetElementsByTagName("name")[j].InnerText,
                    ((DataGridViewComboBoxColumn)usersEditor.dataGridView1.Columns[6]).Items[Convert.ToInt32(xmlDocument.GetElementsByTagName("sex")[j].InnerText)],
                    xmlDocument.GetElementsByTagName("city")[j].InnerText,
                    xmlDocument.GetElementsByTagName("money")[j].InnerText,
                    xmlDocument.GetElementsByTagName("status")[j].InnerText,
                    xmlDocument.GetElementsByTagName("ignorepm")[j].InnerText,
                    Convert.ToBoolean(Convert.ToInt64(xmlDocument.GetElementsByTagName("personalinfo")[j].InnerText)),
                    !Convert.ToBoolean(Convert.ToInt64(xmlDocument.GetElementsByTagName("blocknick")[j].InnerText))
                });
            }
            usersEditor.Show();
        }

        /// <summary>
        /// Reloads the rooms editor from rooms.xml after clearing its rows.
        /// </summary>
        private void редакторКомнатToolStripMenuItem_Click(object sender, EventArgs e)
        {
            roomsEditor.MdiParent = this;
            roomsEditor.dataGridView1.Rows.Clear();
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            FileStream fileStream = new FileStream(".\\data\\rooms.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            xmlDocument.Load(fileStream);
            fileStream.Close();
            XmlNodeList elementsByTagName = xmlDocument.GetElementsByTagName("room");
            for (int i = 0; i < elementsByTagName.Count; i++)
            {
                // The closed, hidden and quiz flags are stored as integers and shown as
                // "True"/"False" text. Example: "0" → "False", "2" → "True".
                roomsEditor.dataGridView1.Rows.Add(new object[]
                {
                    xmlDocument.GetElementsByTagName("id")[i].InnerText,
                    xmlDocument.GetElementsByTagName("name")[i].InnerText,
                    xmlDocument.GetElementsByTagName("description")[i].InnerText,
                    Convert.ToString(Convert.ToBoolean(Convert.ToInt64(xmlDocument.GetElementsByTagName("closed")[i].InnerText))),
                    Convert.ToString(Convert.ToBoolean(Convert.ToInt64(xmlDocument.GetElementsByTagName("hidden")[i].InnerText))),
                    Convert.ToString(Convert.ToBoolean(Convert.ToInt64(xmlDocument.GetElementsByTagName("quiz")[i].InnerText))),
                    xmlDocument.GetElementsByTagName("access")[i].InnerText
                });
            }
            roomsEditor.Show();
        }

        /// <summary>
        /// Reloads the groups editor from groups.xml, turning the integer blocked and unavautokick
        /// flags into "True"/"False" text.
        /// </summary>
        private void редакторГруппToolStripMenuItem_Click(object sender, EventArgs e)
        {
            groupsEditor.MdiParent = this;
            groupsEditor.dataGridView1.Rows.Clear();
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            FileStream fileStream = new FileStream(".\\data\\groups.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            xmlDocument.Load(fileStream);
            fileStream.Close();
            XmlNodeList elementsByTagName = xmlDocument.GetElementsByTagName("group");
            for (int i = 0; i < elementsByTagName.Count; i++)
            {
                groupsEditor.dataGridView1.Rows.Add(new object[]
                {
                    xmlDocument.GetElementsByTagName("id")[i].InnerText,
                    xmlDocument.GetElementsByTagName("name")[i].InnerText,
                    Convert.ToString(Convert.ToBoolean(Convert.ToInt64(xmlDocument.GetElementsByTagName("blocked")[i].InnerText))),
                    Convert.ToString(Convert.ToBoolean(Convert.ToInt64(xmlDocument.GetElementsByTagName("unavautokick")[i].InnerText)))
                });
            }
            groupsEditor.Show();
        }

        /// <summary>
        /// Reloads the commands editor from commands.xml after clearing its rows.
        /// </summary>
        private void редакторКомандToolStripMenuItem_Click(object sender, EventArgs e)
        {
            commandsEditor.MdiParent = this;
            commandsEditor.dataGridView1.Rows.Clear();
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            FileStream fileStream = new FileStream(".\\data\\commands.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            xmlDocument.Load(fileStream);
            fileStream.Close();
            XmlNodeList elementsByTagName = xmlDocument.GetElementsByTagName("command");
            for (int i = 0; i < elementsByTagName.Count; i++)
            {
                // An empty helptype selects the first item of the help-type combo column. Any
                // other value is parsed as an index into that column's items.
                commandsEditor.dataGridView1.Rows.Add(new object[]
                {
                    xmlDocument.GetElementsByTagName("type")[i].InnerText,
                    xmlDocument.GetElementsByTagName("value")[i].InnerText,
                    xmlDocument.GetElementsByTagName("access")[i].InnerText,
                    (xmlDocument.GetElementsByTagName("helptype")[i].InnerText != "") ? ((DataGridViewComboBoxColumn)commandsEditor.dataGridView1.Columns[3]).Items[Convert.ToInt32(xmlDocument.GetElementsByTagName("helptype")[i].InnerText)] : ((DataGridViewComboBoxColumn)commandsEditor.dataGridView1.Columns[3]).Items[0],
                    xmlDocument.GetElementsByTagName("helptext")[i].InnerText
                });
            }
            commandsEditor.Show();
        }

        /// <summary>
        /// Only runs while the ICQ connection reports it is alive. Each tick starts a fresh sender
        /// thread, so the tick itself never waits on network sends.
        /// </summary>
        private void timer3_Tick(object sender, EventArgs e)
        {
            if (icq.KeepAlive)
            {
                ThreadStart sender_start = () =>
                {
                    Dictionary<long, string> pending;
                    // Copying and clearing under the lock lets other threads keep queuing while
                    // this batch is sent. Anything queued after the copy waits for a later tick.
                    // Because the queue is keyed by UIN, it holds at most one message per
                    // recipient.
                    lock (Messages)
                    {
                        pending = new Dictionary<long, string>(Messages);
                        Messages.Clear();
                    }
                    foreach (KeyValuePair<long, string> item in pending)
                    {
                        // Each send runs on its own thread, so a slow SendMessage does not hold up
                        // the loop. The foreach variable is fresh for each iteration, so every
                        // lambda sees its own item.
                        new Thread(() => icq.SendMessage(Convert.ToString(item.Key), item.Value)).Start();
                        // Invoke runs the log entry on the UI thread and waits for it to finish,
                        // since this code is on a worker thread.
                        Invoke(new LogAddSendDelegate(logaddsend), new object[]
                        {
                            "Отправлено",
                            Convert.ToString(item.Key),
                            item.Value
                        });
                        // The timeout spaces out successive sends from one batch.
                        Thread.Sleep(timeout);
                    }
                };
                Thread thread = new Thread(sender_start);
                thread.Name = "Sender Messages";
                thread.Start();
            }
        }

        /// <summary>
        /// Preloads the current extra-status icon and text into the dialog and puts the caret at
        /// the end of the text before showing it modally.
        /// </summary>
        private void допСтатусToolStripMenuItem_Click(object sender, EventArgs e)
        {
            setXstatusForm.iconListBox1.SelectedIndex = xstatusid;
            setXstatusForm.textBox1.Text = xstatustext;
            setXstatusForm.textBox1.SelectionStart = setXstatusForm.textBox1.TextLength;
            setXstatusForm.ShowDialog();
        }

        #endregion

        /// <summary>
        /// Disposes the components container only when called from Dispose(), not from the
        /// finalizer, then lets the base Form release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
