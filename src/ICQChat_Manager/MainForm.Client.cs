/*
 * Main-window code that links an ICQ client object (icq) to the form's menus, log window and
 * settings files. Connect reads the UIN and password from .\settings.xml, configures icq and
 * starts the connection. icq then reports back through icq_onConnect, icq_onDisconnect and
 * icq_onError, which move themselves onto the UI thread before touching controls and then raise
 * the form's own events. RefreshAndFixDatabase and update route every UI call through Invoke,
 * while LogAdd and SetStatus touch controls directly and need the UI thread. operatorif is a
 * standalone evaluator for strpos, substr, len and if/else/endif tags, and GetTypes lists exported
 * types of an assembly file that implement a given interface.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ICQLibrary_NET;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Text;
using Interface;
using System.Text.RegularExpressions;
using System.Net.Cache;
using System.Threading;
using System.Net;
using System.Media;
using System.Security.Principal;
using Components;
using System.Linq;

namespace ICQChat_Manager
{
    public partial class MainForm : Form, IResult
    {
        /// <summary>
        /// Список классов выбранной сборки
        /// </summary>
        /// <param name="assemblyFileName">Путь и имя файла для разбора</param>
        /// <param name="interfaceFilter">Необходимый интерфейс</param>
        private static IEnumerable<string> GetTypes(string assemblyFileName, Type interfaceFilter, AppDomain domain)
        {
            // Loads the assembly into the supplied AppDomain using the name read from the file.
            // Because this is an iterator, nothing is loaded until the caller first enumerates the
            // result, so a bad path or an unloadable file throws at that point and not at the
            // call.
            var asm = domain.Load(AssemblyName.GetAssemblyName(assemblyFileName));
            if (asm != null)
                foreach (var type in asm.GetExportedTypes())
                    foreach (var i in type.GetInterfaces())
                        if (i == interfaceFilter)
                        {
                            // Only the short type name is yielded, not the namespace-qualified
                            // one. A match needs the interface to be the very same Type as
                            // interfaceFilter.
                            yield return type.Name;
                        }
        }
        #region Database
        private void RefreshAndFixDatabase()
        {
            try
            {
                int fix = 0;
                int errors = 0;
                // bdvers only selects which warning text is shown below. Repair happens whether or
                // not the root's version attribute matches the form's version field.
                bool bdvers = false;
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(".\\data\\users.xml");
                if (xDoc.DocumentElement.GetAttribute("version") == Convert.ToString(version))
                {
                    bdvers = true;
                }
                // The document's top-level children include the XML declaration as well as the
                // root. Only nodes that have children pass the next check, so the records examined
                // are the direct children of such nodes.
                foreach (XmlNode node in xDoc.ChildNodes)
                {
                    if(node.HasChildNodes)
                    {
                        for(int i = 0;i < node.ChildNodes.Count;i++)
                        {
                            // SelectNodes with a bare name looks only at direct children, so a
                            // required element nested deeper inside the record does not count as
                            // present.
                            if (node.ChildNodes[i].SelectNodes("regtimestamp").Count == 0 || node.ChildNodes[i].SelectNodes("nick").Count == 0 || node.ChildNodes[i].SelectNodes("group").Count == 0 || node.ChildNodes[i].SelectNodes("personalinfo").Count == 0 || node.ChildNodes[i].SelectNodes("name").Count == 0 || node.ChildNodes[i].SelectNodes("sex").Count == 0 || node.ChildNodes[i].SelectNodes("city").Count == 0 || node.ChildNodes[i].SelectNodes("money").Count == 0 || node.ChildNodes[i].SelectNodes("status").Count == 0 || node.ChildNodes[i].SelectNodes("ignorepm").Count == 0 || node.ChildNodes[i].SelectNodes("blocknick").Count == 0)
                            {
                                // fix becomes 1 on the first damaged record, so the warning is
                                // logged and shown once, however many records are damaged.
                                if(fix == 0)
                                {
                                    this.Invoke(new LogAddDelegate(LogAdd), "Информация", "Проверка базы данных пользователей... ERROR");
                                    if(bdvers)
                                    {
                                        this.Invoke(new MethodInvoker(delegate
                                        {
                                            this.LogAdd("Предупреждение", "Текущая версия базы данных пользователей устарела!\r\nБаза данных будет исправлена автоматически.");
                                            this.ErrorMessage(errorBox, 320, 13, "Найдены ошибки в базе данных пользователей.\nБаза данных будет исправлена автоматически.");
                                        }));
                                    } else
                                    {
                                        this.Invoke(new MethodInvoker(delegate
                                        {
                                            this.LogAdd("Предупреждение", "База данных пользователей устарела!\r\nБаза данных будет исправлена автоматически.");
                                            this.ErrorMessage(errorBox, 320, 13, "База данных пользователей устарела!\nБаза данных будет исправлена автоматически.");
                                        }));
                                    }
                                    // From here on the missing elements of this and every later
                                    // damaged record are added without further warnings.
                                    fix = 1;
                                }
                                // errors grows by one per appended element, not per record. For
                                // example, a record lacking sex and money gets two new elements,
                                // each with text 0, and adds 2 to errors.
                                if(fix == 1)
                                {
                                    // Missing elements are appended at the end of the record with
                                    // these defaults: regtimestamp 0, nick Unknown, group 1,
                                    // personalinfo 1, sex 0, money 0, blocknick 0. name, city,
                                    // status and ignorepm are left empty.
                                    if (node.ChildNodes[i].SelectNodes("regtimestamp").Count == 0)
                                    {
                                        XmlNode regtimestamp = xDoc.CreateElement("regtimestamp");
                                        regtimestamp.InnerText = "0";
                                        node.ChildNodes[i].AppendChild(regtimestamp);
                                        errors++;
                                    }
                                    if (node.ChildNodes[i].SelectNodes("nick").Count == 0)
                                    {
                                        XmlNode nick = xDoc.CreateElement("nick");
                                        nick.InnerText = "Unknown";
                                        node.ChildNodes[i].AppendChild(nick);
                                        errors++;
                                    }
                                    if (node.ChildNodes[i].SelectNodes("group").Count == 0)
                                    {
                                        XmlNode group = xDoc.CreateElement("group");
                                        group.InnerText = "1";
                                        node.ChildNodes[i].AppendChild(group);
                                        errors++;
                                    }
                                    if (node.ChildNodes[i].SelectNodes("personalinfo").Count == 0)
                                    {
                                        XmlNode personalinfo = xDoc.CreateElement("personalinfo");
                                        personalinfo.InnerText = "1";
                                        node.ChildNodes[i].AppendChild(personalinfo);
                                        errors++;
                                    }
                                    if (node.ChildNodes[i].SelectNodes("name").Count == 0)
                                    {
                                        XmlNode name = xDoc.CreateElement("name");
                                        name.InnerText = "";
                                        node.ChildNodes[i].AppendChild(name);
                                        errors++;
                                    }
                                    if (node.ChildNodes[i].SelectNodes("sex").Count == 0)
                                    {
                                        XmlNode sex = xDoc.CreateElement("sex");
                                        sex.InnerText = "0";
                                        node.ChildNodes[i].AppendChild(sex);
                                        errors++;
                                    }
                                    if (node.ChildNodes[i].SelectNodes("city").Count == 0)
                                    {
                                        XmlNode city = xDoc.CreateElement("city");
                                        city.InnerText = "";
                                        node.ChildNodes[i].AppendChild(city);
                                        errors++;
                                    }
                                    if (node.ChildNodes[i].SelectNodes("money").Count == 0)
                                    {
                                        XmlNode money = xDoc.CreateElement("money");
                                        money.InnerText = "0";
                                        node.ChildNodes[i].AppendChild(money);
                                        errors++;
                                    }
                                    if (node.ChildNodes[i].SelectNodes("status").Count == 0)
                                    {
                                        XmlNode status = xDoc.CreateElement("status");
                                        status.InnerText = "";
                                        node.ChildNodes[i].AppendChild(status);
                                        errors++;
                                    }
                                    if (node.ChildNodes[i].SelectNodes("ignorepm").Count == 0)
                                    {
                                        XmlNode ignorepm = xDoc.CreateElement("ignorepm");
                                        ignorepm.InnerText = "";
                                        node.ChildNodes[i].AppendChild(ignorepm);
                                        errors++;
                                    }
                                    if (node.ChildNodes[i].SelectNodes("blocknick").Count == 0)
                                    {
                                        XmlNode blocknick = xDoc.CreateElement("blocknick");
                                        blocknick.InnerText = "0";
                                        node.ChildNodes[i].AppendChild(blocknick);
                                        errors++;
                                    }
                                }
                            }
                        }
                    }
                }
                // The file is written back only when at least one element was added, so an intact
                // database is never rewritten.
                if (fix == 1)
                {
                    xDoc.Save(".\\data\\users.xml");
                    // errors is the total number of elements added across all records.
                    base.Invoke(new LogAddDelegate(LogAdd), "Информация", "Исправлено ошибок: " + Convert.ToString(errors));
                    base.Invoke(new MethodInvoker(delegate
                    {
                        this.LogAdd("Предупреждение", "Автоматическое исправление базы данных пользователей успешно выполнена.");
                        this.ErrorMessage(errorBox, 320, 13, "База данных пользователей исправлена.");
                    }));
                } else if (fix == 0)
                {
                    base.Invoke(new LogAddDelegate(LogAdd), "Информация", "Проверка базы данных пользователей... OK");
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing or malformed file, logs FAIL together with the
                // outdated-database warning. The exception is one whose message contains the word
                // Invoke, which is logged as OK instead.
                if (ex.Message.IndexOf("Invoke") == -1)
                {
                    this.Invoke(new LogAddDelegate(LogAdd), "Информация", "Проверка базы данных пользователей... FAIL");
                    this.Invoke(new MethodInvoker(delegate
                    {
                        this.LogAdd("Предупреждение", "База данных пользователей устарела!\r\nБаза данных будет исправлена автоматически.");
                        this.ErrorMessage(errorBox, 320, 13, "База данных пользователей устарела!\nБаза данных будет исправлена автоматически.");
                    }));
                } else
                {
                    this.Invoke(new LogAddDelegate(LogAdd), "Информация", "Проверка базы данных пользователей... OK");
                }
            }
        }
        #endregion
        /// <summary>
        /// Passes the extra status and its text straight to the client without touching any menu.
        /// </summary>
        public void SetXStatus(ICQ.ICQXStatus xstatus, string text)
        {
            icq.SetXStatus(xstatus, text);
        }
        /// <summary>
        /// Stores the new status, sends it through icq and then marks it in the status menu. The
        /// menu changes right after icq.SetStatus returns, whatever the server later does.
        /// </summary>
        public void SetStatus(ICQStatus status)
        {
            //Меняем активный статус
            this.Status = status;
            icq.SetStatus(status);

            //Убираем все галочки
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
            невидимыйДляВсехToolStripMenuItem.Checked = false;

            
            // Each of the thirteen handled values checks exactly one of the thirteen items that
            // were just cleared. A status outside the switch leaves every item unchecked.
            switch (status)
            {
                case ICQStatus.away:
                    отошелToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.evil:
                    злойToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.depression:
                    депрессияToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.dnd:
                    неБеспокоитьToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.eating:
                    кушаюToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.freeforchat:
                    готовПоболтатьToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.atHome:
                    домаToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.invisible:
                    невидимыйToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.na:
                    недоступенToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.occupied:
                    занятToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.online:
                    вСетиToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.invisibleAll:
                    невидимыйДляВсехToolStripMenuItem.Checked = true;
                    break;
                case ICQStatus.atWork:
                    наРаботеToolStripMenuItem.Checked = true;
                    break;
            }
            // Status_update runs after the menu is set, so it sees this.Status already changed.
            Status_update();
        }
        #region Update
        /// <summary>
        /// Runs an update check only when a general section of .\settings.xml has checkupdate set
        /// to 1. It reports the outcome as a tray balloon via Invoke, so it is meant for a worker
        /// thread.
        /// </summary>
        public void update()
        {
            try
            {
                XmlDocument configXml = new XmlDocument();
                // The share flags let other code keep writing or deleting settings.xml while this
                // read is open. The stream is closed as soon as the document is loaded.
                FileStream fsLoad = new FileStream(".\\settings.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                configXml.Load(fsLoad);
                fsLoad.Close();

                XmlNodeList nodelistgen = configXml.GetElementsByTagName("general");
                foreach (XmlNode node in nodelistgen)
                {
                    // A missing checkupdate element throws and lands in the catch, which reports
                    // the check as unavailable. A value other than 1 ends the method without any
                    // balloon.
                    if (node["checkupdate"].InnerText == "1")
                    {
                        WebClient webclient = new WebClient();
                        // Caching is turned off, so every check downloads a fresh copy from
                        // updateurl instead of reusing a stored response.
                        webclient.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                        webclient.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; Win64; x64; Trident/4.0; Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1) ; .NET CLR 2.0.50727; SLCC2; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; Tablet PC 2.0; .NET4.0C; .NET4.0E)");
                        XmlDocument updateXml = new XmlDocument();
                        updateXml.LoadXml(webclient.DownloadString(updateurl));
                        // The /general/version text holds a number as UTF-8 encoded in Base64. If
                        // it decodes to 105 and version is 104, the new-update balloon is shown;
                        // if it decodes to 104 or lower, no update is reported. A missing node,
                        // bad Base64 or non-numeric text all throw into the catch.
                        if (Convert.ToInt32(Encoding.UTF8.GetString(Convert.FromBase64String(updateXml.SelectSingleNode("/general/version").InnerText))) <= version)
                        {
                            Invoke(new MethodInvoker(() => notifyIcon1.ShowBalloonTip(25, "ICQChat Manager", "Новых обновлений не обнаружено.", ToolTipIcon.Info)));
                        }
                        else
                        {
                            Invoke(new MethodInvoker(() => notifyIcon1.ShowBalloonTip(25, "ICQChat Manager", "Доступно новое обновление, посетите официальный сайт программы.", ToolTipIcon.Info)));
                        }
                        // Only the first general section that has checking turned on is used.
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while reading settings, downloading or parsing ends in this single
                // error balloon.
                Invoke(new MethodInvoker(() => notifyIcon1.ShowBalloonTip(25, "ICQChat Manager", "Проверка обновлений недоступна.", ToolTipIcon.Error)));
            }
        }
        #endregion

        #region Юзер конфигурации
        /// <summary>
        /// Evaluates a small template language inside line in four phases. It first tags each
        /// if/else/endif set with a shared random key, then replaces strpos, substr and len calls
        /// with their results, then resolves if/else blocks, and finally resolves if blocks without
        /// else. Conditions compare literal text only; no variables are looked up here.
        /// </summary>
        public string operatorif(string line)
        {
            #region Условие проверки значения
            // These three matches come from the line before any tagging, and they are recomputed
            // at the end of each pass of the function loop below. The strpos pattern also absorbs
            // an optional <? and ?> around the call, so they disappear along with it.
            Match match_strpos = new Regex(@"(<\?)?\s*strpos\s*\(\s*(?<start_char_1>['""])?(?<input>(?(start_char_1).*?['""]|.*?))['""]?\s*,\s*(?<start_char_2>['""])?(?<value>(?(start_char_2).*?['""]|.*?))['""]?\s*\)\s*(\?>)?").Match(line);
            Match match_substr = new Regex(@"substr\s*\(\s*(?<start_char>['""])?(?<value>(?(start_char).*?['""]|.*?))['""]?\s*,\s*(?<start>.*?)\s*,\s*(?<lenght>.*?)\s*\)").Match(line);
            Match match_len = new Regex(@"len\s*\(\s*(?<start_char>['""])?(?<value>(?(start_char).*?['""]|.*?))['""]?\s*\)").Match(line);
            Random random = new Random();
            // Tags are keyed from the innermost block outward: the last <?if( is paired with the
            // first <?endif?> after it, which handles nesting. For example, with a draw of 123,
            // "<?if(a)?>X<?else?>Y<?endif?>" becomes "<?if_123(a)?>X<?else_123?>Y<?endif_123?>".
            while(line.Contains("<?if(") && line.Contains("<?endif?>"))
            {
                // Keys are the numbers 0 to 99998 written as text.
                string replacesymbol = Convert.ToString(random.Next(99999));
                int pos = line.LastIndexOf("<?if(");
                line = line.Remove(pos, "<?if(".Length).Insert(pos, "<?if_"+replacesymbol+"(");
                int pos2 = line.IndexOf("<?endif?>", pos);
                // By this point the if has already been renamed. When no endif follows it, the
                // loop stops, and any earlier untagged <?if( stays as written.
                if (pos2 == -1) break;
                line = line.Remove(pos2, "<?endif?>".Length).Insert(pos2, "<?endif_" + replacesymbol + "?>");
                // An else is claimed only when the first <?else?> after the if lies before this
                // block's endif; IndexOf returns -1 when there is none, which fails the first
                // test. Inner blocks are tagged first, so their else markers are already renamed
                // and cannot be taken by an outer block.
                if (line.LastIndexOf("<?if_" + replacesymbol + "(") < line.IndexOf("<?else?>", pos))
                {
                    if (line.IndexOf("<?else?>", pos) < line.LastIndexOf("<?endif_" + replacesymbol + "?>"))
                    {
                        int pos3 = line.IndexOf("<?else?>", pos);
                        line = line.Remove(pos3, "<?else?>".Length).Insert(pos3, "<?else_" + replacesymbol + "?>");
                    }
                }
            }
            // Each pass handles one match of each function, and the loop repeats until none of the
            // three patterns matches, so calls nested inside others resolve over several passes. A
            // pass uses matches found before it began, so if an earlier replacement in the same
            // pass removes a later match's text, that Replace does nothing and the next pass
            // matches again.
            while (match_strpos.Success || match_substr.Success || match_len.Success)
            {
                
                if (match_strpos.Success)
                {
                    string input = null;
                    // With a leading quote, the lazy group ends with the closing quote, which is
                    // cut off here. Unquoted arguments are taken as they stand, with surrounding
                    // spaces kept out by the pattern.
                    if (match_strpos.Groups["start_char_1"].Value == "'" || match_strpos.Groups["start_char_1"].Value == "\"")
                    {
                        if (match_strpos.Groups["input"].Value[match_strpos.Groups["input"].Length-1] == '\'' || match_strpos.Groups["input"].Value[match_strpos.Groups["input"].Length - 1] == '"')
                        {
                            input = match_strpos.Groups["input"].Value.Substring(0,match_strpos.Groups["input"].Value.Length-1);
                        } else
                        {
                            input = match_strpos.Groups["input"].Value;
                        }
                    }
                    else
                    {
                        input = match_strpos.Groups["input"].Value;
                    }
                    string value = null;
                    if (match_strpos.Groups["start_char_2"].Value == "'" || match_strpos.Groups["start_char_2"].Value == "\"")
                    {
                        if (match_strpos.Groups["value"].Value[match_strpos.Groups["value"].Length - 1] == '\'' || match_strpos.Groups["value"].Value[match_strpos.Groups["value"].Length - 1] == '"')
                        {
                            value = match_strpos.Groups["value"].Value.Substring(0, match_strpos.Groups["value"].Value.Length - 1);
                        }
                        else
                        {
                            value = match_strpos.Groups["value"].Value;
                        }
                    }
                    else
                    {
                        value = match_strpos.Groups["value"].Value;
                    }
                    // For example, strpos('hello','l') gives input hello and value l and is
                    // replaced by 2, while strpos('abc','z') becomes -1. string.Replace swaps
                    // every identical copy of the call text in the line at once.
                    if (input.Contains(value))
                    {
                        line = line.Replace(match_strpos.Value, Convert.ToString(input.IndexOf(value)));
                    }
                    else
                    {
                        line = line.Replace(match_strpos.Value, "-1");
                    }
                }
                if (match_substr.Success)
                {
                    string value = null;
                    if (match_substr.Groups["start_char"].Value == "'" || match_substr.Groups["start_char"].Value == "\"")
                    {
                        if (match_substr.Groups["value"].Value[match_substr.Groups["value"].Length - 1] == '\'' || match_substr.Groups["value"].Value[match_substr.Groups["value"].Length - 1] == '"')
                        {
                            value = match_substr.Groups["value"].Value.Substring(0, match_substr.Groups["value"].Value.Length - 1);
                        }
                        else
                        {
                            value = match_substr.Groups["value"].Value;
                        }
                    }
                    else
                    {
                        value = match_substr.Groups["value"].Value;
                    }
                    // start and length must be plain digit strings. Anything else, such as a
                    // negative number, turns the whole call into an empty string.
                    if (Regex.Match(match_substr.Groups["start"].Value, @"^(\d+)$").Success && Regex.Match(match_substr.Groups["lenght"].Value, @"^(\d+)$").Success)
                    {
                        // When the range fits, substr('abcdef',1,3) becomes bcd. When it does not,
                        // as in substr('abc',2,5), the whole value abc is kept. A digit string too
                        // long for Int64 throws from Convert.ToInt64.
                        if (Convert.ToInt64(match_substr.Groups["start"].Value) <= value.Length && Convert.ToInt64(match_substr.Groups["start"].Value) + Convert.ToInt64(match_substr.Groups["lenght"].Value) <= value.Length)
                        {
                            line = line.Replace(match_substr.Value, value.Substring(Convert.ToInt32(match_substr.Groups["start"].Value), Convert.ToInt32(match_substr.Groups["lenght"].Value)));
                        }
                        else
                        {
                            line = line.Replace(match_substr.Value, value);
                        }
                    }
                    else
                    {
                        line = line.Replace(match_substr.Value, "");
                    }
                }
                if (match_len.Success)
                {
                    string value = null;
                    if (match_len.Groups["start_char"].Value == "'" || match_len.Groups["start_char"].Value == "\"")
                    {
                        if (match_len.Groups["value"].Value[match_len.Groups["value"].Length - 1] == '\'' || match_len.Groups["value"].Value[match_len.Groups["value"].Length - 1] == '"')
                        {
                            value = match_len.Groups["value"].Value.Substring(0, match_len.Groups["value"].Value.Length - 1);
                        }
                        else
                        {
                            value = match_len.Groups["value"].Value;
                        }
                    }
                    else
                    {
                        value = match_len.Groups["value"].Value;
                    }
                    // For example, len('abc') becomes 3, because the quotes are stripped before
                    // counting.
                    line = line.Replace(match_len.Value, Convert.ToString(value.Length));
                }
                match_strpos = new Regex(@"(<\?)?\s*strpos\s*\(\s*(?<start_char_1>['""])?(?<input>(?(start_char_1).*?['""]|.*?))['""]?\s*,\s*(?<start_char_2>['""])?(?<value>(?(start_char_2).*?['""]|.*?))['""]?\s*\)\s*(\?>)?").Match(line);
                match_substr = new Regex(@"substr\s*\(\s*(?<start_char>['""])?(?<value>(?(start_char).*?['""]|.*?))['""]?\s*,\s*(?<start>.*?)\s*,\s*(?<lenght>.*?)\s*\)").Match(line);
                match_len = new Regex(@"len\s*\(\s*(?<start_char>['""])?(?<value>(?(start_char).*?['""]|.*?))['""]?\s*\)").Match(line);
            }
            #endregion
            #region Условие True/False (!)
            // matches is shared by both block loops, and each loop ends when its pattern finds
            // nothing.
            Match matches;
            do
            {
                // The key comes from the first remaining else tag. When none is left, the key is
                // empty, the built pattern cannot match a numbered tag, and the loop ends.
                string key = new Regex(@"(?s)<\?else_(?<key>.*?)\?>").Match(line).Groups["key"].Value;
                // The true and false parts are greedy, so they run to the last else and endif that
                // carry this key; with distinct keys that pins down a single block. data is lazy
                // and stops at the first )?>.
                string regex = @"(?s)<\?if_" + key + @"\((?<data>.*?)\)\?>(?<true>.*)<\?else_" + key + @"\?>(?<false>.*)<\?endif_" + key + @"\?>";
                matches = new Regex(regex).Match(line);
                if (matches.Success)
                {
                    string data = matches.Groups["data"].Value;
                    // A leading ! negates the condition. In the x='y' form, the text after ! is
                    // compared with y: "!52='52'" picks the false branch, and "!var='52'" picks
                    // the true branch. Without an = part, a lone ! picks true and any other
                    // negated text picks false.
                    if (matches.Groups["data"].Value.IndexOf("!") == 0) //<?if(!var='52')?>Var is not 52<?else?>Var is 52<?endif?>
                    {
                        Match confmatch = new Regex(@"(?s)(?<data>.*)=['""](?<value>.*)['""]").Match(matches.Groups["data"].Value);
                        if (confmatch.Success)
                        {
                            if (confmatch.Groups["data"].Value.IndexOf("!") == 0)
                            {
                                if (confmatch.Groups["data"].Value.Substring(1) == confmatch.Groups["value"].Value)
                                {
                                    // The chosen branch text is passed to Regex.Replace as a
                                    // replacement pattern, so $ sequences in it are read as
                                    // substitution tokens rather than copied literally.
                                    line = Regex.Replace(line, regex, matches.Groups["false"].Value);
                                }
                                else
                                {
                                    line = Regex.Replace(line, regex, matches.Groups["true"].Value);
                                }
                            }
                            else
                            {
                                if (confmatch.Groups["data"].Value != confmatch.Groups["value"].Value)
                                {
                                    line = Regex.Replace(line, regex, matches.Groups["false"].Value);
                                }
                                else
                                {
                                    line = Regex.Replace(line, regex, matches.Groups["true"].Value);
                                }
                            }
                            
                        }
                        else
                        {
                            if (matches.Groups["data"].Value == "!")
                            {
                                line = Regex.Replace(line, regex, matches.Groups["true"].Value);
                            }
                            else
                            {
                                line = Regex.Replace(line, regex, matches.Groups["false"].Value);
                            }
                        }
                    } else
                    {
                        // Without !, x='y' is true only when x and y are the same text, so "a='a'"
                        // is true and "a='b'" is false. A bare condition is true when it is
                        // non-empty, so an empty condition picks the false branch.
                        Match confmatch = new Regex(@"(?s)(?<data>.*)=['""](?<value>.*)['""]").Match(matches.Groups["data"].Value);
                        if (confmatch.Success)
                        {
                            if (confmatch.Groups["data"].Value != confmatch.Groups["value"].Value)
                            {
                                line = Regex.Replace(line, regex, matches.Groups["false"].Value);
                            }
                            else
                            {
                                line = Regex.Replace(line, regex, matches.Groups["true"].Value);
                            }
                        }
                        else
                        {
                            if (matches.Groups["data"].Value != "")
                            {
                                line = Regex.Replace(line, regex, matches.Groups["true"].Value);
                            }
                            else
                            {
                                line = Regex.Replace(line, regex, matches.Groups["false"].Value);
                            }
                        }
                    }
                }
            } while (matches.Success);
            #endregion
            #region Условие True/False
            do
            {
                // The key is taken from the first remaining if tag. If that tag has no endif with
                // the same key, the match fails and the loop ends, leaving any later blocks
                // unresolved.
                string key = new Regex(@"(?s)<\?if_(?<key>.*?)\((?<data>.*)\)\?>").Match(line).Groups["key"].Value;
                // These blocks have no else, so a true condition keeps the enclosed text and a
                // false one removes the whole block.
                string regex = @"(?s)<\?if_" + key + @"\((?<data>.*?)\)\?>(?<true>.*)<\?endif_" + key + @"\?>";
                matches = new Regex(regex).Match(line);
                if (matches.Success)
                {
                    string data = matches.Groups["data"].Value;
                    if (matches.Groups["data"].Value.IndexOf("!") == 0)
                    {
                        Match confmatch = new Regex(@"(?s)(?<data>.*)=['""](?<value>.*)['""]").Match(matches.Groups["data"].Value);
                        if (confmatch.Success)
                        {
                            if (confmatch.Groups["data"].Value.IndexOf("!") == 0)
                            {
                                if (confmatch.Groups["data"].Value.Substring(1) == confmatch.Groups["value"].Value)
                                {
                                    // For example, "<?if(!a='a')?>hidden<?endif?>" leaves nothing
                                    // behind.
                                    line = Regex.Replace(line, regex, "");
                                }
                                else
                                {
                                    line = Regex.Replace(line, regex, matches.Groups["true"].Value);
                                }
                            } else
                            {
                                if (confmatch.Groups["data"].Value != confmatch.Groups["value"].Value)
                                {
                                    line = Regex.Replace(line, regex, "");
                                }
                                else
                                {
                                    line = Regex.Replace(line, regex, matches.Groups["true"].Value);
                                }
                            }
                        }
                        else
                        {
                            if (matches.Groups["data"].Value == "!")
                            {
                                line = Regex.Replace(line, regex, matches.Groups["true"].Value);
                            }
                            else
                            {
                                line = Regex.Replace(line, regex, "");
                            }
                        }
                    }
                    else
                    {
                        Match confmatch = new Regex(@"(?s)(?<data>.*)=['""](?<value>.*)['""]").Match(matches.Groups["data"].Value);
                        if (confmatch.Success)
                        {
                            if (confmatch.Groups["data"].Value != confmatch.Groups["value"].Value)
                            {
                                line = Regex.Replace(line, regex, "");
                            }
                            else
                            {
                                line = Regex.Replace(line, regex, matches.Groups["true"].Value);
                            }
                        }
                        else
                        {
                            if (matches.Groups["data"].Value != "")
                            {
                                line = Regex.Replace(line, regex, matches.Groups["true"].Value);
                            }
                            else
                            {
                                line = Regex.Replace(line, regex, "");
                            }
                        }
                    }
                }
            } while (matches.Success);
            #endregion
            // Tags that could not be resolved remain in the returned text.
            return line;
        }
        #endregion

        #region Подключение
        /// <summary>
        /// Does nothing while icq.KeepAlive is true. Otherwise it reads the general section of
        /// .\settings.xml, requires a UIN and password, configures icq and starts connecting with
        /// the stored extended status, its text and the current Status.
        /// </summary>
        public void Connect()
        {
            if (icq.KeepAlive == false)
            {
                Dictionary<string, string> dataset = new Dictionary<string, string>();
                XmlDocument configXml = new XmlDocument();
                FileStream fsLoad = new FileStream(".\\settings.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                configXml.Load(fsLoad);
                fsLoad.Close();
                
                XmlNodeList nodelistgen = configXml.GetElementsByTagName("general");
                // With several general sections, the last one wins. A missing element throws
                // NullReferenceException, and having no general section makes the uin lookup below
                // throw KeyNotFoundException; neither is caught here.
                foreach (XmlNode node in nodelistgen)
                {
                    dataset["autoroom"] = node["autoroom"].InnerText;
                    dataset["uin"] = node["uin"].InnerText;
                    dataset["password"] = node["password"].InnerText;
                    dataset["kicktimeoutactive"] = node["kicktimeoutactive"].InnerText;
                    dataset["kicktimeout"] = node["kicktimeout"].InnerText;
                    dataset["warningkick"] = node["warningkick"].InnerText;
                    dataset["quiz"] = node["quiz"].InnerText;
                    dataset["quiztime"] = node["quiztime"].InnerText;
                }
                // An empty UIN or password stops the method here with a message box, before icq is
                // changed.
                if (dataset["uin"] == "" || dataset["password"] == "")
                {
                    MessageBox.Show("Для подключения требуется ввести UIN и пароль.", "ICQChat Manager", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                else
                {
                    icq.Server = server;
                    icq.Port = port;
                    // The UIN must be numeric; otherwise Convert.ToInt64 throws FormatException
                    // after Server and Port have already been set.
                    icq.UIN = Convert.ToInt64(dataset["uin"]);
                    icq.Password = dataset["password"];
                    icq.connect(xstatus, xstatustext, this.Status);
                    this.Text = "ICQChat Manager [Подключение...]";
                    // Both pairs of connect/disconnect items are switched as soon as connect is
                    // called, before any reply arrives. The client callbacks below later switch
                    // only the first pair back.
                    подключитьсяToolStripMenuItem.Enabled = false;
                    отключитьсяToolStripMenuItem.Enabled = true;
                    подключитьсяToolStripMenuItem1.Enabled = false;
                    отключитьсяToolStripMenuItem1.Enabled = true;
                    // Called from the UI thread, Invoke runs LogAdd at once on that same thread.
                    this.Invoke(new LogAddDelegate(LogAdd), "Информация", "Подключение...");

                    // ConnectingEvent is raised with null event arguments, after the UI already
                    // shows the connecting state.
                    if (ConnectingEvent != null)
                        ConnectingEvent(this, null);
                }
            }
        }
        #endregion

        #region ThreadText
        /// <summary>
        /// Sets the window caption to the given text.
        /// </summary>
        private void titletext(string text)
        {
            this.Text = text;
        }
        #endregion

        #region Лог
        /// <summary>
        /// Appends one line to the log window's textBox2, stamped with day, month, two-digit year
        /// and 24-hour time. It touches the control directly, so code on other threads reaches it
        /// through Invoke.
        /// </summary>
        public void LogAdd(string type, string text)
        {
            this.Log.textBox2.AppendText(DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + " [" + type + "]: " + text + Environment.NewLine);
        }
        /// <summary>
        /// Records a sent or received message in the log window's textBox1. When the general log
        /// setting is 1, it also appends the entry to a per-day file under .\logs\messages, and it
        /// reads settings.xml again on every call.
        /// </summary>
        private void logaddsend(string type, string uin, string text)
        {
            string log = null;
            XmlDocument configXml = new XmlDocument();
            FileStream fsLoad = new FileStream(".\\settings.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            configXml.Load(fsLoad);
            fsLoad.Close();
            
            XmlNodeList nodelistgen = configXml.GetElementsByTagName("general");
            // The last general section's log value is used. Without one, log stays null and no
            // file is written.
            foreach (XmlNode node in nodelistgen)
            {
                log = node["log"].InnerText;
            }

            this.Log.textBox1.AppendText("[" + type + "] "+uin+" ["+DateTime.Now.ToString("dd.MM.yy HH:mm:ss")+"]:" + Environment.NewLine + text + Environment.NewLine + Environment.NewLine);

            if (log == "1")
            {
                // Each missing directory level is created in turn before the file is opened.
                if (!Directory.Exists(".\\logs"))
                {
                    Directory.CreateDirectory(".\\logs");
                }
                if (!Directory.Exists(".\\logs\\messages"))
                {
                    Directory.CreateDirectory(".\\logs\\messages");
                }
                string path = ".\\logs\\messages\\";
                // The file name is the current day in dd.MM.yy form plus .txt, so each day gets
                // its own file and FileMode.Append adds to it. The stream is closed right after
                // the single write.
                StreamWriter myWriter = new StreamWriter(new FileStream(path+DateTime.Now.ToString("dd.MM.yy").ToString()+".txt", FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete));
                myWriter.Write("[" + type + "] " + uin + " [" + DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + "]:" + Environment.NewLine + text + Environment.NewLine + Environment.NewLine);
                myWriter.Close();
            }
        }
        #endregion

        #region События клиента
        /// <summary>
        /// Client callback for a completed connection. A call from another thread re-posts itself
        /// with BeginInvoke and returns, so the body always runs on the UI thread and the calling
        /// thread does not wait for it.
        /// </summary>
        private void icq_onConnect()
        {
            if (this.InvokeRequired == true)
            {
                this.BeginInvoke(new OnConDelegate(icq_onConnect));
                return;
            }

            this.Text = "ICQChat Manager [В сети]";
            подключитьсяToolStripMenuItem.Enabled = false;
            отключитьсяToolStripMenuItem.Enabled = true;
            статусToolStripMenuItem.Enabled = true;
            допСтатусToolStripMenuItem.Enabled = true;
            this.Invoke(new LogAddDelegate(LogAdd), "Информация", "Соединение установлено.");
            // On every successful connect, the log window becomes an MDI child of this form and is
            // shown.
            this.Log.MdiParent = this;
            this.Log.Show();
            // ConnectedEvent is raised last, after the UI reflects the online state.
            if (ConnectedEvent != null)
                ConnectedEvent(this, null);


        }
        /// <summary>
        /// Client callback for a closed or lost connection, moved onto the UI thread the same way
        /// as icq_onConnect.
        /// </summary>
        private void icq_onDisconnect()
        {
            if (this.InvokeRequired == true)
            {
                this.BeginInvoke(new OnConDelegate(icq_onDisconnect));
                return;
            }

            this.Text = "ICQChat Manager [Не в сети]";
            подключитьсяToolStripMenuItem.Enabled = true;
            отключитьсяToolStripMenuItem.Enabled = false;
            статусToolStripMenuItem.Enabled = false;
            допСтатусToolStripMenuItem.Enabled = false;
            // The extended-status window is hidden because status menus are disabled while
            // offline.
            setXstatusForm.Hide();
            this.Invoke(new LogAddDelegate(LogAdd), "Информация", "Соединение разорвано.");
            // The two radio buttons and the check box on the options form are both disabled and
            // unchecked.
            options.radioButton1.Enabled = false;
            options.radioButton2.Enabled = false;
            options.checkBox11.Enabled = false;
            options.radioButton1.Checked = false;
            options.radioButton2.Checked = false;
            options.checkBox11.Checked = false;

            // DisconnectedEvent is raised after all controls show the offline state.
            if (DisconnectedEvent != null)
                DisconnectedEvent(this, null);
        }
        /// <summary>
        /// Client callback for an error. It resets the UI like icq_onDisconnect, without the log
        /// line, and passes the message to threaderror on a new thread.
        /// </summary>
        private void icq_onError(string message)
        {
            if (this.InvokeRequired == true)
            {
                BeginInvoke(new ErrDelegate(icq_onError), message);
                return;
            }
            // errorThread is read without a null check, so it must already hold a Thread. An
            // earlier error thread that is still running is aborted before the field is replaced.
            if (errorThread.IsAlive)
                errorThread.Abort();
            this.Text = "ICQChat Manager [Не в сети]";
            подключитьсяToolStripMenuItem.Enabled = true;
            отключитьсяToolStripMenuItem.Enabled = false;
            статусToolStripMenuItem.Enabled = false;
            допСтатусToolStripMenuItem.Enabled = false;
            setXstatusForm.Hide();
            options.radioButton1.Enabled = false;
            options.radioButton2.Enabled = false;
            options.checkBox11.Enabled = false;
            options.radioButton1.Checked = false;
            options.radioButton2.Checked = false;
            options.checkBox11.Checked = false;
            // threaderror runs on its own named thread, so the UI thread returns at once instead
            // of waiting for it.
            errorThread = new Thread(delegate()
            {
                threaderror(message);
            });
            errorThread.Name = "ICQ Error";
            errorThread.Start();

            // DisconnectedEvent is raised for errors too, so subscribers see an error as a
            // disconnect.
            if (DisconnectedEvent != null)
                DisconnectedEvent(this, null);
        }
        #endregion
    }
}
