/*
 * These tests drive the chat bot end to end by speaking as users through ChatHost and checking the
 * bot's replies, the lines the IcqServer prints and the stored user records. Each test builds its
 * own host with Chat(), which applies settings before connecting. Enter() takes a user from
 * unregistered to sitting in a room, so most tests start from that state. Stored data is read
 * through Users.Get and written through Users.Set. Timers are switched off where a test needs
 * exact tick counts and then ticked by hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;
using Users = API.ChatManager.Modules.Users;
using TypeId = API.ChatManager.Modules.Users.Get.TypeId;
using TypeInfo = API.ChatManager.Modules.Users.Get.TypeInfo;

namespace ICQChatManager.Tests
{
    /// <summary>The chat, as users who write to the bot through the stand-in server see it.</summary>
    public class ChatTests
    {
        /// <summary>
        /// UINs are kept as strings for host.Say and host.Reply. The same numbers appear as longs,
        /// such as 222001, wherever the user store is queried. A is made the only admin in Chat().
        /// </summary>
        private const string A = "222001", B = "222002", C = "222003";

        /// <summary>
        /// Looks the user up by UIN and joins the requested fields with '|' in the order given. Id,
        /// Nick and Group for a fresh first user give "1|Вася|1".
        /// </summary>
        private static string User(long uin, params TypeInfo[] fields)
        {
            return string.Join("|", fields.Select(f => Users.Get.Operation(TypeId.Uin, uin)[f]));
        }

        private static ChatHost Chat()
        {
            ChatHost host = new ChatHost();
            // Antiflood is switched off so that the quick runs of messages in the tests are not
            // dropped. AntiMatReplacesWords... turns it on to show the effect.
            host.Setting("antifloodactive", "0");
            host.Setting("admins", A);
            // Settings are written before Connect, so the bot starts with them.
            host.Connect();
            return host;
        }

        /// <summary>Registers, logs in, enters a room and declines the personal-info questions.</summary>
        private static void Enter(ChatHost host, string uin, string nick, string room)
        {
            // Each Say is followed by the Reply it should cause before the next step runs.
            host.Say(uin, "!рег " + nick);
            host.Reply(uin, "Вы зарегистрированы!");
            host.Say(uin, "!вход");
            host.Reply(uin, "Вы вошли в чат.");
            host.Say(uin, room);
            host.Reply(uin, "Вы в комнате");
            // After a room is chosen the bot asks whether to give more personal info. "2"
            // declines, while "1" starts the questions, as HelpInfoNickStatusAndPersonalInfo
            // shows.
            host.Say(uin, "2");
            host.Reply(uin, "Ввод личной информации отменен");
        }

        [Fact]
        public void RegistrationChecksTheNick()
        {
            using (ChatHost host = Chat())
            {
                host.Say(A, "Привет");
                host.Reply(A, "Вы не зарегистрированы в чате.");
                // "Ва" (2 letters) is too short and "Оченьдлинныйник1" (16 characters) is too
                // long, while "Вася" (4) is accepted.
                host.Say(A, "!рег Ва");
                host.Reply(A, "Ник слишком короткий");
                host.Say(A, "!рег Оченьдлинныйник1");
                host.Reply(A, "Ник слишком длинный");
                host.Say(A, "!рег");
                host.Reply(A, "Для регистрации наберите !рег <ник>");
                host.Say(A, "!рег Вася");
                host.Reply(A, "Вы зарегистрированы! Для входа в чат наберите !вход");
                // The first user to register gets ID 1 and group 1.
                Assert.Equal("1|Вася|1", User(222001, TypeInfo.Id, TypeInfo.Nick, TypeInfo.Group));
                // B's registration is refused, so B stays unregistered and cannot log in.
                host.Say(B, "!рег Вася");
                host.Reply(B, "Этот ник уже занят.");
                host.Say(B, "!вход");
                host.Reply(B, "Вы не зарегистрированы в чате.");
            }
        }

        [Fact]
        public void UsersTalkInTheirRoomChangeRoomsAndLogOut()
        {
            using (ChatHost host = Chat())
            {
                Enter(host, A, "Вася", "1");
                Enter(host, B, "Петя", "1");
                Enter(host, C, "Коля", "2");
                // C is an ordinary group-1 user, and that group is barred from room 3.
                host.Say(C, "!комната 3");
                host.Reply(C, "Вашей группе вход в комнату Администраторская запрещён.");

                host.Say(A, "Всем привет");
                // Reply returns the whole message, so Equal checks the full "nick (ID): text"
                // line.
                Assert.Equal("Вася (1): Всем привет", host.Reply(B, "Всем привет"));
                host.Say(B, "!комнаты");
                // Room 1 holds A and B at this point, so its entry shows (2).
                Assert.Contains("[1] Общая - Общение на любые темы (2)", host.Reply(B, "Комнаты:"));
                // A move is announced both to the room left behind (B) and to the room entered
                // (C).
                host.Say(A, "!комната 2");
                host.Reply(A, "Вы в комнате Викторина");
                host.Reply(B, "Вася ушёл в комнату Викторина.");
                host.Reply(C, "Вася пришёл в комнату.");
                host.Say(A, "!тут");
                string here = host.Reply(A, "В комнате:");
                Assert.Contains("Коля (ID 3)", here);
                // !тут lists only the current room, so Петя, who is still in room 1, is absent.
                Assert.DoesNotContain("Петя", here);
                host.Say(A, "!все");
                // !все lists everyone online together with their room.
                Assert.Contains("Петя (ID 2) в комнате 1", host.Reply(A, "В чате:"));
                host.Say(A, "!выход");
                host.Reply(A, "Вы вышли из чата.");
                host.Reply(C, "Вася вышел из чата.");
                host.Say(A, "Есть кто?");
                host.Reply(A, "Вы не в чате.");
                // After logout the message is refused and never sent to the others.
                Assert.DoesNotContain(host.Printed(), l => l.Contains("Вася (1): Есть кто?"));
            }
        }

        [Fact]
        public void HelpInfoNickStatusAndPersonalInfo()
        {
            using (ChatHost host = Chat())
            {
                host.Say(A, "!рег Вася");
                host.Reply(A, "Вы зарегистрированы!");
                host.Say(A, "!вход");
                host.Reply(A, "Вы вошли в чат.");
                // "1" picks room 1, which is followed by the personal-info offer. Here it is
                // accepted with a second "1".
                host.Say(A, "1");
                host.Reply(A, "Хотите указать больше информации о себе?");
                host.Say(A, "1");
                host.Reply(A, "Укажите ваше имя:");
                host.Say(A, "Василий");
                host.Reply(A, "Укажите ваш пол:");
                host.Say(A, "1");
                host.Reply(A, "Укажите ваш город:");
                host.Say(A, "Тула");
                host.Reply(A, "Спасибо за указание личной информации");

                host.Say(A, "!помощь");
                host.Reply(A, "Справка:");
                // !помощь shows a menu and "2" opens the Пользовательские section. !справка 1
                // opens section 1 directly.
                host.Say(A, "2");
                string help = host.Reply(A, "Пользовательские:");
                Assert.Contains("!ник <ник> - сменить ник", help);
                host.Say(A, "!справка 1");
                Assert.Contains("!очате - информация о программе чата", host.Reply(A, "Основные:"));
                host.Say(A, "!очате");
                host.Reply(A, "Программа чата: ICQChat Manager");

                host.Say(A, "!ник Василёк");
                host.Reply(A, "Ваш ник изменён на Василёк.");
                host.Say(A, "!статус Скучаю");
                host.Reply(A, "Статус изменён.");
                // "Скучаю" (6 letters) was accepted, while this 22-character status is refused.
                host.Say(A, "!статус Слишком длинный статус");
                host.Reply(A, "Статус слишком длинный");
                host.Say(A, "!инфо 1");
                string info = host.Reply(A, "Пользователь Василёк (ID 1)");
                // \r is stripped so the multi-line check holds whatever line endings the reply
                // uses.
                Assert.Contains("Имя: Василий\nПол: 1\nГород: Тула\nДеньги: 0\nСтатус: Скучаю", info.Replace("\r", ""));

                // templates: a condition inside another, two calls of one function, a substr with an empty argument (gives nothing), one-letter date parts
                XmlDocument messages = new XmlDocument();
                // The infouser template is rewritten on disk while the bot runs, and the next
                // !инфо reply follows the new text.
                messages.Load(Path.Combine(host.Dir, "data", "messages.xml"));
                messages.SelectSingleNode("//message[type='infouser']/value").InnerText = "<?if(<user:_group_id>='1')?>Группа 1<?if(<user:_sex>='2')?>, ж<?else?>, м<?endif?><?else?>Другая<?endif?>; " +
                    "len('<user:_nick>') len('<user:_city>'); strpos('<user:_name>', 'с') strpos('<user:_name>', 'й'); substr('<user:_nick>', 0, )<timestamp:{d}>.<timestamp:{M}>";
                messages.Save(Path.Combine(host.Dir, "data", "messages.xml"));
                // RegTimestamp holds seconds since 1970. It is turned into a local date so that
                // its day and month match the template's {d} and {M}.
                DateTime registered = new DateTime(1970, 1, 1).AddSeconds(long.Parse(User(222001, TypeInfo.RegTimestamp))).ToLocalTime();
                host.Say(A, "!инфо 1");
                // Trace: the group is 1 and the sex is "1" (not '2'), so the result is "Группа 1,
                // м". Nick Василёк has 7 letters and city Тула has 4. In Василий, 'с' is at index
                // 2 and 'й' at 6. The substr with an empty length adds nothing, and the date parts
                // follow.
                Assert.Equal("Группа 1, м; 7 4;26; " + registered.Day + "." + registered.Month, host.Reply(A, "Группа"));
                host.Say(A, "!инфо 7");
                host.Reply(A, "Такого пользователя нет.");
                host.Say(A, "!абв");
                host.Reply(A, "Такой команды нет.");
            }
        }

        [Fact]
        public void PrivateMessagesFollowTheIgnoreList()
        {
            using (ChatHost host = Chat())
            {
                Enter(host, A, "Вася", "1");
                Enter(host, B, "Петя", "2");
                // A private message takes two steps: the command names the recipient, and the next
                // message is the text.
                host.Say(A, "!лс 2");
                host.Reply(A, "Введите текст личного сообщения:");
                host.Say(A, "Секрет");
                host.Reply(A, "Личное сообщение отправлено.");
                Assert.Equal("Личное сообщение от Вася (ID 1): Секрет", host.Reply(B, "Личное сообщение от"));

                // Adding someone already on the list is reported rather than repeated.
                host.Say(B, "!игнор 1");
                host.Reply(B, "Вася добавлен в ваш игнор-лист.");
                host.Say(B, "!игнор 1");
                host.Reply(B, "уже в вашем игнор-листе");
                // While A is ignored, the refusal comes at the command step, before any text is
                // asked for.
                host.Say(A, "!лс 2");
                host.Reply(A, "Пользователь не принимает ваши личные сообщения.");
                host.Say(B, "!снятьигнор 1");
                host.Reply(B, "Вася удалён из вашего игнор-листа.");
                host.Say(A, "!лс 2");
                host.Reply(A, "Введите текст личного сообщения:");

                // an ID that is part of another listed ID: only the removed one goes
                foreach (string[] list in new[] { new[] { "11,1,5", "11,5" }, new[] { "5,12,1", "5,12" } })
                {
                    // Writes the ignore list straight into the store. For example, "11,1,5" must
                    // become "11,5", with 11 kept even though it contains "1".
                    Users.Set.Operation(Users.Set.TypeId.Uin, 222002, Users.Set.TypeInfo.IgnorePm, list[0]);
                    host.Say(B, "!снятьигнор 1");
                    host.Reply(B, "Вася удалён из вашего игнор-листа.");
                    Assert.Equal(list[1], User(222002, TypeInfo.IgnorePm));
                }
            }
        }

        [Fact]
        public void AdminsRunAdminCommandsAndUsersAreRefused()
        {
            using (ChatHost host = Chat())
            {
                Enter(host, A, "Админ", "1");
                Enter(host, B, "Петя", "1");
                // B is not in the admins setting, so the admin command is refused.
                host.Say(B, "!кик 1");
                host.Reply(B, "Доступ запрещён.");
                host.Say(A, "!помощь 5");
                Assert.Contains("!кик", host.Reply(A, "Администраторские:"));
                // The template placeholder is written escaped inside the XML file. The bad group
                // argument "x" then shows up in the reply, which proves the argument reaches the
                // template.
                File.WriteAllText(Path.Combine(host.Dir, "data", "messages.xml"), host.Xml("data/messages.xml").Replace("Неверный ID группы.", "Неверный ID группы &lt;user:group&gt;."));
                host.Say(A, "!группа 2 x");
                Assert.Equal("Неверный ID группы x.", host.Reply(A, "Неверный ID группы"));

                // The target user is told who moved them. B is moved back to group 1 so that the
                // stored record checked below shows group 1.
                host.Say(A, "!группа 2 2");
                host.Reply(A, "Петя теперь в группе Администраторы.");
                host.Reply(B, "Админ перевёл вас в группу Администраторы.");
                host.Say(A, "!группа 2 1");
                host.Reply(A, "Петя теперь в группе Пользователи.");
                host.Say(A, "!блокник 2");
                host.Reply(A, "Петя больше не может менять ник.");
                host.Say(B, "!ник Петруха");
                host.Reply(B, "Вам запрещено менять ник.");
                host.Say(A, "!разблокник 2");
                host.Reply(A, "Петя снова может менять ник.");
                host.Say(A, "!задатьник 2 Пётр");
                host.Reply(A, "Ник пользователя изменён.");
                host.Reply(B, "Администратор изменил ваш ник.");
                host.Say(A, "!задатьстатус 2 Новичок");
                host.Reply(A, "Статус пользователя изменён.");
                // Unblocking leaves BlockInfo at 0, and the nick and status set by the admin are
                // stored.
                Assert.Equal("Пётр|1|Новичок|0", User(222002, TypeInfo.Nick, TypeInfo.Group, TypeInfo.Status, TypeInfo.BlockInfo));

                host.Say(A, "!тема Обо всём");
                host.Reply(B, "Новая тема комнаты: Обо всём");
                host.Say(A, "!создать 7 Клуб");
                host.Reply(A, "Комната Клуб (ID 7) создана.");
                host.Say(A, "!перевести 2 7");
                host.Reply(B, "Вас перевели в комнату Клуб.");
                // Deleting a room moves its occupants out and removes the room from
                // data/rooms.xml.
                host.Say(A, "!удалить 7");
                host.Reply(A, "Комната Клуб удалена.");
                host.Reply(B, "Комната Клуб удалена, вы перемещены");
                Assert.DoesNotContain("<name>Клуб</name>", host.Xml("data/rooms.xml"));
                // Room 1 is the default room and is refused deletion, so it stays in the file.
                host.Say(A, "!удалить 1");
                host.Reply(A, "Комнату по умолчанию удалить нельзя.");
                Assert.Contains("<name>Общая</name>", host.Xml("data/rooms.xml"));

                // A kick removes the user from Form.Online. !затащить brings them back into room
                // "1".
                host.Say(A, "!кик 2");
                host.Reply(B, "Вас выкинули из чата.");
                Assert.False(host.Form.Online.ContainsKey(222002));
                host.Say(A, "!затащить 2");
                host.Reply(B, "Вас затащили в чат.");
                Assert.Equal("1", host.Form.Online[222002]["room"]);

                host.Say(A, "!хстатус 5 Занят делом");
                host.Reply(A, "Доп. статус чата изменён.");
                // The chat's extra status reaches the server with code 5 and the given text.
                host.WaitPrinted("доп. статус " + ChatHost.BotUin + ": 5 «Занят делом»");
            }
        }

        [Fact]
        public void QuizAsksHintsPaysAndGivesTheAnswerAway()
        {
            using (ChatHost host = Chat())
            {
                // timer2 is stopped so that the quiz moves only when the test calls timer2_Tick.
                // Room 2 is the quiz room.
                ChatHost.Ui(() => host.Get<System.Windows.Forms.Timer>("timer2").Enabled = false);
                Enter(host, A, "Вася", "2");
                host.Call("timer2_Tick");
                string question = host.Reply(A, "Вопрос");
                string answer = host.Form.Quiz[2]["answer"];
                // The first tick asks a question worth 20 and hides every letter of the answer but
                // one.
                Assert.Equal(answer.Length - 1, host.Form.Quiz[2]["prompt"].Count(c => c == '*'));
                Assert.Contains("(бонус 20)", question);
                // Each further tick shows one more letter and lowers the bonus by one, giving 19
                // and answer.Length - 2 stars.
                host.Call("timer2_Tick");
                Assert.Contains("(бонус 19)", host.Reply(A, "Вопрос"));
                Assert.Equal(answer.Length - 2, host.Form.Quiz[2]["prompt"].Count(c => c == '*'));

                // The answer is sent in upper case and still counts, and the bonus current at that
                // moment (19) is paid into Money.
                host.Say(A, answer.ToUpper());
                host.Reply(A, "Вася ответил правильно: " + answer + "! Бонус: 19");
                Assert.Equal("19", User(222001, TypeInfo.Money));

                // A new question starts. Its answer is read only after the question has arrived,
                // and ticking continues until the question is cleared, which makes the bot give
                // the answer away.
                host.Call("timer2_Tick");
                answer = host.Reply(A, "Вопрос") != null ? host.Form.Quiz[2]["answer"] : null;
                while (host.Form.Quiz[2]["question"] != "") host.Call("timer2_Tick");
                host.Reply(A, "Никто не ответил. Правильный ответ: " + answer);
            }
        }

        [Fact]
        public void IdleUsersAreWarnedThenKickedAndUsersWithoutARoomDropped()
        {
            using (ChatHost host = Chat())
            {
                // timer1 is stopped so that idle time is counted in hand-made ticks.
                ChatHost.Ui(() => host.Get<System.Windows.Forms.Timer>("timer1").Enabled = false);
                host.Setting("warningkick", "3");
                host.Setting("kicktimeout", "5");
                Enter(host, A, "Вася", "1");
                Enter(host, B, "Петя", "1");
                // With warningkick 3, A is warned after the third idle tick.
                for (int i = 0; i < 3; i++) host.Call("timer1_Tick");
                host.Reply(A, "Скоро вас выкинет из чата.");
                // B speaking does not reset A's idle count. Two more ticks bring A to kicktimeout
                // 5 and A is kicked, while B stays online.
                host.Say(B, "Я тут");
                host.Reply(A, "Петя (2): Я тут");
                for (int i = 0; i < 2; i++) host.Call("timer1_Tick");
                host.Reply(A, "Вы выкинуты из чата за бездействие.");
                host.Reply(B, "Вася выкинут из чата.");
                Assert.False(host.Form.Online.ContainsKey(222001));
                Assert.True(host.Form.Online.ContainsKey(222002));

                host.Say(C, "!рег Коля");
                host.Reply(C, "Вы зарегистрированы!");
                host.Say(C, "!вход");
                host.Reply(C, "Вы вошли в чат.");
                // C logs in without choosing a room. C stays online through 119 ticks and is
                // dropped on the 120th.
                for (int i = 0; i < 119; i++) host.Call("timer1_Tick");
                Assert.True(host.Form.Online.ContainsKey(222003));
                host.Call("timer1_Tick");
                Assert.False(host.Form.Online.ContainsKey(222003));
            }
        }

        [Fact]
        public void AntiMatReplacesWordsAndAntiFloodIgnoresFastMessages()
        {
            using (ChatHost host = Chat())
            {
                Enter(host, A, "Вася", "1");
                Enter(host, B, "Петя", "1");
                // A word on the filter list is replaced by "[мат]" in what the room sees.
                host.Say(A, "Ну ты Дурак");
                host.Reply(B, "Вася (1): Ну ты [мат]");

                // Antiflood is turned on while connected and takes effect for the next messages.
                host.Setting("antifloodactive", "1");
                host.Setting("antifloodtime", "30");
                host.Say(A, "Раз");
                host.Reply(B, "Вася (1): Раз");
                // "Два" comes well within 30 seconds of "Раз", so it is ignored.
                host.Say(A, "Два");
                host.Reply(A, "Ваше сообщение проигнорировано.");
                // The pause gives any late broadcast time to show up before the check that it was
                // never sent.
                System.Threading.Thread.Sleep(1500);
                Assert.DoesNotContain(host.Printed(), l => l.Contains("Вася (1): Два"));
            }
        }
    }
}
