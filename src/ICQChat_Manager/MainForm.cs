/*
 * Runs the main window of an ICQ chat manager. The constructor reads command-line switches, then
 * either writes a default settings.xml or reads the saved extended status, its text and the
 * presence status from it, and ticks the matching status menu item. It then prepares the data and
 * log folders, loads plugin assemblies, forces a window handle, subscribes to ICQ client events
 * and starts two background threads. The ICQ event handlers re-post themselves onto the UI thread
 * with BeginInvoke before they touch controls or the log. Plugins get this form through Main(this)
 * and can reach shared state through Online, Quiz, Menu and KeepAlive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using ICQLibrary_NET;
using System.Threading;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Text;
using Interface;
using Components;
using System.Linq;

namespace ICQChat_Manager
{
    public partial class MainForm : Form, IResult
    {
        /// <summary>
        /// Turned on by the /debug switch, which also sets the same flag on the query window.
        /// </summary>
        public bool debug = false;
        /// <summary>
        /// Holds the raw number read from the xstatus element, even when it maps to no member. For
        /// example, 40 leaves xstatus at none but xstatusid at 40. It stays 0 on a first run,
        /// because only the existing-settings branch assigns it.
        /// </summary>
        public int xstatusid;
        /// <summary>
        /// Assigned only when settings.xml already exists and its status element holds a string
        /// from "1" to "13". Otherwise it keeps the enum's default value.
        /// </summary>
        public ICQStatus Status;
        private AppDomain PluginsDomain;
        private System.ComponentModel.IContainer components;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem общиеToolStripMenuItem;
        private ToolStripMenuItem настройкиToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem подключитьсяToolStripMenuItem;
        private ToolStripMenuItem отключитьсяToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem выходToolStripMenuItem;
        private ToolStripMenuItem функцииToolStripMenuItem;
        private ToolStripMenuItem логToolStripMenuItem;
        private ToolStripMenuItem отправкаСообщенияToolStripMenuItem;
        private ToolStripMenuItem справкаToolStripMenuItem;
        private ToolStripMenuItem оПрограммеToolStripMenuItem;
        private ToolStripMenuItem xMLЗапросToolStripMenuItem;
        private NotifyIcon notifyIcon1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem показатьОкноToolStripMenuItem;
        private ToolStripMenuItem скрытьОкноToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem3;
        private ToolStripMenuItem подключитьсяToolStripMenuItem1;
        private ToolStripMenuItem отключитьсяToolStripMenuItem1;
        private ToolStripSeparator toolStripMenuItem4;
        private ToolStripMenuItem выходToolStripMenuItem1;
        private ToolStripMenuItem редакторСообщенийToolStripMenuItem;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Timer timer2;
        private ToolStripMenuItem статусToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem5;
        private ToolStripMenuItem готовПоболтатьToolStripMenuItem;
        private ToolStripMenuItem злойToolStripMenuItem;
        private ToolStripMenuItem депрессияToolStripMenuItem;
        private ToolStripMenuItem домаToolStripMenuItem;
        private ToolStripMenuItem наРаботеToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem6;
        private ToolStripMenuItem кушаюToolStripMenuItem;
        private ToolStripMenuItem отошелToolStripMenuItem;
        private ToolStripMenuItem недоступенToolStripMenuItem;
        private ToolStripMenuItem занятToolStripMenuItem;
        private ToolStripMenuItem неБеспокоитьToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem7;
        private ToolStripMenuItem вСетиToolStripMenuItem;
        private ToolStripMenuItem невидимыйToolStripMenuItem;
        private ToolStripMenuItem невидимыйДляВсехToolStripMenuItem;
        private ToolStripMenuItem плагиныToolStripMenuItem;
        private ToolStripMenuItem редакторПользователейToolStripMenuItem;
        private ToolStripMenuItem редакторыToolStripMenuItem;
        private ToolStripMenuItem редакторКомнатToolStripMenuItem;
        private ToolStripMenuItem редакторГруппToolStripMenuItem;
        private ToolStripMenuItem редакторКомандToolStripMenuItem;
        private System.Windows.Forms.Timer timer3;
        private ToolStripMenuItem допСтатусToolStripMenuItem;
        /// <summary>
        /// These child windows are created with the form, before the constructor body runs, so the
        /// constructor can set their back-references and LoadPlugins can fill the plugin grid.
        /// </summary>
        private Log Log = new Log();
        private MessageEditor messageEditor = new MessageEditor();
        private MessageSend FormSendMessage = new MessageSend();
        private Query queryForm = new Query();
        private Options options = new Options();
        private AboutBox1 About = new AboutBox1();
        private Plugins PluginsBox = new Plugins();
        private UsersEditor usersEditor = new UsersEditor();
        private RoomsEditor roomsEditor = new RoomsEditor();
        private GroupsEditor groupsEditor = new GroupsEditor();
        private CommandsEditor commandsEditor = new CommandsEditor();
        private SetXStatusForm setXstatusForm = new SetXStatusForm();
        private Dictionary<long, string> Messages = new Dictionary<long, string>();
        private Random random = new Random();
        /// <summary>
        /// Connection defaults. The /server:, /port: and /timeout: switches can replace them.
        /// </summary>
        private string server = "login.icq.com";
        private int port = 5190;
        private int timeout = 200;
        /// <summary>
        /// The /update: switch replaces this with everything after its first colon.
        /// </summary>
        private string updateurl = "http://updates.example/version.xml";
        private Thread errorThread = new Thread(() => { });
        /// <summary>
        /// Plugin instances keyed by their Name. Hashtable.Add throws on a repeated name, and
        /// LoadPlugins catches that.
        /// </summary>
        public Hashtable plugins = new Hashtable();
        /// <summary>
        /// Starts as none. It changes only when an existing settings file holds a known xstatus
        /// code.
        /// </summary>
        public ICQ.ICQXStatus xstatus = ICQLibrary_NET.ICQ.ICQXStatus.none;
        public string xstatustext = "";
        /// <summary>
        /// The ICQ client. Its events are wired at the end of the constructor, after plugins have
        /// loaded.
        /// </summary>
        public ICQ icq = new ICQ();
        /// <summary>
        /// Written as the version attribute of a newly created users.xml.
        /// </summary>
        private int version = 11;

        public MainForm()
        {
            // Must run first: later steps set the Checked state of menu items that this call
            // creates.
            InitializeComponent();
            // The first element of GetCommandLineArgs is the program path. It matches no case and
            // is passed over.
            foreach (string a in Environment.GetCommandLineArgs())
            {
                // Each argument is parsed on its own. An exception, such as FormatException from
                // "/port:abc", is swallowed, so that setting keeps its default and the remaining
                // arguments are still read.
                try
                {
                    // Only the text before the first colon picks the switch. For example,
                    // "/port:6000" splits into "/port" and "6000".
                    switch (a.Split(':')[0])
                    {
                        case "/server":
                            {
                                // The value is taken only when there are exactly two parts.
                                // "/server" alone gives one part and "/server:a:b" gives three,
                                // and both leave the default.
                                if (a.Split(':').Length == 2) server = a.Split(':')[1];
                                break;
                            }

                        case "/port":
                            {
                                if (a.Split(':').Length == 2) port = Convert.ToInt32(a.Split(':')[1]);
                                break;
                            }

                        case "/timeout":
                            {
                                if (a.Split(':').Length == 2) timeout = Convert.ToInt32(a.Split(':')[1]);
                                break;
                            }

                        case "/update":
                            {
                                // Substring keeps any later colons in the value, unlike the Split
                                // used by the other switches. A bare "/update" is shorter than the
                                // prefix, so Substring throws, the catch above swallows it, and
                                // the URL is unchanged.
                                updateurl = a.Substring("/update:".Length);
                                break;
                            }

                        case "/debug":
                            {
                                // Any argument whose text before the colon is "/debug" matches,
                                // including "/debug:x".
                                debug = true;
                                queryForm.debug = true;
                                break;
                            }
                    }
                }
                catch (Exception)
                {
                }
            }
            // Gives these three windows a reference back to this form.
            setXstatusForm.mainForm = this;
            options.mainForm = this;
            FormSendMessage.mainForm = this;
            справкаToolStripMenuItem.Enabled = true;
            // First run: writes an empty settings root, reopens it with XmlDocument to add a
            // general block of defaults, and saves it. The else branch is skipped, so xstatus,
            // xstatustext and Status keep their field defaults and no status item gets ticked.
            if (!System.IO.File.Exists(".\\settings.xml"))
            {
                // WriteEndDocument closes the still-open settings element, so the file holds just
                // an empty settings root until it is reloaded below.
                XmlTextWriter writer = new XmlTextWriter(".\\settings.xml", Encoding.UTF8);
                writer.WriteStartDocument();
                writer.WriteStartElement("settings");
                writer.WriteEndDocument();
                writer.Close();
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(".\\settings.xml");
                XmlNode root = xmlDoc.CreateElement("general");
                xmlDoc.DocumentElement.AppendChild(root);
                XmlNode newElement = xmlDoc.CreateElement("uin");
                newElement.InnerText = "0";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("password");
                newElement.InnerText = "";
                root.AppendChild(newElement);
                // Flag settings are stored as the strings "1" or "0". The authorization handler
                // below compares autoacceptauth and sendauthreply against "1".
                newElement = xmlDoc.CreateElement("kicktimeoutactive");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("kicktimeout");
                newElement.InnerText = "900";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("warningkick");
                newElement.InnerText = "780";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("quiz");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("quiztime");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("bonus");
                newElement.InnerText = "20";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("minus-bonus");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("antimate");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("antimate-char");
                newElement.InnerText = "[мат]";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("changeroom");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("autoroom");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("checkupdate");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("admins");
                newElement.InnerText = "";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("log");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("status");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("antifloodactive");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("antifloodtime");
                newElement.InnerText = "5";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("autoacceptauth");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("autoacceptauth");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("sendauthreply");
                newElement.InnerText = "1";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("textauthreply");
                newElement.InnerText = "";
                root.AppendChild(newElement);
                // Code 0 maps to ICQXStatus.none when the file is read on a later start.
                newElement = xmlDoc.CreateElement("xstatus");
                newElement.InnerText = "0";
                root.AppendChild(newElement);
                newElement = xmlDoc.CreateElement("xstatustext");
                newElement.InnerText = "";
                root.AppendChild(newElement);
                // Saving over the same path replaces the file that the XmlTextWriter produced with
                // the full default structure.
                xmlDoc.Save(".\\settings.xml");
            }
            else
            {
                // XPathDocument gives a read-only view. The "//name" expressions match elements
                // with that exact name anywhere in the file, and only the first match is used.
                XPathDocument doc = new XPathDocument(".\\settings.xml");
                XPathNavigator nav = doc.CreateNavigator();
                XPathExpression expr = XPathExpression.Compile("//xstatus");
                XPathNodeIterator vals = nav.Select(expr);

                vals.MoveNext();
                // Codes 0 to 35 map in order to the ICQXStatus members below, and any other number
                // falls to none. For example, a stored 12 gives listen_to_the_music and 23 gives
                // beerrr.
                switch (Convert.ToInt32(vals.Current.ToString()))
                {
                    case 0:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.none;
                        break;
                    case 1:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.angry;
                        break;
                    case 2:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.taking_a_pill;
                        break;
                    case 3:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.sick;
                        break;
                    case 4:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.sleeping;
                        break;
                    case 5:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.surebroak;
                        break;
                    case 6:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.smoking;
                        break;
                    case 7:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.i_dr;
                        break;
                    case 8:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.eating;
                        break;
                    case 9:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.watching_tv;
                        break;
                    case 10:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.meeting;
                        break;
                    case 11:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.coffe;
                        break;
                    case 12:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.listen_to_the_music;
                        break;
                    case 13:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.business_lunch;
                        break;
                    case 14:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.shave;
                        break;
                    case 15:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.shit;
                        break;
                    case 16:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.having_fun;
                        break;
                    case 17:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.on_the_phone;
                        break;
                    case 18:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.gaming;
                        break;
                    case 19:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.studying;
                        break;
                    case 20:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.shopping;
                        break;
                    case 21:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.feeling_good;
                        break;
                    case 22:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.feeling_sad;
                        break;
                    case 23:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.beerrr;
                        break;
                    case 24:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.thinking;
                        break;
                    case 25:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.fishing;
                        break;
                    case 26:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.typing;
                        break;
                    case 27:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.cooking;
                        break;
                    case 28:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.beer;
                        break;
                    case 29:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.writing;
                        break;
                    case 30:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.flirting;
                        break;
                    case 31:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.smiling;
                        break;
                    case 32:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.rofl;
                        break;
                    case 33:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.love;
                        break;
                    case 34:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.sex;
                        break;
                    case 35:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.question;
                        break;
                    default:
                        xstatus = ICQLibrary_NET.ICQ.ICQXStatus.none;
                        break;
                }
                // Parses the same node again, so the raw code is kept whatever the switch chose.
                xstatusid = Convert.ToInt32(vals.Current.ToString());

                // A new navigator is made for each query over the same loaded document.
                nav = doc.CreateNavigator();
                expr = XPathExpression.Compile("//xstatustext");
                vals = nav.Select(expr);
                vals.MoveNext();
                xstatustext = vals.Current.ToString();

                nav = doc.CreateNavigator();
                expr = XPathExpression.Compile("//status");
                vals = nav.Select(expr);
                vals.MoveNext();
                // The match is on the exact string, so " 11" or "14" matches no case and leaves
                // Status unchanged. For example, "11" gives online and "13" gives invisibleAll.
                switch (vals.Current.ToString())
                {
                    case "1":
                        Status = ICQStatus.freeforchat;
                        break;
                    case "2":
                        Status = ICQStatus.evil;
                        break;
                    case "3":
                        Status = ICQStatus.depression;
                        break;
                    case "4":
                        Status = ICQStatus.atHome;
                        break;
                    case "5":
                        Status = ICQStatus.atWork;
                        break;
                    case "6":
                        Status = ICQStatus.eating;
                        break;
                    case "7":
                        Status = ICQStatus.away;
                        break;
                    case "8":
                        Status = ICQStatus.na;
                        break;
                    case "9":
                        Status = ICQStatus.occupied;
                        break;
                    case "10":
                        Status = ICQStatus.dnd;
                        break;
                    case "11":
                        Status = ICQStatus.online;
                        break;
                    case "12":
                        Status = ICQStatus.invisible;
                        break;
                    case "13":
                        Status = ICQStatus.invisibleAll;
                        break;
                }
                // Every status item is cleared first, so at most one stays ticked after the switch
                // below. That is exactly one whenever Status equals a listed member.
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

                switch (Status)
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
            }
            // users.xml is created only if the data folder already exists. This code never creates
            // the data folder itself, unlike the log folders below.
            if (Directory.Exists(".\\data"))
            {
                if (!System.IO.File.Exists(".\\data\\users.xml"))
                {
                    XmlTextWriter writer = new XmlTextWriter(".\\data\\users.xml", Encoding.UTF8);
                    writer.WriteStartDocument();
                    writer.WriteStartElement("users");
                    writer.WriteAttributeString("version", Convert.ToString(version));
                    writer.WriteEndDocument();
                    writer.Close();
                }
            }
            // Both log folders are ensured on every start, the parent first.
            if (!Directory.Exists(".\\logs")) Directory.CreateDirectory(".\\logs");
            if (!Directory.Exists(".\\logs\\messages")) Directory.CreateDirectory(".\\logs\\messages");
            // Plugins load inside the constructor. Their Main runs before the window handle exists
            // and before the ICQ events are wired.
            LoadPlugins();
            // Forces the window handle so that InvokeRequired and BeginInvoke work for calls from
            // the background threads and ICQ events, even before the form is shown.
            CreateHandle();
            // Background threads do not keep the process alive after the main window closes.
            new Thread(() => update()) { Name = "Check version", IsBackground = true }.Start();
            // Wiring happens after plugins have loaded, so this form's handlers are attached after
            // any handlers that plugins added during Main.
            icq.onConnect += new ICQ.onConnectEventHandler(icq_onConnect);
            icq.onDisconnect += new ICQ.onDisconnectEventHandler(icq_onDisconnect);
            icq.onError += new ICQ.onErrorEventHandler(icq_onError);
            icq.onMessage += new ICQ.onMessageEventHandler(icq_onMessage);
            icq.onYouAdded += new ICQ.onYouAddedEventHandler(icq_onYouAdded);
            icq.onAuthRequest += new ICQ.onAuthRequestEventHandler(icq_onAuthRequest);
            icq.onMetaGeneralRequest += new ICQ.onMetaGeneralRequestEventHandler(icq_onMetaGeneralRequest);
            // Runs alongside the version check. Neither thread is joined.
            new Thread(() => RefreshAndFixDatabase()) { Name = "Update and Fix", IsBackground = true }.Start();
        }

        /// <summary>
        /// Matches the handler's signature so the handler can re-queue itself on the UI thread.
        /// </summary>
        delegate void OnMetaGeneralRequestDelegate(bool auth, bool webaware);

        private void icq_onMetaGeneralRequest(bool auth, bool webaware)
        {
            // When called off the UI thread, the call is posted with the same arguments and
            // returns at once. The body then runs on the second, UI-thread pass. The other ICQ
            // handlers follow the same pattern.
            if (InvokeRequired) { BeginInvoke(new OnMetaGeneralRequestDelegate(icq_onMetaGeneralRequest), new object[] { auth, webaware }); return; }
            // auth true ticks radioButton2 and false ticks radioButton1. The related options
            // controls are enabled only once this server reply has arrived.
            if (auth) options.radioButton2.Checked = true;
            else options.radioButton1.Checked = true;
            if (webaware) options.checkBox11.Checked = true;
            else options.checkBox11.Checked = false;
            options.radioButton1.Enabled = true;
            options.radioButton2.Enabled = true;
            options.checkBox11.Enabled = true;
        }

        delegate void OnYouAddedDelegate(string uin);

        private void icq_onYouAdded(string uin)
        {
            if (InvokeRequired) { BeginInvoke(new OnYouAddedDelegate(icq_onYouAdded), new object[] { uin }); return; }
            // This runs on the UI thread, so Invoke calls LogAdd synchronously.
            Invoke(new LogAddDelegate(LogAdd), new object[] { "Информация", "UIN " + uin + " добавил чат в контакт-лист." });
        }

        delegate void OnAuthRequestDelegate(string uin);

        private void icq_onAuthRequest(string uin)
        {
            // Settings are read fresh from disk on every request, so edits to settings.xml apply
            // without a restart.
            if (InvokeRequired) { BeginInvoke(new OnAuthRequestDelegate(icq_onAuthRequest), new object[] { uin }); return; }
            Dictionary<string, string> settings = new Dictionary<string, string>();
            XmlDocument xmlDoc = new XmlDocument();
            // FileShare.ReadWrite and FileShare.Delete let the read succeed while another handle
            // has the file open for writing. The stream is closed as soon as the document is
            // loaded.
            FileStream fileStream = new FileStream(".\\settings.xml", FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            xmlDoc.Load(fileStream);
            fileStream.Close();
            XmlNodeList nodes = xmlDoc.GetElementsByTagName("general");
            // If there are several general elements, the last one's values win. Any missing child
            // makes the indexer return null and throws.
            foreach (XmlNode node in nodes)
            {
                settings["autoacceptauth"] = node["autoacceptauth"].InnerText;
                settings["sendauthreply"] = node["sendauthreply"].InnerText;
                settings["textauthreply"] = node["textauthreply"].InnerText;
            }
            Invoke(new LogAddDelegate(LogAdd), new object[] { "Информация", "UIN " + uin + " запросил авторизацию." });
            // With autoacceptauth "1", a reply carrying the configured text is sent when
            // sendauthreply is "1", and a plain grant is sent otherwise. With any other value the
            // request is only logged.
            if (settings["autoacceptauth"] == "1")
            {
                if (settings["sendauthreply"] == "1") icq.AuthReply(uin, settings["textauthreply"], true);
                else icq.AuthGrant(uin);
                Invoke(new LogAddDelegate(LogAdd), new object[] { "Информация", "UIN " + uin + " получил автоматическое разрешение на авторизацию." });
            }
        }

        /// <summary>
        /// For each DLL in the plugins folder, it creates every type that implements
        /// Interface.IPlugin through its parameterless constructor, registers it by Name, adds a
        /// grid row and calls Main with this form. If the folder is missing, it is created and
        /// nothing loads.
        /// </summary>
        public void LoadPlugins()
        {
            if (Directory.Exists(".\\plugins"))
            {
                // GetFullPath resolves "plugins" against the current directory, the same folder
                // the existence check used.
                foreach (string sDll in Directory.GetFiles(Path.GetFullPath("plugins"), "*.dll"))
                {
                    // Failures are handled per file. Types already loaded from the failing file
                    // stay registered, the rest of that file is skipped, and loading continues
                    // with the next DLL.
                    try
                    {
                        Assembly a = Assembly.LoadFile(sDll);
                        // GetTypes throws ReflectionTypeLoadException if any type in the assembly
                        // cannot be loaded. That lands in the catch below, and no plugin from the
                        // file is created.
                        foreach (Type type in a.GetTypes())
                        {
                            // The lookup uses the interface's full name as a string. Types that do
                            // not implement it give null and are passed over.
                            Type iface = type.GetInterface("Interface.IPlugin");
                            if (iface != null)
                            {
                                Interface.IPlugin pl = (Interface.IPlugin)Activator.CreateInstance(type);
                                // A repeated Name throws ArgumentException here, before a grid row
                                // is added or Main is called, and the error box names the file.
                                plugins.Add(pl.Name, pl);
                                PluginsBox.dataGridView1.Rows.Add(new string[] { pl.Name, pl.Description, pl.Version, pl.Author });
                                // Main is called last, so a plugin that throws in Main is already
                                // registered and listed in the grid when the error box appears.
                                pl.Main(this);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("При загрузке плагина произошла ошибка, из-за чего плагин не может быть непосредственно загружен.\n\n" +
                        ex.Message + "\n\nФайл: " + Path.GetFileName(sDll), "ICQChat Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            else Directory.CreateDirectory(".\\plugins");
        }

        public event EventHandler ConnectedEvent;

        public event EventHandler ConnectingEvent;

        public event EventHandler DisconnectedEvent;

        /// <summary>
        /// Wraps the public usersonline field. The setter replaces the whole dictionary, so code
        /// holding the old reference keeps the old instance.
        /// </summary>
        public LDictionary<long, LDictionary<string, string>> Online
        {
            set { usersonline = value; }
            get { return usersonline; }
        }

        public LDictionary<long, LDictionary<string, string>> Quiz
        {
            set { listquiz = value; }
            get { return listquiz; }
        }

        /// <summary>
        /// The setter replaces only the field. It does not change which MenuStrip is among the
        /// form's controls.
        /// </summary>
        public MenuStrip Menu
        {
            set { menuStrip1 = value; }
            get { return menuStrip1; }
        }

        /// <summary>
        /// A read-only pass-through to the ICQ client's value.
        /// </summary>
        public bool KeepAlive
        {
            get { return icq.KeepAlive; }
        }

        /// <summary>
        /// These fields are public as well as reachable through Online and Quiz, so both routes
        /// share one instance until a setter replaces it.
        /// </summary>
        public LDictionary<long, LDictionary<string, string>> usersonline = new LDictionary<long, LDictionary<string, string>>();
        public LDictionary<long, LDictionary<string, string>> listquiz = new LDictionary<long, LDictionary<string, string>>();

        public event ReceivedMessageEventHandler ReceivedMessageEvent;
   }
}
