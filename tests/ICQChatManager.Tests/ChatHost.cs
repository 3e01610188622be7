using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ICQChat_Manager;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ICQChatManager.Tests
{
    /// <summary>
    /// The program as a user starts it: MainForm in a folder that holds data/, on one UI thread that runs the
    /// message loop (timers, Invoke), and the stand-in ICQ server on a free loopback port.
    /// </summary>
    public sealed class ChatHost : IDisposable
    {
        public const string BotUin = "100100";
        public const string BotPassword = "secret";
        private static readonly Form ui = StartUi();
        /// <summary>Actions started with UiBegin: a modal loop still open at the end keeps the process from exiting</summary>
        private static readonly List<IAsyncResult> begun = new List<IAsyncResult>();
        public readonly string Dir;
        public readonly MainForm Form;
        public readonly IcqServer Server;
        /// <summary>Texts of the tray balloons shown so far (the update check)</summary>
        public readonly List<string> Balloons = new List<string>();
        private readonly List<string> printed = new List<string>();

        public ChatHost(Action<string> prepare = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "icqchat-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "data"));
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
                File.Copy(file, Path.Combine(Dir, "data", Path.GetFileName(file)));
            if (prepare != null) prepare(Dir);
            Environment.CurrentDirectory = Dir;
            Server = new IcqServer(0, new Dictionary<string, Account> { { BotUin, new Account { Password = BotPassword, Auth = true } } });
            Server.Print = line => { lock (printed) printed.Add(line); };
            Server.Start();
            Form = Ui(() =>
            {
                MainForm form = new MainForm();
                ((NotifyIcon)typeof(MainForm).GetField("notifyIcon1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).BalloonTipShown += (s, e) =>
                {
                    lock (Balloons) Balloons.AddRange(Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow").Select(f => f.Text));
                };
                form.Show();
                return form;
            });
            Set("server", "127.0.0.1");
            Set("port", Server.Port);
            WaitFor(() => LogText.Contains("Проверка базы данных пользователей"));
            if (Xml("settings.xml").Contains("<checkupdate>1</checkupdate>")) WaitFor(() => { lock (Balloons) return Balloons.Count > 0; });
        }

        public string LogText { get { return Ui(() => Get<Log>("Log").textBox2.Text); } }
        public string MessagesText { get { return Ui(() => Get<Log>("Log").textBox1.Text); } }

        public static T Ui<T>(Func<T> f)
        {
            return (T)ui.Invoke(f);
        }

        public static void Ui(Action a)
        {
            ui.Invoke(a);
        }

        public T Get<T>(string field)
        {
            return (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
        }

        public void Set(string field, object value)
        {
            typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(Form, value);
        }

        /// <summary>Calls a MainForm method (menu handler, timer tick ...) on the UI thread.</summary>
        public object Call(string method, params object[] args)
        {
            MethodInfo m = typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return Ui(() => m.Invoke(Form, m.GetParameters().Length == 2 && args.Length == 0 ? new object[] { null, EventArgs.Empty } : args));
        }

        /// <summary>Starts a MainForm method on the UI thread without waiting (for handlers that show a modal dialog).</summary>
        public void Begin(string method)
        {
            MethodInfo m = typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            UiBegin(() => m.Invoke(Form, new object[] { null, EventArgs.Empty }));
        }

        /// <summary>Runs an action on the UI thread without waiting (it may show a modal dialog).</summary>
        public static void UiBegin(Action a)
        {
            begun.Add(ui.BeginInvoke(a));
        }

        /// <summary>Waits until every action started with UiBegin has returned (its modal dialog closed).</summary>
        public static void Settle()
        {
            WaitFor(() => begun.All(r => r.IsCompleted));
        }

        /// <summary>Waits for the program's message box: a visible window titled "ICQChat Manager" that is not a MainForm.</summary>
        public static Form WaitMessageBox()
        {
            Form box = null;
            WaitFor(() => (box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "ICQChat Manager" && !(f is MainForm)))) != null);
            return box;
        }

        /// <summary>A control of one of the program's windows, by name.</summary>
        public static T Control<T>(Control window, string name) where T : Control
        {
            return (T)window.Controls.Find(name, true)[0];
        }

        /// <summary>Sets one node of settings.xml, as the settings dialog would.</summary>
        public void Setting(string name, string value)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(Path.Combine(Dir, "settings.xml"));
            xml.SelectSingleNode("//" + name).InnerText = value;
            xml.Save(Path.Combine(Dir, "settings.xml"));
        }

        public string Xml(string file)
        {
            return File.ReadAllText(Path.Combine(Dir, file));
        }

        public void Connect()
        {
            Setting("uin", BotUin);
            Setting("password", BotPassword);
            Ui(() => Form.Connect());
            WaitFor(() => Ui(() => Form.Text) == "ICQChat Manager [В сети]");
            WaitPrinted(BotUin + " в сети");
        }

        /// <summary>A user of the chat types a line at the stand-in server's console.</summary>
        public void Say(string uin, string text)
        {
            Server.Command(uin + " " + text);
        }

        /// <summary>Waits for a message that the bot sent to uin and that contains text; returns the whole message.</summary>
        public string Reply(string uin, string text)
        {
            string line = null;
            try
            {
                WaitFor(() => (line = Printed().FirstOrDefault(l => l.StartsWith("-> " + uin + ": ") && l.Contains(text))) != null);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException("no reply to " + uin + " with «" + text + "»; printed:\n" + string.Join("\n", Printed()));
            }
            lock (printed) printed.Remove(line);
            return line.Substring(("-> " + uin + ": ").Length);
        }

        public string WaitPrinted(string text)
        {
            string line = null;
            WaitFor(() => (line = Printed().FirstOrDefault(l => l.Contains(text))) != null);
            return line;
        }

        public string[] Printed()
        {
            lock (printed) return printed.ToArray();
        }

        public void ClearPrinted()
        {
            lock (printed) printed.Clear();
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met in " + milliseconds + " ms");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Ui(() =>
            {
                foreach (string timer in new[] { "timer1", "timer2", "timer3" }) Get<System.Windows.Forms.Timer>(timer).Enabled = false;
                if (Form.icq.KeepAlive) Form.icq.DisConnect();
                // Mono's NotifyIcon finalizer talks to X after the UI thread is gone; the form is left alive instead
                GC.SuppressFinalize(Get<NotifyIcon>("notifyIcon1"));
            });
            Server.Stop();
            // a dialog left open would keep the UI thread in its modal loop and the test process from exiting
            try { Settle(); } finally { begun.Clear(); }
            Ui(() => Form.Hide());
            // lets the last queued messages (timer3's sender thread) finish while this folder is still current
            Thread.Sleep(1000);
        }

        private static Form StartUi()
        {
            Form host = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                host = new Form();
                IntPtr handle = host.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true, Name = "UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return host;
        }
    }
}
