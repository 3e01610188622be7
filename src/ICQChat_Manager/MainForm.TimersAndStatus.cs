/*
 * Runs the form's two periodic jobs and its tray-menu and status handlers. The first timer job
 * counts ticks for each entry in Online. It drops users left in the "unknown" room and warns or
 * kicks idle users by thresholds in settings.xml. The second timer job runs a quiz per enabled
 * room, held in the Quiz map: it posts a question, then each quiztime ticks reveals one more
 * letter and lowers the bonus until the answer is fully shown. The status handlers update Status,
 * the icq client and the menu checks, then call Status_update to save the choice to settings.xml.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using ICQLibrary_NET;
using static API.ChatManager.Modules;
using Components;

namespace ICQChat_Manager {
    public partial class MainForm : Form, Interface.IResult  {

        #region Events

        /// <summary>
        /// Closing the form from the tray menu ends the same way as closing the window itself.
        /// </summary>
        private void выходToolStripMenuItem1_Click(object sender, EventArgs e) {
            Close();
        }

        /// <summary>
        /// The show and hide items are toggled as a pair, so only the action that changes the
        /// window's visibility is enabled.
        /// </summary>
        private void показатьОкноToolStripMenuItem_Click(object sender, EventArgs e) {
            показатьОкноToolStripMenuItem.Enabled = false;
            скрытьОкноToolStripMenuItem.Enabled = true;
            Show();
        }

        /// <summary>
        /// Mirror of the show handler: disabling hide and enabling show keeps the two items
        /// consistent with the hidden window.
        /// </summary>
        private void скрытьОкноToolStripMenuItem_Click(object sender, EventArgs e) {
            показатьОкноToolStripMenuItem.Enabled = true;
            скрытьОкноToolStripMenuItem.Enabled = false;
            Hide();
        }

        /// <summary>
        /// The whole tick does nothing unless icq.KeepAlive is true. Settings, messages and groups
        /// are re-read from disk on every tick, so edits to those files take effect without
        /// restarting.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e) {
            if (icq.KeepAlive) {
                // Настройки
                Dictionary<string, string> settings = new Dictionary<string, string>();
                // Each of the three config files is reread here on every tick, so the thresholds
                // and message texts used below are always the ones currently on disk.
                XmlDocument xmldoc = new XmlDocument();
                // The share flags allow the file to be opened even while another handle holds it
                // for writing or deletion; the stream is closed right after loading.
                FileStream filestream = new FileStream(@".\settings.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    xmldoc.Load(filestream);
                filestream.Close();

                // If several general elements exist, later ones overwrite earlier values; a
                // missing child element makes the indexer return null and InnerText throw
                // NullReferenceException.
                XmlNodeList xmlnodelist = xmldoc.GetElementsByTagName("general");
                foreach (XmlNode xmlnode in xmlnodelist) {
                    settings["uin"] = xmlnode["uin"].InnerText;
                    settings["password"] = xmlnode["password"].InnerText;
                    settings["kicktimeoutactive"] = xmlnode["kicktimeoutactive"].InnerText;
                    settings["kicktimeout"] = xmlnode["kicktimeout"].InnerText;
                    settings["warningkick"] = xmlnode["warningkick"].InnerText;
                    settings["quiz"] = xmlnode["quiz"].InnerText;
                    settings["quiztime"] = xmlnode["quiztime"].InnerText;
                }

                // Короткие сообщения
                Dictionary<string, string> messages = new Dictionary<string, string>();

                // Messages are read as type-to-value pairs; a later message with the same type
                // overwrites an earlier one.
                xmldoc = new XmlDocument();
                filestream = new FileStream(@".\data\messages.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    xmldoc.Load(filestream);
                filestream.Close();

                // Pairing relies on the i-th type and i-th value elements in document order
                // belonging to the i-th message, so every message must carry exactly one of each.
                xmlnodelist = xmldoc.GetElementsByTagName("message");
                for (int i = 0; i < xmlnodelist.Count; i++) {
                    // GetElementsByTagName searches the whole document, so any other element named
                    // type or value anywhere in the file would shift this pairing.
                    messages[xmldoc.GetElementsByTagName("type")[i].InnerText] = xmldoc.GetElementsByTagName("value")[i].InnerText;
                }

                // Each group maps to a one-element array holding its unavautokick flag, read below
                // as groups[...][0].
                Dictionary<string, string[]> groups = new Dictionary<string, string[]>();

                xmldoc = new XmlDocument();
                filestream = new FileStream(@".\data\groups.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    xmldoc.Load(filestream);
                filestream.Close();

                // Dictionary.Add throws ArgumentException if two groups share the same id, so
                // group ids must be unique.
                xmlnodelist = xmldoc.GetElementsByTagName("group");
                for (int i = 0; i < xmlnodelist.Count; i++) {
                    // Only unavautokick is stored per group; the single-element array is read back
                    // as groups[...][0] in the loop below.
                    groups.Add(xmldoc.GetElementsByTagName("id")[i].InnerText, new string[]{
                                                                                            xmldoc.GetElementsByTagName("unavautokick")[i].InnerText
                                                                                   });
                }

                // Users to remove are collected first and removed after the loop so Online is not
                // changed while it is being enumerated.
                List<long> OnlineClose = new List<long>();

                // Every entry's "time" value is a tick counter stored as a string, parsed and
                // rewritten on each pass.
                foreach (KeyValuePair<long, LDictionary<string, string>> Value in Online) {
                    // Profile data for the user is fetched by uin; its Group value is the key into
                    // groups, and its fields fill the userkicked template below.
                    Dictionary<Users.Get.TypeInfo, string> data = Users.Get.Operation(Users.Get.TypeId.Uin, Value.Key);
                    // The counter always grows below 120; at 120 or more it keeps growing only if
                    // the user's group has unavautokick other than "1". The group lookup runs only
                    // in that second case because of short-circuit evaluation, and a group id
                    // absent from groups.xml throws KeyNotFoundException there.
                    if (Convert.ToInt64(Value.Value["time"]) < 120 || (groups[data[Users.Get.TypeInfo.Group]][0] != "1")) {
                        Value.Value["time"] = Convert.ToString(Convert.ToInt64(Value.Value["time"]) + 1);
                    }
                    // A user in the "unknown" room is removed once the counter reaches 120, e.g.
                    // 119 becomes 120 on this tick and the user is dropped at the end of it.
                    // Timeout kicks below apply only to users in a real room.
                    if (Value.Value["room"] == "unknown") {
                        if (Convert.ToInt64(Value.Value["time"]) >= 120) {
                            OnlineClose.Add(Value.Key);
                        }
                    } else if (settings["kicktimeoutactive"] == "1") {
                        // The warning uses equality, so it is sent once, on the single tick where
                        // the counter equals warningkick. With warningkick 50 and kicktimeout 60
                        // the user is warned at 50 and kicked at 60; this relies on warningkick
                        // being below kicktimeout.
                        if (Convert.ToInt64(Value.Value["time"]) == Convert.ToInt64(settings["warningkick"])) {
                            SendMessage(Value.Key, messages["warningkickedbytimeout"]);
                        } else if (Convert.ToInt64(Value.Value["time"]) >= Convert.ToInt64(settings["kicktimeout"])) {
                            // The kicked user is told first, then every other user in the same
                            // room gets the userkicked text with the user's profile fields
                            // substituted for the <user:...> placeholders.
                            SendMessage(Value.Key, messages["kickedbytimeout"]);

                            foreach (KeyValuePair<long, LDictionary<string, string>> Value2 in Online) {
                                // Online[Value.Key]["room"] is the same entry as
                                // Value.Value["room"]; the kicked user is skipped so they do not
                                // get the room notice too.
                                if (Value2.Key != Value.Key && Value2.Value["room"] == Online[Value.Key]["room"]) {
                                    SendMessage(Value2.Key, operatorif(messages["userkicked"].Replace("<user:uin>", data[Users.Get.TypeInfo.Uin])
                                                                                                    .Replace("<user:id>", data[Users.Get.TypeInfo.Id])
                                                                                                    .Replace("<user:nick>", data[Users.Get.TypeInfo.Nick])
                                                                                                    .Replace("<user:group>", data[Users.Get.TypeInfo.Group])
                                                                                                    .Replace("<user:name>", data[Users.Get.TypeInfo.Name])
                                                                                                    .Replace("<user:sex>", data[Users.Get.TypeInfo.Sex])
                                                                                                    .Replace("<user:city>", data[Users.Get.TypeInfo.City])
                                                                                                    .Replace("<user:money>", data[Users.Get.TypeInfo.Money])
                                                                                                    .Replace("<user:status>", data[Users.Get.TypeInfo.Status])));
                                }
                            }
                            // Removal is deferred to the loop after enumeration, together with
                            // users dropped from the unknown room.
                            OnlineClose.Add(Value.Key);
                        }
                    }
                }
                // Removing here, after enumeration has finished, avoids altering Online inside the
                // foreach above.
                foreach (long OnlineUid in OnlineClose) {
                    Online.Remove(OnlineUid);
                }
            }
        }

        /// <summary>
        /// Builds Ch repeated Rep times by concatenation, e.g. ("*", 3) gives "***". For Rep of
        /// zero or less the loop never runs and null is returned; on the first pass null + Ch
        /// yields Ch.
        /// </summary>
        private string StringRepeat(string Ch, int Rep) {
            string returnStr = null;
            for (int i = 0; i < Rep; i++) {
                returnStr += Ch;
            }
            return returnStr;
        }

        /// <summary>
        /// Runs only while icq.KeepAlive is true and, further down, only when quiz is "1".
        /// Settings, rooms, messages and questions are re-read from disk on each tick.
        /// </summary>
        private void timer2_Tick(object sender, EventArgs e) {
            if (icq.KeepAlive) {
                // Настройки
                Dictionary<string, string> settings = new Dictionary<string, string>();
                XmlDocument xmldoc = new XmlDocument();
                FileStream filestream = new FileStream(@".\settings.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    xmldoc.Load(filestream);
                filestream.Close();

                // This read adds bonus and minus-bonus, which the quiz uses for the starting
                // reward and its reduction per hint.
                XmlNodeList xmlnodelist = xmldoc.GetElementsByTagName("general");
                foreach (XmlNode xmlnode in xmlnodelist) {
                    settings["uin"] = xmlnode["uin"].InnerText;
                    settings["password"] = xmlnode["password"].InnerText;
                    settings["kicktimeoutactive"] = xmlnode["kicktimeoutactive"].InnerText;
                    settings["kicktimeout"] = xmlnode["kicktimeout"].InnerText;
                    settings["warningkick"] = xmlnode["warningkick"].InnerText;
                    settings["quiz"] = xmlnode["quiz"].InnerText;
                    settings["quiztime"] = xmlnode["quiztime"].InnerText;
                    settings["bonus"] = xmlnode["bonus"].InnerText;
                    settings["minus-bonus"] = xmlnode["minus-bonus"].InnerText;
                }
                
                // With quiz off nothing below runs, so existing Quiz entries keep their state and
                // counters until it is switched back on.
                if (settings["quiz"] == "1") {
                    xmldoc = new XmlDocument();
                    filestream = new FileStream(@".\data\rooms.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        xmldoc.Load(filestream);
                    filestream.Close();

                    // Rooms are matched to their quiz flag and id by element index, so each room
                    // needs exactly one quiz and one id element, in order.
                    xmlnodelist = xmldoc.GetElementsByTagName("room");
                    for (int i = 0; i < xmlnodelist.Count; i++) {
                        if (xmldoc.GetElementsByTagName("quiz")[i].InnerText == "1") {
                            // A room gets a Quiz entry only the first time it is seen with quiz
                            // "1"; existing entries keep their state, and nothing here removes
                            // entries for rooms later switched off.
                            if (!Quiz.ContainsKey(Convert.ToInt64(xmldoc.GetElementsByTagName("id")[i].InnerText))) {
                                // A fresh entry starts with an empty question, which the loop
                                // below treats as "no question asked yet", and a counter of "0".
                                LDictionary<string, string> ld = new LDictionary<string, string>();
                                ld["id"] = "";
                                ld["question"] = "";
                                ld["answer"] = "";
                                ld["prompt"] = "";
                                ld["bonus"] = "";
                                ld["time"] = "0";
                                Quiz.Add(Convert.ToInt64(xmldoc.GetElementsByTagName("id")[i].InnerText), ld);
                            }
                        }
                    }
                    
                    // Базовые сообщения
                    Dictionary<string, string> messages = new Dictionary<string, string>();

                    xmldoc = new XmlDocument();
                    filestream = new FileStream(@".\data\messages.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        xmldoc.Load(filestream);
                    filestream.Close();

                    xmlnodelist = xmldoc.GetElementsByTagName("message");
                    for (int i = 0; i < xmlnodelist.Count; i++) {
                        // Time placeholders are replaced at load, so every message built on this
                        // tick shows the current hour, minute and second.
                        messages[xmldoc.GetElementsByTagName("type")[i].InnerText] =
                            xmldoc.GetElementsByTagName("value")[i].InnerText
                                .Replace("<time:hour>", System.DateTime.Now.ToString("HH"))
                                .Replace("<time:minute>", System.DateTime.Now.ToString("mm"))
                                .Replace("<time:second>", System.DateTime.Now.ToString("ss"));
                    }

                    xmldoc = new XmlDocument();
                    filestream = new FileStream(@".\data\quiz.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        xmldoc.Load(filestream);
                    filestream.Close();

                    // Questions are indexed by element position; the id, question and answer
                    // lookups below assume one of each per element, in the same order.
                    xmlnodelist = xmldoc.GetElementsByTagName("element");
                    // Quiz is walked by index with ElementAt; only the values of each entry change
                    // in the loop, never the keys, so the order stays stable during the walk.
                    for (int i = 0; i < Quiz.Count; i++) {
                        long key = Quiz.ElementAt(i).Key;
                        
                        // Every room's counter advances once per tick, and action is taken only
                        // when it reaches quiztime.
                        Quiz[key]["time"] = Convert.ToString(Convert.ToInt64(Quiz[key]["time"]) + 1);

                        // With quiztime 30, a room posts a question or a hint on every 30th tick,
                        // because each branch below resets time to "0".
                        if (Convert.ToInt64(Quiz[key]["time"]) >= Convert.ToInt64(settings["quiztime"])) {
                            
                            // An empty question means the room has no active question, so a new
                            // one is picked at random from quiz.xml.
                            if (Quiz[key]["question"] == "") {
                                int number = random.Next(xmlnodelist.Count);
                                Quiz[key]["id"] = xmldoc.GetElementsByTagName("id")[number].InnerText;
                                Quiz[key]["question"] = xmldoc.GetElementsByTagName("question")[number].InnerText;
                                Quiz[key]["answer"] = xmldoc.GetElementsByTagName("answer")[number].InnerText;
                                // The prompt starts as one '*' per answer character, and the bonus
                                // starts at the configured value.
                                Quiz[key]["prompt"] = StringRepeat("*", xmldoc.GetElementsByTagName("answer")[number].InnerText.Length);
                                Quiz[key]["bonus"] = settings["bonus"];
                                Quiz[key]["time"] = "0";

                                // One random position is revealed at once, e.g. answer "cat" with
                                // rep 1 turns "***" into "*a*". The answer must be non-empty,
                                // since random.Next(0) returns 0 and sb[0] on an empty builder
                                // throws.
                                int rep = random.Next(Quiz[key]["answer"].Length);
                                StringBuilder sb = new StringBuilder(Quiz[key]["prompt"]);
                                    sb[rep] = Convert.ToChar(Quiz[key]["answer"][rep].ToString());
                                    Quiz[key]["prompt"] = sb.ToString();

                                // The question text is filled from the entry and sent to every
                                // online user whose room equals this room's id.
                                string send_prompt = operatorif(messages["sendquestion"]
                                                             .Replace("<quiz:id>", Quiz[key]["id"])
                                                             .Replace("<quiz:question>", Quiz[key]["question"])
                                                             .Replace("<quiz:answer>", Quiz[key]["answer"])
                                                             .Replace("<quiz:prompt>", Quiz[key]["prompt"])
                                                             .Replace("<quiz:bonus>", Quiz[key]["bonus"]));

                                foreach (KeyValuePair<long, LDictionary<string, string>> Val in Online) {
                                    if (Val.Value["room"] == Convert.ToString(key)) {
                                        SendMessage(Val.Key, send_prompt);
                                    }
                                }
                            } else {
                                // An active question gets one more letter revealed per period.
                                int rand;
                                // Only when a '*' is left does it pick positions at random,
                                // retrying until it hits one; the IndexOf check guarantees the
                                // retry loop ends.
                                if (Quiz[key]["prompt"].IndexOf('*') >= 0) {
                                    do {
                                        rand = random.Next(Quiz[key]["answer"].Length);
                                    } while (Quiz[key]["prompt"][rand] != '*');
                                    StringBuilder sb = new StringBuilder(Quiz[key]["prompt"]);
                                        sb[rand] = Convert.ToChar(Quiz[key]["answer"][rand].ToString());
                                        Quiz[key]["prompt"] = sb.ToString();
                                }

                                // Once every position is revealed, prompt equals answer and the
                                // question ends unanswered: notanswer goes to the room, and
                                // clearing question makes the next period pick a new one.
                                if (Quiz[key]["prompt"] == Quiz[key]["answer"]) {
                                    string not_answer = operatorif(messages["notanswer"]
                                                                .Replace("<quiz:id>", Quiz[key]["id"])
                                                                .Replace("<quiz:question>", Quiz[key]["question"])
                                                                .Replace("<quiz:answer>", Quiz[key]["answer"])
                                                                .Replace("<quiz:prompt>", Quiz[key]["prompt"])
                                                                .Replace("<quiz:bonus>", Quiz[key]["bonus"]));

                                    foreach (KeyValuePair<long, LDictionary<string, string>> Val in Online) {
                                        if (Val.Value["room"] == Convert.ToString(key)) {
                                            SendMessage(Val.Key, not_answer);
                                        }
                                    }

                                    // Resetting time here starts the gap before the next question
                                    // from the end of this one.
                                    Quiz[key]["time"] = "0";
                                    Quiz[key]["question"] = "";
                                } else {
                                    // While letters remain hidden, the bonus drops by minus-bonus
                                    // per hint, floored at zero, e.g. bonus 10 and minus-bonus 3
                                    // give 7, 4, 1, then 0.
                                    Quiz[key]["time"] = "0";
                                    if (Convert.ToInt64(Quiz[key]["bonus"]) - Convert.ToInt64(settings["minus-bonus"]) <= 0) {
                                        Quiz[key]["bonus"] = "0";
                                    } else {
                                        Quiz[key]["bonus"] = Convert.ToString(Convert.ToInt64(Quiz[key]["bonus"]) - Convert.ToInt64(settings["minus-bonus"]));
                                    }

                                    // The updated prompt and reduced bonus are re-sent to the room
                                    // with the same sendquestion template used for new questions.
                                    string send_question = operatorif(messages["sendquestion"]
                                                               .Replace("<quiz:id>", Quiz[key]["id"])
                                                               .Replace("<quiz:question>", Quiz[key]["question"])
                                                               .Replace("<quiz:answer>", Quiz[key]["answer"])
                                                               .Replace("<quiz:prompt>", Quiz[key]["prompt"])
                                                               .Replace("<quiz:bonus>", Quiz[key]["bonus"]));

                                    foreach (KeyValuePair<long, LDictionary<string, string>> Val in Online) {
                                        if (Val.Value["room"] == Convert.ToString(key)) {
                                            SendMessage(Val.Key, send_question);
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the numeric code for the current Status into every status element in
        /// settings.xml, 1 for freeforchat through 13 for invisibleAll in the order below. It reads
        /// the field, so callers must set Status before calling it.
        /// </summary>
        public void Status_update() {
            XmlDocument xmldoc = new XmlDocument();
            // Unlike the timer readers, this loads by path without a custom share mode, then
            // writes the file back.
            xmldoc.Load(@".\settings.xml");
            XPathNavigator xpathnavigator = xmldoc.CreateNavigator();
            foreach (XPathNavigator xpathnav in xpathnavigator.Select("//status")) {
                // A Status with no matching case leaves the element's value unchanged, though the
                // file is still saved.
                switch (Status) {
                    case Interface.ICQStatus.freeforchat:           // На связи
                        xpathnav.SetValue("1");
                        break;
                    case Interface.ICQStatus.evil:            // Злой
                        xpathnav.SetValue("2");
                        break;
                    case Interface.ICQStatus.depression:   // Депрессия
                        xpathnav.SetValue("3");
                        break;
                    case Interface.ICQStatus.atHome:       // Дома
                        xpathnav.SetValue("4");
                        break;
                    case Interface.ICQStatus.atWork:              // На работе
                        xpathnav.SetValue("5");
                        break;
                    case Interface.ICQStatus.eating:            // Кушаю
                        xpathnav.SetValue("6");
                        break;
                    case Interface.ICQStatus.away:             // Отошел
                        xpathnav.SetValue("7");
                        break;
                    case Interface.ICQStatus.na:              // Недоступен
                        xpathnav.SetValue("8");
                        break;
                    case Interface.ICQStatus.occupied:                 // Занят
                        xpathnav.SetValue("9");
                        break;
                    case Interface.ICQStatus.dnd:              // Не беспокоить
                        xpathnav.SetValue("10");
                        break;
                    case Interface.ICQStatus.online:       // В сети
                        xpathnav.SetValue("11");
                        break;
                    case Interface.ICQStatus.invisible:        // Невидимый
                        xpathnav.SetValue("12");
                        break;
                    case Interface.ICQStatus.invisibleAll:   // Невидимый для всех
                        xpathnav.SetValue("13");
                        break;
                }
                // The save sits inside the loop, so the file is written once per status element;
                // with no status element nothing is saved.
                xmldoc.Save(@".\settings.xml");
            }
        }

        /// <summary>
        /// Every status item does the same three steps: set Status and send it to the client, check
        /// only its own menu item, then persist it with Status_update, which depends on Status
        /// already being set.
        /// </summary>
        private void готовПоболтатьToolStripMenuItem_Click(object sender, EventArgs e) {
            // Status is set before Status_update runs, since that method reads it to choose the
            // code written, here 1.
            Status = Interface.ICQStatus.freeforchat;                        icq.SetStatus(Interface.ICQStatus.freeforchat);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = true;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same steps as the other status items, for evil, stored as code 2.
        /// </summary>
        private void злойToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.evil;                         icq.SetStatus(Interface.ICQStatus.evil);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = true;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same pattern, depression, stored as code 3; only this item ends up checked.
        /// </summary>
        private void депрессияToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.depression;                icq.SetStatus(Interface.ICQStatus.depression);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = true;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same pattern, atHome, stored as code 4.
        /// </summary>
        private void домаToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.atHome;                    icq.SetStatus(Interface.ICQStatus.atHome);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = true;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same pattern, atWork, stored as code 5.
        /// </summary>
        private void наРаботеToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.atWork;                       icq.SetStatus(Interface.ICQStatus.atWork);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = true;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same pattern, eating, stored as code 6.
        /// </summary>
        private void кушаюToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.eating;                         icq.SetStatus(Interface.ICQStatus.eating);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = true;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same pattern, away, stored as code 7.
        /// </summary>
        private void отошелToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.away;                      icq.SetStatus(Interface.ICQStatus.away);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = true;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same pattern, na, stored as code 8.
        /// </summary>
        private void недоступенToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.na;                       icq.SetStatus(Interface.ICQStatus.na);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = true;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same pattern, occupied, stored as code 9.
        /// </summary>
        private void занятToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.occupied;                  icq.SetStatus(Interface.ICQStatus.occupied);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = true;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same pattern, dnd, stored as code 10.
        /// </summary>
        private void неБеспокоитьToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.dnd;                       icq.SetStatus(Interface.ICQStatus.dnd);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = true;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same pattern, online, stored as code 11.
        /// </summary>
        private void вСетиToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.online;                    icq.SetStatus(Interface.ICQStatus.online);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = true;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same pattern, invisible, stored as code 12.
        /// </summary>
        private void невидимыйToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.invisible;                 icq.SetStatus(Interface.ICQStatus.invisible);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = true;
            невидимыйДляВсехToolStripMenuItem.Checked = false;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Same pattern, invisibleAll, stored as code 13; each handler clears the other twelve
        /// checks itself, so adding a status means updating every handler.
        /// </summary>
        private void невидимыйДляВсехToolStripMenuItem_Click(object sender, EventArgs e) {
            Status = Interface.ICQStatus.invisibleAll;                icq.SetStatus(Interface.ICQStatus.invisibleAll);
            #region [Status]
            готовПоболтатьToolStripMenuItem.Checked = false;
            злойToolStripMenuItem.Checked = false;
            депрессияToolStripMenuItem.Checked = false;
            домаToolStripMenuItem.Checked = false;
            наРаботеToolStripMenuItem.Checked = false;
            кушаюToolStripMenuItem.Checked = false;
            отошелToolStripMenuItem.Checked = false;
            недоступенToolStripMenuItem.Checked = false;
            занятToolStripMenuItem.Checked = false;
            неБеспокоитьToolStripMenuItem.Checked = false;
            вСетиToolStripMenuItem.Checked = false;
            невидимыйToolStripMenuItem.Checked = false;
            невидимыйДляВсехToolStripMenuItem.Checked = true;
            #endregion
            Status_update();
        }

        /// <summary>
        /// Opens the message editor as a child window of this form and fills its grid from
        /// messages.xml, one row per message with type and value.
        /// </summary>
        private void редакторСообщенийToolStripMenuItem_Click(object sender, EventArgs e) {
            messageEditor.MdiParent = this;
            XmlDocument xmldoc = new XmlDocument();
            FileStream filestream = new FileStream(@".\data\messages.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                xmldoc.Load(filestream);
            filestream.Close();

            // Rows are appended to whatever the grid already holds, pairing type and value
            // elements by index as in the timer readers.
            XmlNodeList xmlnodelist = xmldoc.GetElementsByTagName("message");
            for (int i = 0; i < xmlnodelist.Count; i++) {
                // Newlines in a value are replaced with the <line:new> token before the value is
                // placed in the grid cell.
                messageEditor.dataGridView1.Rows.Add(xmldoc.GetElementsByTagName("type")[i].InnerText,
                                                     xmldoc.GetElementsByTagName("value")[i].InnerText.Replace(Environment.NewLine, "<line:new>"));
            }

            messageEditor.Show();
        }

        #endregion
    }
}
