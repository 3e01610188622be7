using System.IO;
using System.Windows.Forms;
using Interface;
using Xunit;

namespace ICQChatManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartMakesSettingsAndFoldersAndSecondStartRestoresStatus()
        {
            string dir;
            using (ChatHost host = new ChatHost())
            {
                dir = host.Dir;
                Assert.Contains("<kicktimeout>900</kicktimeout>", host.Xml("settings.xml"));
                Assert.Contains("<status>1</status>", host.Xml("settings.xml"));
                Assert.Contains("version=\"11\"", host.Xml("data/users.xml"));
                Assert.True(Directory.Exists(Path.Combine(host.Dir, "logs", "messages")));
                Assert.True(Directory.Exists(Path.Combine(host.Dir, "plugins")));
                Assert.Contains("Проверка базы данных пользователей... OK", host.LogText);
                Assert.Equal(new[] { "Проверка обновлений недоступна." }, host.Balloons);
                Assert.Equal(4, ChatHost.Ui(() => host.Form.MainMenuStrip.Items.Count));
                Assert.True(ChatHost.Ui(() => host.Form.IsMdiContainer));

                host.Setting("status", "7");
                host.Setting("xstatus", "12");
                host.Setting("xstatustext", "Слушаю");
            }
            using (ChatHost again = new ChatHost(d => File.Copy(Path.Combine(dir, "settings.xml"), Path.Combine(d, "settings.xml"))))
            {
                Assert.Equal(ICQStatus.away, again.Form.Status);
                Assert.True(ChatHost.Ui(() => again.Get<ToolStripMenuItem>("отошелToolStripMenuItem").Checked));
                Assert.False(ChatHost.Ui(() => again.Get<ToolStripMenuItem>("готовПоболтатьToolStripMenuItem").Checked));
                Assert.Equal(12, again.Form.xstatusid);
                Assert.Equal("Слушаю", again.Form.xstatustext);
            }
        }
    }
}
