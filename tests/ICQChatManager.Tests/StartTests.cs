/*
 * Starts the program on a fresh folder and checks what the first start creates: default settings,
 * users.xml at version 11, the logs/messages and plugins folders, one balloon and an MDI main form
 * with four menus. Status values written during that run are then checked on a second start that
 * begins from a copy of its settings.xml. A separate test seeds an incomplete user and checks that
 * the users-database check repairs it.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Interface;
using Xunit;
using Users = API.ChatManager.Modules.Users;
using TypeId = API.ChatManager.Modules.Users.Get.TypeId;
using TypeInfo = API.ChatManager.Modules.Users.Get.TypeInfo;

namespace ICQChatManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartMakesSettingsAndFoldersAndSecondStartRestoresStatus()
        {
            // dir outlives the first host so the second host can copy its settings.xml.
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
                // On this first start the only balloon is the update-unavailable one.
                Assert.Equal(new[] { "Проверка обновлений недоступна." }, host.Balloons);
                Assert.Equal(4, ChatHost.Ui(() => host.Form.MainMenuStrip.Items.Count));
                Assert.True(ChatHost.Ui(() => host.Form.IsMdiContainer));

                // Status 7 comes back on the next start as ICQStatus.away, with the away menu item
                // checked and ready-to-chat unchecked.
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

        [Fact]
        public void UsersDatabaseCheckRepairsUsersWithMissingFields()
        {
            // The seeded user has only uin, id and nick, so the check reports 10 fixes and ERROR
            // instead of OK, shows the errorBox message, and fills group 1 with money, sex and
            // blockinfo 0.
            using (ChatHost host = new ChatHost(dir => File.WriteAllText(Path.Combine(dir, "data", "users.xml"),
                "<users version=\"11\"><user><uin>222001</uin><id>1</id><nick>Вася</nick></user></users>")))
            {
                // Polled, because the check's result may reach the log after the host is up.
                ChatHost.WaitFor(() => host.LogText.Contains("Исправлено ошибок: 10"));
                Assert.Contains("Проверка базы данных пользователей... ERROR", host.LogText);
                Assert.DoesNotContain("Проверка базы данных пользователей... OK", host.LogText);
                Label errorBox = host.Get<Label>("errorBox");
                Assert.Equal("База данных пользователей исправлена.", ChatHost.Ui(() => errorBox.Visible ? errorBox.Text : null));
                Dictionary<TypeInfo, string> user = Users.Get.Operation(TypeId.Uin, 222001);
                Assert.Equal("Вася|1|0|0|0", string.Join("|", user[TypeInfo.Nick], user[TypeInfo.Group], user[TypeInfo.Money], user[TypeInfo.Sex], user[TypeInfo.BlockInfo]));
            }
        }
    }
}
