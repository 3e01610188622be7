/*
 * Handles one incoming text from a contact identified by UIN. On each call it rereads the command,
 * message, settings, room and group definitions from XML files, then routes the text by the
 * sender's state. Unregistered senders can only register. Registered senders whose group is not
 * blocked, or admins, can log in if they are absent from the shared Online table. Online users
 * without a room pick one by id; users in a room pass through help-menu, pending private-message
 * and personal-info states before built-in commands, plugin handlers, the alias loop, quiz answers
 * and plain room chat. Session state lives in the Online entries, quiz state in Quiz, and stored
 * profile and room data goes through Users.Get, Users.Set and Rooms.Set; exceptions in the body
 * are logged and reported back to the sender.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows.Forms;

using System.Collections.Generic;

using System.Xml;
using System.Xml.XPath;

using static ICQLibrary_NET.ICQ;

using Interface;
using Components;
using static API.ChatManager.Modules;

using Users = API.ChatManager.Modules.Users;
using Rooms = API.ChatManager.Modules.Rooms;
using TypeId = API.ChatManager.Modules.Users.Get.TypeId;
using TypeInfo = API.ChatManager.Modules.Users.Get.TypeInfo;

namespace ICQChat_Manager
{
	public partial class MainForm : Form, IResult
	{
		// ---------- Событие получения сообщения от клиента ---------- //
		public void Message(Int64 uin, String text, Boolean admin)
		{
			// Message is the entry point for text from a contact: uin is the sender and text is
			// the message. The admin flag lets the sender bypass the blocked-group check, the
			// per-command availability check, and the closed-room and group-access checks on
			// rooms. The stopwatch is declared outside the try block so the timing report at the
			// end of the try body can use it.
			Stopwatch stopw;

			try
			{
				stopw = new Stopwatch();
				// The stopwatch is created on every call but started only in debug mode. Its
				// elapsed time is sent at the end of the try body, so branches that return early
				// send no timing report.
				if (debug) { stopw.Start(); }
				
				// Empty or null input becomes a single space, so the IndexOf, Length, Replace and
				// ToLower calls further down always receive a non-null string.
				if ((text == "") || (text == null)) text = " ";
				
				#region # Берем необходимую информацию о пользователе #
				// userinfo is a snapshot of the sender's stored profile, taken before any command
				// runs; null means the UIN is not registered. Later templates fill sender fields
				// from this snapshot, so a value changed during this call, such as a new nick,
				// still shows its old value in those templates.
				Dictionary<TypeInfo, String> userinfo = Users.Get.Operation(TypeId.Uin, uin);
				#endregion
				
				#region # Получаем список доступных команд #
				// commands maps a command type to four strings: [0] the comma-separated aliases,
				// [1] "1" if the sender's group may use the command, [2] its help category and [3]
				// its help text. The map is rebuilt from commands.xml on every message, so edits
				// to that file take effect on the next message without a restart.
				System.Collections.Generic.Dictionary<String, String[]> commands = new System.Collections.Generic.Dictionary<String, String[]>();
				XmlDocument loadXML = new XmlDocument();
				// The file is opened read-only with ReadWrite and Delete sharing, so another
				// process or writer holding it does not block the read. The stream is closed right
				// after Load because the whole document is then held in memory.
				FileStream _stream = new FileStream(".\\data\\commands.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				loadXML.Load(_stream);
				_stream.Close();

				XmlNodeList node = loadXML.GetElementsByTagName("command");
				// For the i-th command element the code reads the i-th access, type, value,
				// helptype and helptext elements of the whole document. The fields therefore line
				// up only if each command element carries exactly one of each tag and no other
				// element in the file uses those tag names; a missing tag shifts every later
				// command's fields.
				for (Int32 i = 0; i < node.Count; i++)
				{
					string available = "0";
					if (userinfo != null)
					{
						// Availability becomes "1" when the sender's group id equals one of the
						// comma-separated ids in access. For example, access "1,3" and group "3"
						// give "1", while group "2" leaves "0". Unregistered senders skip the
						// test, so every command is "0" for them.
						foreach (string group in loadXML.GetElementsByTagName("access")[i].InnerText.Split(new String[] { "," }, StringSplitOptions.None))
						{
							if (userinfo[TypeInfo.Group] == group)
							{
								available = "1";
							}
						}
					}
					// The indexer is used instead of Add, so a repeated type in the file
					// overwrites the earlier entry rather than throwing.
					commands[loadXML.GetElementsByTagName("type")[i].InnerText] =
						new String[] {
						loadXML.GetElementsByTagName("value")[i].InnerText,
						available,
						loadXML.GetElementsByTagName("helptype")[i].InnerText,
						loadXML.GetElementsByTagName("helptext")[i].InnerText
					};
				}
				#endregion
				
				#region # Загружаем сообщения #
				// messages maps a template type to its text. Time and command placeholders are
				// filled here at load time, so they show the moment this message was processed.
				System.Collections.Generic.Dictionary<String, String> messages = new System.Collections.Generic.Dictionary<String, String>();
				loadXML = new XmlDocument();
				_stream = new FileStream(".\\data\\messages.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				loadXML.Load(_stream);
				_stream.Close();
				
				node = loadXML.GetElementsByTagName("message");
				for (int i = 0; i < node.Count; i++)
				{
					// Time placeholders come from the local clock: hour, minute, second, full
					// month name, and the timeofday and season results for the current hour and
					// month number. <command:...> placeholders become the first alias of the named
					// command; a value "!рег,!r" substitutes "!рег". The registration, login,
					// changenick, changeroom and help entries must exist in commands.xml, or the
					// lookup throws KeyNotFoundException and the message ends in the catch block.
					messages[loadXML.GetElementsByTagName("type")[i].InnerText] =
						loadXML.GetElementsByTagName("value")[i].InnerText
						.Replace("<time:hour>",	DateTime.Now.ToString("HH"))
						.Replace("<time:minute>",	DateTime.Now.ToString("mm"))
						.Replace("<time:second>",	DateTime.Now.ToString("ss"))
						.Replace("<time:month>",	DateTime.Now.ToString("MMMM"))
						.Replace("<time:tod>",		timeofday(Convert.ToInt64(DateTime.Now.ToString("HH"))).ToString())
						.Replace("<time:season>",	season(Convert.ToInt64(DateTime.Now.ToString("MM"))).ToString())
						.Replace("<command:reg>",   commands["registration"][0].Split(',')[0])
						.Replace("<command:auth>",   commands["login"][0].Split(',')[0])
						.Replace("<command:changenick>", commands["changenick"][0].Split(',')[0])
						.Replace("<command:changeroom>", commands["changeroom"][0].Split(',')[0])
						.Replace("<command:help>",   commands["help"][0].Split(',')[0]);
				}
				#endregion

				#region # Загружаем основные настройки чата #
				// general holds the chat settings as raw strings. Every general element writes the
				// same keys, so with several such elements the last one wins. A missing child
				// element makes general_node[...] return null, and reading its InnerText throws
				// into the catch block.
				System.Collections.Generic.Dictionary<String, String> general = new System.Collections.Generic.Dictionary<String, String>();
				loadXML = new XmlDocument();
				_stream = new FileStream(".\\settings.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				loadXML.Load(_stream);
				_stream.Close();

				node = loadXML.GetElementsByTagName("general");
				foreach (XmlNode general_node in node)
				{
					general["uin"] = general_node["uin"].InnerText;
					general["password"] = general_node["password"].InnerText;
					
					general["warningkick"] = general_node["warningkick"].InnerText;
					
					general["quiz"] = general_node["quiz"].InnerText;
					general["quiztime"] = general_node["quiztime"].InnerText;
					general["bonus"] = general_node["bonus"].InnerText;
					general["minus-bonus"] = general_node["minus-bonus"].InnerText;
					
					general["antimate"] = general_node["antimate"].InnerText;
					general["antimate-char"] = general_node["antimate-char"].InnerText;
					
					general["changeroom"] = general_node["changeroom"].InnerText;
					general["autoroom"] = general_node["autoroom"].InnerText;
					
					general["admins"] = general_node["admins"].InnerText;
				}
				#endregion
				
				#region # Получаем список комнат #
				// rooms is an ordered list of seven-field arrays: [0] id, [1] name, [2]
				// description, [3] closed flag, [4] quiz, [5] "1" if the sender's group is in the
				// room's access list, [6] hidden flag. Code below indexes these arrays by
				// position, so changing the field order breaks the closed, access and hidden
				// checks.
				List<String[]> rooms = new List<String[]>();
				loadXML = new XmlDocument();
				_stream = new FileStream(".\\data\\rooms.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				loadXML.Load(_stream);
				_stream.Close();

				node = loadXML.GetElementsByTagName("room");
				// Like commands.xml, rooms.xml is read by tag position across the whole document:
				// each room element must hold one id, name, description, closed, quiz, access and
				// hidden element for the i-th values to belong to the same room.
				for (int i = 0; i < node.Count; i++)
				{
					string available = "0";
					if (userinfo != null)
					{
						// Availability works as for commands: the sender's group id must appear in
						// the room's comma-separated access list. For unregistered senders every
						// room stays "0".
						foreach (string group in loadXML.GetElementsByTagName("access")[i].InnerText.Split(new String[] { "," }, StringSplitOptions.None))
						{
							if (userinfo[TypeInfo.Group] == group)
							{
								available = "1";
							}
						}
					}
					rooms.Add(new String[] { loadXML.GetElementsByTagName("id")[i].InnerText,
						loadXML.GetElementsByTagName("name")[i].InnerText,
						loadXML.GetElementsByTagName("description")[i].InnerText,
						loadXML.GetElementsByTagName("closed")[i].InnerText,
						loadXML.GetElementsByTagName("quiz")[i].InnerText,
						available,
						loadXML.GetElementsByTagName("hidden")[i].InnerText
					});
				}
				#endregion
				
				#region # Получаем список групп #
				// groups maps a group id to [name, blocked flag]. Add throws ArgumentException on
				// a duplicate id, so a repeated id in groups.xml makes every message from a
				// registered or unregistered sender fail into the catch block.
				System.Collections.Generic.Dictionary<String, String[]> groups = new System.Collections.Generic.Dictionary<String, String[]>();
				loadXML = new XmlDocument();
				_stream = new FileStream(".\\data\\groups.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
				loadXML.Load(_stream);
				_stream.Close();

				node = loadXML.GetElementsByTagName("group");
				for (int i = 0; i < node.Count; i++)
				{
					groups.Add(loadXML.GetElementsByTagName("id")[i].InnerText, new String[] {
						loadXML.GetElementsByTagName("name")[i].InnerText,
						loadXML.GetElementsByTagName("blocked")[i].InnerText
					});
				}
				#endregion

				#region # Пользователь не зарегистрирован #
				// Unregistered sender: only the registration command is honoured. Any other text
				// gets the needregistration template, passed through operatorif.
				if (userinfo == null)
				{
					// The prefix tested here is the full value string of the registration command
					// rather than one alias taken from its comma list.
					if (text.IndexOf(commands["registration"][0]) == 0)
					{
						// The prefix must be followed by a space to carry a nick; the prefix alone
						// falls to the else branch, which replies with the usage hint.
						if (text.IndexOf(commands["registration"][0] + " ") == 0)
						{
							// Removing the prefix and its space leaves the requested nick: "!рег
							// Вася" with value "!рег" gives "Вася".
							text = text.Replace(commands["registration"][0] + " ", null);

							// Nick length rule: 3 to 15 characters inclusive. changenick and
							// setnick use the same bounds, so change them together.
							if (text.Length < 3)
							{
								SendMessage(uin, messages["nick-short"]);
								return;
							}
							if (text.Length > 15)
							{
								SendMessage(uin, messages["nick-long"]);
								return;
							}

							XmlDocument rxml = new XmlDocument();
							_stream = new FileStream(".\\data\\users.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
							rxml.Load(_stream);
							_stream.Close();

							node = rxml.GetElementsByTagName("user");

							// The new nick is compared with each stored nick exactly, case
							// included; a match rejects the registration before anything is
							// written to users.xml.
							for (int i = 0; i < node.Count; i++)
							{
								if (rxml.GetElementsByTagName("nick")[i].InnerText == text)
								{
									SendMessage(uin, messages["alreadyusednick"]);
									return;
								}
							}

							// The new id is the current user count plus one: with 4 user elements
							// in the file the new user gets id 5. Users are later addressed by
							// this id in most admin commands.
							Int32 id = node.Count + 1;

							var user = rxml.CreateElement("user");
							// The new user element is appended to the root of users.xml and filled
							// field by field below. The nick tag name is the one the duplicate
							// checks here and in setnick read back.
							var userresult = rxml.DocumentElement.AppendChild(user);

							var field = rxml.CreateElement("uin");
							field.InnerText = Convert.ToString(uin);
							userresult.AppendChild(field);

							field = rxml.CreateElement("id");
							field.InnerText = Convert.ToString(id);
							userresult.AppendChild(field);

							field = rxml.CreateElement("regtimestamp");
							// regtimestamp stores whole seconds since the Unix epoch in UTC, cast
							// to Int32; infouser later passes this value to timestamps.
							field.InnerText = Convert.ToString((Int32)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);
							userresult.AppendChild(field);
							
							field = rxml.CreateElement("nick");
							field.InnerText = text;
							userresult.AppendChild(field);
							
							field = rxml.CreateElement("group");
							field.InnerText = Convert.ToString(1);
							// New users start in group 1. personalinfo 0 makes their first login
							// set pinfo to "confirm", so they are offered the personal-info
							// wizard. sex, money and blocknick start at 0; name, city, status and
							// ignorepm start empty.
							userresult.AppendChild(field);
							
							field = rxml.CreateElement("personalinfo");
							field.InnerText = Convert.ToString(0);
							userresult.AppendChild(field);
							
							field = rxml.CreateElement("name");
							field.InnerText = null;
							userresult.AppendChild(field);
							
							field = rxml.CreateElement("sex");
							field.InnerText = Convert.ToString(0);
							userresult.AppendChild(field);
							
							field = rxml.CreateElement("city");
							field.InnerText = null;
							userresult.AppendChild(field);
							
							field = rxml.CreateElement("money");
							field.InnerText = Convert.ToString(0);
							userresult.AppendChild(field);
							
							field = rxml.CreateElement("status");
							field.InnerText = null;
							userresult.AppendChild(field);

							//Ignorepm
							field = rxml.CreateElement("ignorepm");
							field.InnerText = null;
							userresult.AppendChild(field);

							//Block nick
							field = rxml.CreateElement("blocknick");
							field.InnerText = Convert.ToString(0);
							userresult.AppendChild(field);

							// The document is saved back to the same path. The reading stream was
							// closed before, so the file is free to be overwritten.
							rxml.Save(".\\data\\users.xml");

							// The new user gets registrationok. Every Online entry except the
							// sender then receives registrationuser with the new nick and id
							// filled in.
							SendMessage(uin, messages["registrationok"]);
							
							String curmessage = operatorif(messages["registrationuser"]
							                              .Replace("<user:nick>", text)
							                              .Replace("<user:id>", Convert.ToString(id)));
							
							foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
							{
								if (one.Key != uin)
								{
									SendMessage(one.Key, curmessage);
								}
							}
						}
						else
						{
							// Registration prefix without a following space: the sender gets a
							// usage hint built from the registration value.
							SendMessage(uin, String.Concat("Для регистрации наберите ", commands["registration"][0], " <ник>"));
						}
					}
					else
					{
						// needregistration goes through operatorif with no other substitution.
						SendMessage(uin, operatorif(messages["needregistration"]));
					}
				}
				#endregion
				
				#region # Группа пользователя не заблокирована #
				else if ((groups[userinfo[TypeInfo.Group]][1] == "0") || (admin))
				{
					// This branch runs for registered senders whose group has blocked flag "0", or
					// for admins. The group lookup runs before the admin test, so a group id
					// missing from groups throws into the catch block; a blocked non-admin gets no
					// reply. Senders with no Online entry go to the login branch at the end.
					if (Online.ContainsKey(uin))
					{
						// A message from an online user resets their time entry to "0".
						Online[uin]["time"] = "0";
						
						#region # Пользователь находится в комнате #
						// A room of "unknown" means the user logged in with general changeroom set
						// to "1" and has not picked a room yet; such users go to the
						// room-selection branch further down. Otherwise the states are checked in
						// priority order: help menu, pending private message, personal-info
						// wizard, then commands.
						if (Online[uin]["room"] != "unknown")
						{
							// help "1" is set by the help command when it got no valid category;
							// in this state the next message is read as a category number.
							if (Online[uin]["help"] == "1")
							{
								// Only the exact strings "0" to "5" are accepted. Any other reply
								// repeats the prompt and keeps help mode on.
								if ((text == "0") || (text == "1") || (text == "2") || (text == "3") || (text == "4") || (text == "5"))
								{
									// "0" leaves help mode without listing anything.
									if (text == "0")
									{
										Online[uin]["help"] = "0";
										SendMessage(uin, "Вы вышли из справочного меню!");
									}
									else
									{
										String curmessage = null;
										// Collects the first alias plus help text of each command
										// whose help category equals the chosen number and that
										// the sender may use; admins see every command in the
										// category. A command valued "!ник,!n" with help text " -
										// смена ника" adds the line "!ник - смена ника".
										foreach (var one in commands)
										{
											if (one.Value[2] == text)
												if ((one.Value[1] == "1") || (admin))
													curmessage += Environment.NewLine + one.Value[0].Split(',')[0] + one.Value[3];
										}
										
										// Category 1 also lists the built-in info command. For "1"
										// curmessage is therefore never null and the no-commands
										// reply cannot occur.
										if (text == "1")
											curmessage += Environment.NewLine + "!очате - информация о программе чата";
										
										// Plugins add help lines through Help, a sequence of
										// [category, line] pairs; a plugin with null Help is
										// skipped.
										foreach (String plugin in plugins.Keys)
										{
											IPlugin cur = ((IPlugin)plugins[plugin]);
											if (cur.Help != null)
												foreach (String[] plug in cur.Help)
												{
													if (plug[0] == text)
														curmessage += Environment.NewLine + plug[1];
												}
										}
										
										// Help mode is cleared in both outcomes so the next
										// message is handled normally. The category title is
										// prepended only after the list is known to be non-empty.
										if (curmessage != null)
										{
											Online[uin]["help"] = "0";
											
											if (text == "1") curmessage = "Основные:" + Environment.NewLine + curmessage;
											
											if (text == "2") curmessage = "Пользовательские:" + Environment.NewLine + curmessage;
											
											if (text == "3") curmessage = "Игровые:" + Environment.NewLine + curmessage;
											
											if (text == "4") curmessage = "Вип команды:" + Environment.NewLine + curmessage;
											
											if (text == "5") curmessage = "Администраторские:" + Environment.NewLine + curmessage;
											
											SendMessage(uin, curmessage);
										}
										else
										{
											Online[uin]["help"] = "0";
											SendMessage(uin, "Нет доступных команд.");
										}
										
									}
								}
								else
								{
									// Invalid reply in help mode: the prompt repeats and the
									// sender stays in help mode until they send "0" to "5".
									SendMessage(uin, "Укажите номер справки." + Environment.NewLine + "Для выхода введите [0]");
								}
							}
							
							#region # Отправляем лс #
							else if (Online[uin]["pm"] != "")
							{
								// A non-empty pm entry holds the recipient's UIN, chosen by the
								// sendpm command. The whole message becomes the private text, so
								// no command parsing happens while it is set.
								Dictionary<TypeInfo, String> curuserinfo = Users.Get.Operation(TypeId.Uin, Convert.ToInt64(Online[uin]["pm"]));
								
								// Sender placeholders are filled and passed through operatorif
								// first; <message:text> is replaced afterwards, so the user's own
								// text is inserted verbatim and not processed by operatorif. The
								// recipient is addressed by UIN without an Online check.
								SendMessage(Convert.ToInt64(Online[uin]["pm"]), operatorif(messages["pmget"]
								                                                           .Replace("<user:uin>", userinfo[TypeInfo.Uin])
								                                                           .Replace("<user:id>", userinfo[TypeInfo.Id])
								                                                           .Replace("<user:nick>", userinfo[TypeInfo.Nick])
								                                                           .Replace("<user:group>", userinfo[TypeInfo.Group])
								                                                           .Replace("<user:name>", userinfo[TypeInfo.Name])
								                                                           .Replace("<user:sex>", userinfo[TypeInfo.Sex])
								                                                           .Replace("<user:city>", userinfo[TypeInfo.City])
								                                                           .Replace("<user:money>", userinfo[TypeInfo.Money])
								                                                           .Replace("<user:status>", userinfo[TypeInfo.Status])
								                                                          ).Replace("<message:text>", text));
								
								// pm is cleared after one message, so each private message needs a
								// new sendpm command.
								Online[uin]["pm"] = "";
								SendMessage(uin, operatorif(messages["pmsended"]));
							}
							#endregion
							
							#region # Пользователь вводит личную информацию #
							else if (Online[uin]["pinfo"] != "")
							{
								#region # Пользователю предлагают ввести личную информацию #
								// pinfo drives a small wizard: "confirm", then "name", "sex",
								// "city", and finally "". It starts at "confirm" on login when
								// PersonalInfo is "0", or at "name" through setinfo. Replies are
								// tested with IndexOf(...) == 0, so only the start of the text
								// counts: "1" and "1abc" both mean yes.
								if (Online[uin]["pinfo"] == "confirm")
								{
									if (text.IndexOf("1") == 0)
									{
										// Accepting moves to the name step; the prompt offers "0"
										// to skip each field.
										Online[uin]["pinfo"] = "name";
										SendMessage(uin, "Укажите ваше имя:" + Environment.NewLine + "0 - Пропуск пункта");
									}
									else if (text.IndexOf("2") == 0)
									{
										Online[uin]["pinfo"] = "";
										// Declining stores PersonalInfo "1"; the next login then
										// sets pinfo to "" and the question is not asked again.
										Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.PersonalInfo, "1");
										SendMessage(uin, "Ввод личной информации отменен");
									}
									else
									{
										// Any other reply repeats the yes/no question and keeps
										// the confirm step.
										SendMessage(uin, "Хотите указать больше информации о себе?" + Environment.NewLine +
										            "1 - Да" + Environment.NewLine + "2 - Нет");
									}
								}
								#endregion
								
								#region # Ждем ввода имени #
								else if (Online[uin]["pinfo"] == "name")
								{
									// A reply not starting with "0" is stored as the name; "0"
									// skips the field and leaves the stored name as it was.
									if (text.IndexOf("0") != 0)
										Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.Name, text);
									
									// The wizard moves on to the sex step whether or not a name
									// was stored.
									Online[uin]["pinfo"] = "sex";
									
									SendMessage(uin, "Укажите ваш пол:" + Environment.NewLine +
									            "1 - Мужской" + Environment.NewLine +
									            "2 - Женский" + Environment.NewLine +
									            "0 - Пропуск пункта");
								}
								#endregion
								
								#region # Ждем ввода пола #
								else if (Online[uin]["pinfo"] == "sex")
								{
									// "0" skips the sex field without writing anything and moves
									// to the city step.
									if (text.IndexOf("0") == 0)
									{
										Online[uin]["pinfo"] = "city";
										SendMessage(uin, "Укажите ваш город:" + Environment.NewLine + "0 - Пропуск пункта");
									}
									else if ((text.IndexOf("1") == 0) || (text.IndexOf("2") == 0))
									{
										// The whole reply is stored, so "1" and "2" are the
										// expected values but "1x" would be stored as is. Replies
										// starting with anything else repeat the question and keep
										// this step.
										Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.Sex, text);
										
										Online[uin]["pinfo"] = "city";
										SendMessage(uin, "Укажите ваш город:" + Environment.NewLine + "0 - Пропуск пункта");
									}
									else
									{
										SendMessage(uin, "Укажите ваш пол:" + Environment.NewLine +
										            "1 - Мужской" + Environment.NewLine +
										            "2 - Женский" + Environment.NewLine +
										            "0 - Пропуск пункта");
									}
								}
								#endregion
								
								#region # Ждем ввода города #
								else if (Online[uin]["pinfo"] == "city")
								{
									// As with the name, a reply not starting with "0" is stored as
									// the city.
									if (text.IndexOf("0") != 0)
										Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.City, text);
									
									Online[uin]["pinfo"] = "";
									// Finishing the city step ends the wizard and stores
									// PersonalInfo "1", as declining does, so the confirm question
									// stops appearing at login.
									Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.PersonalInfo, "1");
									SendMessage(uin, "Спасибо за указание личной информации");
								}
								#endregion
								
							}
							#endregion
							
							#region # Команды пользователя #
							else
							{
								#region # Вывод программы чата #
								// The built-in info command is tested before plugin handlers and
								// the alias loop, so neither a plugin nor a configured alias can
								// take it over. It is still a prefix test, so any text starting
								// with it gets the reply.
								if (text.IndexOf("!очате") == 0)
								{
									SendMessage(uin, "Программа чата: ICQChat Manager" + Environment.NewLine +
									            "Версия: 1.3");
									return;
								}
								#endregion
								
								#region # Передаем сообщение обработчикам #
								// Handlers registered on ReceivedMessageEvent are called one at a
								// time in invocation order. The first handler that returns true
								// consumes the message and ends processing. Walking the invocation
								// list by hand, instead of raising the event, is what lets a
								// handler's return value stop the chain.
								if (ReceivedMessageEvent != null)
								{
									Delegate[] DelegateList = ReceivedMessageEvent.GetInvocationList();
									foreach (Delegate number in DelegateList)
									{
										ReceivedMessageEventHandler handler = (ReceivedMessageEventHandler)number;
										if (handler(this, new ReceivedMessageEventArgs(Convert.ToInt64(uin), text, admin)))
											return;
									}
								}
								#endregion
								
								// Alias loop: i is an alias position shared by every command. Each
								// pass tests every command's i-th alias, if it has one, as a
								// prefix of text in the order written below; errorcommands counts
								// the commands that still had an i-th alias. With login "!вход,!в"
								// and all other commands single-alias, pass 0 tests all first
								// aliases, pass 1 tests only "!в" (count 1), and pass 2 counts 0
								// and stops.
								Int32 i = -1; Int32 errorcommands = 0;
								do
								{
									// Reset on each pass so the count covers this alias position
									// alone.
									errorcommands = 0;
									
									#region # Команда входа #
									i++;
									// The count is raised before the prefix test, so a matched
									// command leaves errorcommands at 1 or more. The check after
									// the loop relies on this to tell a match from running out of
									// alias positions.
									errorcommands = ((i < commands["login"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									// Matching is a prefix test, so the first command in this
									// order whose alias starts the text wins. A short alias can
									// shadow a longer alias of a later command at the same
									// position, and first aliases are all tested before any second
									// alias.
									if ((i < commands["login"][0].Split(',').Length) && (text.IndexOf(commands["login"][0].Split(',')[i]) == 0))
									{
										// Each command repeats this gate: [1] "1" (the sender's
										// group is listed in its access) or admin, otherwise
										// accessdenied. An online sender using login only gets
										// youalreadyauth; the session is not changed.
										if ((commands["login"][1] == "1") || (admin))
											SendMessage(uin, messages["youalreadyauth"]);
										else
											SendMessage(uin, messages["accessdenied"]);
										
										// Each matched command ends with break, which leaves the
										// do-while; some return earlier, which also skips the
										// debug timing report.
										break;
									}
									#endregion
									
									#region # Команда выхода #
									errorcommands = ((i < commands["logout"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["logout"][0].Split(',').Length) && (text.IndexOf(commands["logout"][0].Split(',')[i]) == 0))
									{
										if ((commands["logout"][1] == "1") || (admin))
										{
											// The logout notice is filled from the sender's
											// snapshot and goes to the other users in the sender's
											// current room.
											String curmessage = operatorif(messages["userlogout"]
											                              .Replace("<user:uin>", userinfo[TypeInfo.Uin])
											                              .Replace("<user:id>", userinfo[TypeInfo.Id])
											                              .Replace("<user:nick>", userinfo[TypeInfo.Nick])
											                              .Replace("<user:group>", userinfo[TypeInfo.Group])
											                              .Replace("<user:name>", userinfo[TypeInfo.Name])
											                              .Replace("<user:sex>", userinfo[TypeInfo.Sex])
											                              .Replace("<user:city>", userinfo[TypeInfo.City])
											                              .Replace("<user:money>", userinfo[TypeInfo.Money])
											                              .Replace("<user:status>", userinfo[TypeInfo.Status]));

											foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
											{
												if ((one.Key != uin) && (one.Value["room"] == Online[uin]["room"]))
												{
													SendMessage(one.Key, curmessage);
												}
											}
											
											// Online.Remove comes after the loop because the loop
											// reads Online[uin]["room"]. Without the entry, the
											// next message from this UIN goes to the login branch.
											Online.Remove(uin);
											SendMessage(uin, messages["logoutok"]);
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда помощи #
									errorcommands = ((i < commands["help"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["help"][0].Split(',').Length) && (text.IndexOf(commands["help"][0].Split(',')[i]) == 0))
									{
										// With the alias followed by " 2" the remainder is "2".
										// With the bare alias nothing is removed and the remainder
										// is the whole text, which is no category, so the menu is
										// shown.
										String _text = text.Replace(commands["help"][0].Split(',')[i] + " ", null);
										// Same listing as in help mode, but help mode is not
										// entered. "0" is accepted here too and lists commands
										// whose help category is "0".
										if ((_text == "0") || (_text == "1") || (_text == "2") || (_text == "3") ||
										    (_text == "4") || (_text == "5"))
										{
											String curmessage = null;
											foreach (var one in commands)
											{
												if (one.Value[2] == _text)
													if ((one.Value[1] == "1") || (admin))
														curmessage += Environment.NewLine + one.Value[0].Split(',')[0] + one.Value[3];
											}

											if (_text == "1")
												curmessage += Environment.NewLine + "!очате - информация о программе чата";

											foreach (String plugin in plugins.Keys)
											{
												IPlugin cur = ((IPlugin)plugins[plugin]);
												if (cur.Help != null)
													foreach (String[] plug in cur.Help)
													{
														if (plug[0] == _text)
															curmessage += Environment.NewLine + plug[1];
													}
											}
											
											if (curmessage != null)
											{
												if (_text == "1") curmessage = "Основные:" + Environment.NewLine + curmessage;
												
												if (_text == "2") curmessage = "Пользовательские:" + Environment.NewLine + curmessage;
												
												if (_text == "3") curmessage = "Игровые:" + Environment.NewLine + curmessage;
												
												if (_text == "4") curmessage = "Вип команды:" + Environment.NewLine + curmessage;
												
												if (_text == "5") curmessage = "Администраторские:" + Environment.NewLine + curmessage;
												
												SendMessage(uin, curmessage);
											}
											else
											{
												SendMessage(uin, "Нет доступных команд.");
											}
											
										}
										else
										{
											// Without a valid category the sender enters help
											// mode, and the help-mode branch reads their next
											// message as a category number.
											Online[uin]["help"] = "1";
											SendMessage(uin, "Справка:" + Environment.NewLine + "1 » Основные" + Environment.NewLine +
											            "2 » Пользовательские" + Environment.NewLine + "3 » Игровые" +
											            Environment.NewLine + "4 » Вип команды" + Environment.NewLine +
											            "5 » Администраторские" + Environment.NewLine + "Для выхода введите [0]");
										}
										
										break;
									}
									#endregion
									
									#region # Команда просмотра информации о юзере #
									errorcommands = ((i < commands["infouser"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["infouser"][0].Split(',').Length) && (text.IndexOf(commands["infouser"][0].Split(',')[i]) == 0))
									{
										if ((commands["infouser"][1] == "1") || (admin))
										{
											// The argument must follow the alias and a space; the
											// bare alias gets a usage hint naming the alias that
											// was typed.
											if (text.IndexOf(commands["infouser"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["infouser"][0].Split(',')[i] + " ", null);
												// An empty remainder becomes " " because the id
												// pattern ^(\d+)*$ also matches an empty string. The
												// space makes the pattern fail, giving bad-iduser
												// instead of a Convert.ToInt64 error on "".
												if (_text.Length == 0)
													_text = " ";
												
												// The pattern accepts digit strings of any length; a
												// number beyond Int64 range passes it but makes
												// Convert.ToInt64 throw into the catch block.
												if (Regex.Match(_text, "^(\\d+)*$").Success)
												{
													// Users are looked up by their chat id (TypeId.Id)
													// here, not by UIN; null means no such id.
													Dictionary<TypeInfo, String> curuserinfo = Users.Get.Operation(TypeId.Id, Convert.ToInt64(_text));
													if (curuserinfo != null)
													{
														// Placeholders with an underscore, such as
														// <user:_nick>, describe the looked-up user; plain
														// ones describe the sender. Group placeholders show
														// the group name, or "- Неизвестно -" when the id is
														// not in groups. The filled text and the target's
														// registration timestamp go to timestamps, and that
														// result through operatorif.
														SendMessage(uin, operatorif(timestamps(
															messages["infouser"]
															.Replace("<user:_uin>", curuserinfo[TypeInfo.Uin])
															.Replace("<user:_id>", curuserinfo[TypeInfo.Id])
															.Replace("<user:_nick>", curuserinfo[TypeInfo.Nick])
															.Replace("<user:_group>",
															         (groups.ContainsKey(curuserinfo[TypeInfo.Group])) ? groups[curuserinfo[TypeInfo.Group]][0] : "- Неизвестно -")
															.Replace("<user:_group_id>", curuserinfo[TypeInfo.Group])
															.Replace("<user:_name>", curuserinfo[TypeInfo.Name])
															.Replace("<user:_sex>", curuserinfo[TypeInfo.Sex])
															.Replace("<user:_city>", curuserinfo[TypeInfo.City])
															.Replace("<user:_money>", curuserinfo[TypeInfo.Money])
															.Replace("<user:_status>", curuserinfo[TypeInfo.Status])
															
															.Replace("<user:uin>", userinfo[TypeInfo.Uin])
															.Replace("<user:id>", userinfo[TypeInfo.Id])
															.Replace("<user:nick>", userinfo[TypeInfo.Nick])
															.Replace("<user:group>",
															         (groups.ContainsKey(userinfo[TypeInfo.Group])) ? groups[userinfo[TypeInfo.Group]][0] : "- Неизвестно -")
															.Replace("<user:group_id>", userinfo[TypeInfo.Group])
															.Replace("<user:name>", userinfo[TypeInfo.Name])
															.Replace("<user:sex>", userinfo[TypeInfo.Sex])
															.Replace("<user:city>", userinfo[TypeInfo.City])
															.Replace("<user:money>", userinfo[TypeInfo.Money])
															.Replace("<user:status>", userinfo[TypeInfo.Status]),
															Convert.ToInt32(curuserinfo[TypeInfo.RegTimestamp]))));
													}
													else
													{
														SendMessage(uin, messages["usernotexist"]);
													}
												}
												else
												{
													SendMessage(uin, messages["bad-iduser"]);
												}
											}
											else
											{
												SendMessage(uin, "Для просмотра информации о пользователе введите " +
												            commands["infouser"][0].Split(',')[i] + " <id>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда смены ника #
									errorcommands = ((i < commands["changenick"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["changenick"][0].Split(',').Length) && (text.IndexOf(commands["changenick"][0].Split(',')[i]) == 0))
									{
										if ((commands["changenick"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["changenick"][0].Split(',')[i] + " ") == 0)
											{
												// The sender's BlockInfo must be "0";
												// blockchangenick sets it to "1", and then the
												// sender gets youcantchangenick.
												if (userinfo[TypeInfo.BlockInfo] == "0")
												{
													// The new nick is the text after the alias and a
													// space; the 3 to 15 length rule matches
													// registration.
													String _text = text.Replace(commands["changenick"][0].Split(',')[i] + " ", null);
													
													if (_text.Length < 3)
													{
														SendMessage(uin, messages["nick-short"]);
														break;
													}
													if (_text.Length > 15)
													{
														SendMessage(uin, messages["nick-long"]);
														break;
													}
													
													// The nick is stored before the notices are built.
													// The notices use the snapshot taken at the start,
													// so <user:nick> is the old nick and <user:new_nick>
													// the new one.
													Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.Nick, _text);
													
													SendMessage(uin, operatorif(messages["nickchanged"]
													                            .Replace("<user:uin>", userinfo[TypeInfo.Uin])
													                            .Replace("<user:id>", userinfo[TypeInfo.Id])
													                            .Replace("<user:nick>", userinfo[TypeInfo.Nick])
													                            .Replace("<user:new_nick>", _text)
													                            .Replace("<user:group>", userinfo[TypeInfo.Group])
													                            .Replace("<user:name>", userinfo[TypeInfo.Name])
													                            .Replace("<user:sex>", userinfo[TypeInfo.Sex])
													                            .Replace("<user:city>", userinfo[TypeInfo.City])
													                            .Replace("<user:money>", userinfo[TypeInfo.Money])
													                            .Replace("<user:status>", userinfo[TypeInfo.Status])
													                           ));
													
													String curmessage = operatorif(messages["usersetnewnick"]
													                               .Replace("<user:uin>", userinfo[TypeInfo.Uin])
													                               .Replace("<user:id>", userinfo[TypeInfo.Id])
													                               .Replace("<user:nick>", userinfo[TypeInfo.Nick])
													                               .Replace("<user:new_nick>", _text)
													                               .Replace("<user:group>", userinfo[TypeInfo.Group])
													                               .Replace("<user:name>", userinfo[TypeInfo.Name])
													                               .Replace("<user:sex>", userinfo[TypeInfo.Sex])
													                               .Replace("<user:city>", userinfo[TypeInfo.City])
													                               .Replace("<user:money>", userinfo[TypeInfo.Money])
													                               .Replace("<user:status>", userinfo[TypeInfo.Status])
													                              );
													
													// usersetnewnick goes to the other users in the
													// sender's room only.
													foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
													{
														if ((one.Key != uin) && (one.Value["room"] == Online[uin]["room"]))
														{
															SendMessage(one.Key, curmessage);
														}
													}
													
													break;
												}
												else
												{
													SendMessage(uin, messages["youcantchangenick"]);
													break;
												}
											}
											else
											{
												SendMessage(uin, "Для смены ника введите " + commands["changenick"][0].Split(',')[i] +
												            " <ник>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда вывода списка комнат #
									errorcommands = ((i < commands["showrooms"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["showrooms"][0].Split(',').Length) && (text.IndexOf(commands["showrooms"][0].Split(',')[i]) == 0))
									{
										if ((commands["showrooms"][1] == "1") || (admin))
										{
											// Builds the room list line by line from the roomline
											// template, filling [5] as <room:access> and the live
											// user count as <room:users>.
											String curmessage = null;
											
											foreach (String[] one in rooms)
											{
												// Rooms whose hidden flag [6] is not "0" are left
												// out of the list.
												if (one[6] == "0")
												{
													Int64 count = 0;
													foreach (KeyValuePair<Int64, LDictionary<String, String>> user in Online)
													{
														// A room's count is the number of Online entries
														// whose room equals its id: two users with room "3"
														// give <room:users> 2 for room 3.
														if (user.Value["room"] == one[0])
														{
															count++;
														}
													}
													
													curmessage += operatorif(messages["roomline"]
													                         .Replace("<room:id>", one[0])
													                         .Replace("<room:name>", one[1])
													                         .Replace("<room:description>", one[2])
													                         .Replace("<room:closed>", one[3])
													                         .Replace("<room:quiz>", one[4])
													                         .Replace("<room:access>", one[5])
													                         .Replace("<room:users>", Convert.ToString(count)));
												}
											}
											
											// If no room is visible curmessage stays null, and
											// Replace with a null new value removes <room:list>
											// from the template.
											SendMessage(uin, operatorif(messages["roomslist"].Replace("<room:list>", curmessage)));
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда смены комнаты #
									errorcommands = ((i < commands["changeroom"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["changeroom"][0].Split(',').Length) && (text.IndexOf(commands["changeroom"][0].Split(',')[i]) == 0))
									{
										if ((commands["changeroom"][1] == "1") || (admin))
										{
											// The bare alias gets a usage hint; otherwise the
											// remainder must be a numeric room id.
											if (text.IndexOf(commands["changeroom"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["changeroom"][0].Split(',')[i] + " ", null);
												if (_text.Length == 0)
													_text = " ";
												
												if (Regex.Match(_text, "^(\\d+)*$").Success)
												{
													String[] userroom = null;
													// The first room with exactly this id string is
													// used. Ids are compared as strings, so "03" does
													// not find room "3".
													foreach (String[] one in rooms)
													{
														if (one[0] == _text)
														{
															userroom = one;
															break;
														}
													}
													
													// A target equal to the current room gives
													// alreadyinroom and nothing changes.
													if (_text != Online[uin]["room"])
													{
														if (userroom != null)
														{
															// Entry rules in order: the room must not be closed
															// ([3] "0"), then the sender's group must be in its
															// access list ([5] "1"). Admins skip both. Failures
															// give enterinroomerror and groupaccessroom
															// respectively.
															if ((userroom[3] == "0") || (admin))
															{
																if ((userroom[5] == "1") || (admin))
																{
																	if (_text != "unknown")
																	{
																		// Two notices are built from the same fields:
																		// userchangedroom for the room being left and
																		// userenterroom for the room being entered. The
																		// group name comes from groups[...] directly, which
																		// the blocked-group check at the top has already
																		// shown to exist.
																		String curmessage = operatorif(messages["userchangedroom"]
																		                               .Replace("<room:id>", userroom[0])
																		                               .Replace("<room:name>", userroom[1])
																		                               .Replace("<room:description>", userroom[2])
																		                               .Replace("<room:closed>", userroom[3])
																		                               .Replace("<room:quiz>", userroom[4])
																		                               .Replace("<room:level>", userroom[5])
																		                               .Replace("<user:uin>", userinfo[TypeInfo.Uin])
																		                               .Replace("<user:id>", userinfo[TypeInfo.Id])
																		                               .Replace("<user:nick>", userinfo[TypeInfo.Nick])
																		                               .Replace("<user:group>", groups[userinfo[TypeInfo.Group]][0])
																		                               .Replace("<user:group_id>", userinfo[TypeInfo.Group])
																		                               .Replace("<user:name>", userinfo[TypeInfo.Name])
																		                               .Replace("<user:sex>", userinfo[TypeInfo.Sex])
																		                               .Replace("<user:city>", userinfo[TypeInfo.City])
																		                               .Replace("<user:money>", userinfo[TypeInfo.Money])
																		                               .Replace("<user:status>", userinfo[TypeInfo.Status])
																		                              );
																		
																		String curmessage2 = operatorif(messages["userenterroom"]
																		                                .Replace("<room:id>", userroom[0])
																		                                .Replace("<room:name>", userroom[1])
																		                                .Replace("<room:description>", userroom[2])
																		                                .Replace("<room:closed>", userroom[3])
																		                                .Replace("<room:quiz>", userroom[4])
																		                                .Replace("<room:level>", userroom[5])
																		                                .Replace("<user:uin>", userinfo[TypeInfo.Uin])
																		                                .Replace("<user:id>", userinfo[TypeInfo.Id])
																		                                .Replace("<user:nick>", userinfo[TypeInfo.Nick])
																		                                .Replace("<user:group>", groups[userinfo[TypeInfo.Group]][0])
																		                                .Replace("<user:group_id>", userinfo[TypeInfo.Group])
																		                                .Replace("<user:name>", userinfo[TypeInfo.Name])
																		                                .Replace("<user:sex>", userinfo[TypeInfo.Sex])
																		                                .Replace("<user:city>", userinfo[TypeInfo.City])
																		                                .Replace("<user:money>", userinfo[TypeInfo.Money])
																		                                .Replace("<user:status>", userinfo[TypeInfo.Status])
																		                               );
																		
																		// The broadcast runs before the room entry is
																		// updated, so Online[uin]["room"] still names the
																		// old room when deciding who gets which notice. With
																		// the update first, users of the new room would
																		// match the first test and get the leaving notice.
																		foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
																		{
																			if (one.Key != uin)
																			{
																				#region # Юзер в старой комнате #
																				if (one.Value["room"] == Online[uin]["room"])
																				{
																					SendMessage(one.Key, curmessage);
																				}
																				#endregion
																				
																				#region # Юзер в новой комнате #
																				else if (one.Value["room"] == _text)
																				{
																					SendMessage(one.Key, curmessage2);
																				}
																				#endregion
																			}
																		}
																		
																		// The switch is committed, then the sender receives
																		// roomshow describing the new room with their own
																		// details.
																		Online[uin]["room"] = _text;
																		SendMessage(uin, operatorif(messages["roomshow"]
																		                            .Replace("<room:id>", userroom[0])
																		                            .Replace("<room:name>", userroom[1])
																		                            .Replace("<room:description>", userroom[2])
																		                            .Replace("<room:closed>", userroom[3])
																		                            .Replace("<room:quiz>", userroom[4])
																		                            .Replace("<room:level>", userroom[5])
																		                            .Replace("<room:id>", userroom[0])
																		                            .Replace("<room:name>", userroom[1])
																		                            .Replace("<room:description>", userroom[2])
																		                            .Replace("<room:closed>", userroom[3])
																		                            .Replace("<room:quiz>", userroom[4])
																		                            .Replace("<room:level>", userroom[5])
																		                            .Replace("<user:uin>", userinfo[TypeInfo.Uin])
																		                            .Replace("<user:id>", userinfo[TypeInfo.Id])
																		                            .Replace("<user:nick>", userinfo[TypeInfo.Nick])
																		                            .Replace("<user:group>", groups[userinfo[TypeInfo.Group]][0])
																		                            .Replace("<user:group_id>", userinfo[TypeInfo.Group])
																		                            .Replace("<user:name>", userinfo[TypeInfo.Name])
																		                            .Replace("<user:sex>", userinfo[TypeInfo.Sex])
																		                            .Replace("<user:city>", userinfo[TypeInfo.City])
																		                            .Replace("<user:money>", userinfo[TypeInfo.Money])
																		                            .Replace("<user:status>", userinfo[TypeInfo.Status])
																		                           ));
																	}
																	else
																	{
																		SendMessage(uin, "Вход в данную комнату запрещен.");
																	}
																}
																else
																{
																	SendMessage(uin, operatorif(messages["groupaccessroom"]
																	                            .Replace("<room:id>", userroom[0])
																	                            .Replace("<room:name>", userroom[1])
																	                            .Replace("<room:description>", userroom[2])
																	                            .Replace("<room:closed>", userroom[3])
																	                            .Replace("<room:quiz>", userroom[4])
																	                            .Replace("<room:level>", userroom[5])));
																}
															}
															else
															{
																SendMessage(uin, operatorif(messages["enterinroomerror"]
																                            .Replace("<room:id>", userroom[0])
																                            .Replace("<room:name>", userroom[1])
																                            .Replace("<room:description>", userroom[2])
																                            .Replace("<room:closed>", userroom[3])
																                            .Replace("<room:quiz>", userroom[4])
																                            .Replace("<room:level>", userroom[5])));
															}
														}
														else
														{
															// Numeric id with no matching room: roomnotexist
															// names the requested id.
															SendMessage(uin, operatorif(messages["roomnotexist"].Replace("<room:id>", _text)));
														}
													}
													else
													{
														SendMessage(uin, operatorif(messages["alreadyinroom"]
														                            .Replace("<room:id>", userroom[0])
														                            .Replace("<room:name>", userroom[1])
														                            .Replace("<room:description>", userroom[2])
														                            .Replace("<room:closed>", userroom[3])
														                            .Replace("<room:quiz>", userroom[4])
														                            .Replace("<room:level>", userroom[5])));
													}
												}
												else
												{
													SendMessage(uin, messages["bad-idroom"]);
												}
											}
											else
											{
												SendMessage(uin, "Для выбора комнаты введите " + commands["changeroom"][0].Split(',')[i] +
												            " <id>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										break;
									}
									#endregion
									
									#region # Команда отправки лс #
									errorcommands = ((i < commands["sendpm"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["sendpm"][0].Split(',').Length) && (text.IndexOf(commands["sendpm"][0].Split(',')[i]) == 0))
									{
										if ((commands["sendpm"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["sendpm"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["sendpm"][0].Split(',')[i] + " ", null);
												if (_text.Length == 0)
													_text = " ";
												
												// Same id rules as infouser: digits only, with an
												// empty remainder turned into " " so it fails.
												if (Regex.Match(_text, "^(\\d+)*$").Success)
												{
													// The recipient is found by chat id. Their ignore
													// list (IgnorePm) is a comma-separated list of
													// sender ids, empty when nobody is ignored.
													Dictionary<TypeInfo, String> curuserinfo = Users.Get.Operation(TypeId.Id, Convert.ToInt64(_text));
													if (curuserinfo != null)
													{
														#region # Игнор-лист получателя пуст #
														// Empty ignore list: PM mode is armed at once.
														if (curuserinfo[TypeInfo.IgnorePm] == "")
														{
															// Storing the recipient's UIN in pm makes the
															// sender's next message the private text, handled by
															// the pm branch near the top.
															Online[uin]["pm"] = curuserinfo[TypeInfo.Uin];
															SendMessage(uin, messages["entertextpm"]);
														}
														#endregion

														#region # В игнор-листе получателя несколько ID #
														else if (curuserinfo[TypeInfo.IgnorePm].Contains(","))
														{
															// Several ids: the sender's id is compared with each
															// entry. List "4,7,9" and sender id 7 give
															// userignoredpm and end the method.
															foreach (String id in curuserinfo[TypeInfo.IgnorePm].Split(new String[] { "," }, StringSplitOptions.None))
															{
																if (id == userinfo[TypeInfo.Id])
																{
																	SendMessage(uin, messages["userignoredpm"]);
																	return;
																}
															}
															Online[uin]["pm"] = curuserinfo[TypeInfo.Uin];
															SendMessage(uin, messages["entertextpm"]);
														}
														#endregion
														
														#region # Отправитель в игнор-листе получателя #
														else if (curuserinfo[TypeInfo.IgnorePm] == userinfo[TypeInfo.Id])
														{
															// A single id without commas is compared whole: list
															// "7" blocks sender 7, while list "17" does not.
															SendMessage(uin, messages["userignoredpm"]);
														}
														#endregion

														#region # Отправитель не в игнор-листе получателя #
														else
														{
															// The sender is not in a one-id ignore list, so PM
															// mode is armed as in the empty case.
															Online[uin]["pm"] = curuserinfo[TypeInfo.Uin];
															SendMessage(uin, messages["entertextpm"]);
														}
														#endregion
													}
													else
													{
														SendMessage(uin, messages["usernotexist"]);
													}
												}
												else
												{
													SendMessage(uin, messages["bad-iduser"]);
												}
											}
											else
											{
												SendMessage(uin, "Для отправки личного сообщения введите " +
												            commands["sendpm"][0].Split(',')[i] + " <id>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда просмотра списка пользователей комнаты #
									errorcommands = ((i < commands["usersinroom"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["usersinroom"][0].Split(',').Length) && (text.IndexOf(commands["usersinroom"][0].Split(',')[i]) == 0))
									{
										if ((commands["usersinroom"][1] == "1") || (admin))
										{
											String curmessage = null;
											
											// Each online user is looked up by UIN and listed if
											// they share the sender's room; the sender is listed
											// too. Users whose profile lookup returns null are
											// left out.
											foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
											{
												Dictionary<TypeInfo, String> curuserinfo =
													Users.Get.Operation(TypeId.Uin, one.Key);
												
												if ((curuserinfo != null) && (one.Value["room"] == Online[uin]["room"]))
												{
													curmessage += operatorif(messages["userinroomline"]
													                         .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
													                         .Replace("<user:id>", curuserinfo[TypeInfo.Id])
													                         .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
													                         .Replace("<user:group>",
													                                  (groups.ContainsKey(curuserinfo[TypeInfo.Group])) ? groups[curuserinfo[TypeInfo.Group]][0] : "- Неизвестно -")
													                         .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
													                         .Replace("<user:name>", curuserinfo[TypeInfo.Name])
													                         .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
													                         .Replace("<user:city>", curuserinfo[TypeInfo.City])
													                         .Replace("<user:money>", curuserinfo[TypeInfo.Money])
													                         .Replace("<user:status>", curuserinfo[TypeInfo.Status])
													                        );
												}
											}
											
											// An empty list leaves curmessage null, which removes
											// <user:list> from the template.
											SendMessage(uin, operatorif(messages["usersinroom"].Replace("<user:list>", curmessage)));
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда просмотра списка пользователей чата #
									errorcommands = ((i < commands["usersinchat"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["usersinchat"][0].Split(',').Length) && (text.IndexOf(commands["usersinchat"][0].Split(',')[i]) == 0))
									{
										if ((commands["usersinchat"][1] == "1") || (admin))
										{
											String curmessage = null;
											
											foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
											{
												Dictionary<TypeInfo, String> curuserinfo =
													Users.Get.Operation(TypeId.Uin, one.Key);
												
												// Users with any room entry other than "" are
												// listed, including those still at "unknown".
												// <user:room> shows the raw room entry, not the room
												// name.
												if ((curuserinfo != null) && (one.Value["room"] != ""))
												{
													curmessage += operatorif(messages["userinchatline"]
													                         .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
													                         .Replace("<user:id>", curuserinfo[TypeInfo.Id])
													                         .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
													                         .Replace("<user:group>",
													                                  (groups.ContainsKey(curuserinfo[TypeInfo.Group])) ? groups[curuserinfo[TypeInfo.Group]][0] : "- Неизвестно -")
													                         .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
													                         .Replace("<user:name>", curuserinfo[TypeInfo.Name])
													                         .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
													                         .Replace("<user:city>", curuserinfo[TypeInfo.City])
													                         .Replace("<user:money>", curuserinfo[TypeInfo.Money])
													                         .Replace("<user:status>", curuserinfo[TypeInfo.Status])
													                         .Replace("<user:room>", one.Value["room"])
													                        );
												}
											}
											
											SendMessage(uin, operatorif(messages["usersinchat"].Replace("<user:list>", curmessage)));
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда для смены статуса пользователя #
									errorcommands = ((i < commands["setstatus"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["setstatus"][0].Split(',').Length) && (text.IndexOf(commands["setstatus"][0].Split(',')[i]) == 0))
									{
										if ((commands["setstatus"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["setstatus"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["setstatus"][0].Split(',')[i] + " ", null);
												
												// With an argument the status is stored if it has at
												// most 15 characters; longer text gives long-status
												// and nothing is written.
												if (_text.Length <= 15)
												{
													Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.Status, _text);
													SendMessage(uin, messages["setstatus"]);
												}
												else
												{
													//Ошибка: длинное описание (больше 15 букв)
													SendMessage(uin, messages["long-status"]);
												}
											}
											else
											{
												// The alias without a following space clears the
												// status to "".
												Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.Status, "");
												SendMessage(uin, messages["setstatus"]);
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда для смены группы пользователя #
									errorcommands = ((i < commands["setgroup"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["setgroup"][0].Split(',').Length) && (text.IndexOf(commands["setgroup"][0].Split(',')[i]) == 0))
									{
										if ((commands["setgroup"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["setgroup"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["setgroup"][0].Split(',')[i] + " ", null);
												if (_text.Length == 0)
													_text = " ";
												
												// The pattern has no anchors and greedy groups, so
												// it splits at the last space: "5 2" gives user "5"
												// and group "2", while "5 2 3" gives user "5 2",
												// which then fails the digit check. Text with no
												// space does not match and gets the usage hint.
												Match _parse = (new Regex("(?<user_id>.*) (?<group_id>.*)")).Match(_text);
												
												if (_parse.Success)
												{
													#region # Проверка ID пользователя #
													// An empty part still passes ^(\d+)*$: " 2" makes
													// Convert.ToInt64("") throw into the catch block,
													// while "5 " reaches the group lookup and gets
													// groupnotexist.
													if (!Regex.Match(_parse.Groups["user_id"].Value, "^(\\d+)*$").Success)
													{
														SendMessage(uin, messages["bad-iduser"].Replace("<user:id>", _parse.Groups["user_id"].Value));
														break;
													}
													#endregion

													#region # Проверка ID группы #
													if (!Regex.Match(_parse.Groups["group_id"].Value, "^(\\d+)*$").Success)
													{
														SendMessage(uin, messages["bad-idgroup"].Replace("<user:group>", _parse.Groups["group_id"].Value));
														break;
													}
													#endregion
													
													Dictionary<TypeInfo, String> curuserinfo =
														Users.Get.Operation(TypeId.Id, Convert.ToInt64(_parse.Groups["user_id"].Value));

													#region # Если пользователь есть #
													if (curuserinfo != null)
													{
														#region # Если группа есть #
														// The group must exist in groups.xml. Keys are
														// compared as strings, so "02" is not found when the
														// group is stored as "2".
														if (groups.ContainsKey(_parse.Groups["group_id"].Value))
														{
															// The target is addressed by chat id and given the
															// new group id.
															Users.Set.Operation(Users.Set.TypeId.Id, Convert.ToInt64(_parse.Groups["user_id"].Value),
															                    Users.Set.TypeInfo.Group, _parse.Groups["group_id"].Value);
															// The admin gets usergroupset filled with the
															// target's details and the new group name.
															SendMessage(uin, operatorif(messages["usergroupset"]
															                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
															                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
															                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
															                            .Replace("<user:group>", groups[_parse.Groups["group_id"].Value][0])
															                            .Replace("<user:group_id>", _parse.Groups["group_id"].Value)
															                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
															                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
															                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
															                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
															                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
															                           ));
															// The target, addressed by UIN without an Online
															// check, gets groupseted filled with the admin's
															// details and the new group.
															SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]),
															            operatorif(messages["groupseted"]
															                       .Replace("<user:uin>", userinfo[TypeInfo.Uin])
															                       .Replace("<user:id>", userinfo[TypeInfo.Id])
															                       .Replace("<user:nick>", userinfo[TypeInfo.Nick])
															                       .Replace("<user:group>", groups[_parse.Groups["group_id"].Value][0])
															                       .Replace("<user:group_id>", _parse.Groups["group_id"].Value)
															                       .Replace("<user:name>", userinfo[TypeInfo.Name])
															                       .Replace("<user:sex>", userinfo[TypeInfo.Sex])
															                       .Replace("<user:city>", userinfo[TypeInfo.City])
															                       .Replace("<user:money>", userinfo[TypeInfo.Money])
															                       .Replace("<user:status>", userinfo[TypeInfo.Status])
															                      ));
														}
														#endregion

														#region # Если группа не найдена #
														else
														{
															SendMessage(uin, messages["groupnotexist"]);
														}
														#endregion
													}
													#endregion
													
													#region # Если пользователь не найден #
													else
													{
														SendMessage(uin, messages["usernotexist"]);
													}
													#endregion
												}
												else
												{
													SendMessage(uin, "Для изменения группы пользователя введите " +
													            commands["setgroup"][0].Split(',')[i] + " <id пользователя> <id группы>");
												}
											}
											else
											{
												SendMessage(uin, "Для изменения группы пользователя введите " +
												            commands["setgroup"][0].Split(',')[i] + " <id пользователя> <id группы>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion

									#region # Команда для запрета смены ника пользователю #
									errorcommands = ((i < commands["blockchangenick"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["blockchangenick"][0].Split(',').Length) && (text.IndexOf(commands["blockchangenick"][0].Split(',')[i]) == 0))
									{
										if ((commands["blockchangenick"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["blockchangenick"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["blockchangenick"][0].Split(',')[i] + " ", null);
												if (_text.Length == 0)
													_text = " ";
												
												if (Regex.Match(_text, "^(\\d+)*$").Success)
												{
													Dictionary<TypeInfo, String> curuserinfo = Users.Get.Operation(TypeId.Id, Convert.ToInt64(_text));
													if (curuserinfo != null)
													{
														// Any stored value other than "1" counts as
														// unblocked here. Writing "1" makes the target's
														// changenick fail its BlockInfo "0" check.
														if (curuserinfo[TypeInfo.BlockInfo] != "1")
														{
															Users.Set.Operation(Users.Set.TypeId.Id, Convert.ToInt64(_text), Users.Set.TypeInfo.BlockInfo, "1");
															// The admin gets successblockedchangenick about the
															// target, and the target gets blockedchangenick with
															// the admin's details.
															SendMessage(uin, operatorif(messages["successblockedchangenick"]
															                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
															                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
															                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
															                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
															                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
															                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
															                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
															                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
															                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
															                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
															                           ));
															SendMessage(
																Convert.ToInt64(curuserinfo[TypeInfo.Uin]),
																operatorif(messages["blockedchangenick"]
															           .Replace("<user:uin>", userinfo[TypeInfo.Uin])
															           .Replace("<user:id>", userinfo[TypeInfo.Id])
															           .Replace("<user:nick>", userinfo[TypeInfo.Nick])
															           .Replace("<user:group>", groups[userinfo[TypeInfo.Group]][0])
															           .Replace("<user:group_id>", userinfo[TypeInfo.Group])
															           .Replace("<user:name>", userinfo[TypeInfo.Name])
															           .Replace("<user:sex>", userinfo[TypeInfo.Sex])
															           .Replace("<user:city>", userinfo[TypeInfo.City])
															           .Replace("<user:money>", userinfo[TypeInfo.Money])
															           .Replace("<user:status>", userinfo[TypeInfo.Status])
															          ));
														}
														else
														{
															SendMessage(uin, operatorif(messages["alreadyblockchangenick"]
															            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
															            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
															            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
															            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
															            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
															            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
															            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
															            .Replace("<user:city>", curuserinfo[TypeInfo.City])
															            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
															            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
															           ));
														}
													}
													else
													{
														SendMessage(uin, messages["usernotexist"]);
													}
												}
												else
												{
													SendMessage(uin, messages["bad-iduser"]);
												}
											}
											else
											{
												SendMessage(uin, "Для запрета пользователю изменять свой ник введите " +
												            commands["blockchangenick"][0].Split(',')[i] + " <id>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда для разрешения пользователю #
									errorcommands = ((i < commands["unblockchangenick"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["unblockchangenick"][0].Split(',').Length) && (text.IndexOf(commands["unblockchangenick"][0].Split(',')[i]) == 0))
									{
										if ((commands["unblockchangenick"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["unblockchangenick"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["unblockchangenick"][0].Split(',')[i] + " ", null);
												if (_text.Length == 0)
													_text = " ";
												
												if (Regex.Match(_text, "^(\\d+)*$").Success)
												{
													Dictionary<TypeInfo, String> curuserinfo =
														Users.Get.Operation(TypeId.Id, Convert.ToInt64(_text));
													
													if (curuserinfo != null)
													{
														// A value of "0" means nick changes are already
														// allowed; the sender is told so and the loop is
														// left without writing.
														if (curuserinfo[TypeInfo.BlockInfo] == "0")
														{
															SendMessage(uin, operatorif(messages["usercanchangenick"]
															                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
															                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
															                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
															                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
															                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
															                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
															                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
															                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
															                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
															                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
															                           ));
															break;
														}

														// Writes "0", the value changenick requires.
														Users.Set.Operation(Users.Set.TypeId.Id, Convert.ToInt64(_text), Users.Set.TypeInfo.BlockInfo, "0");
														SendMessage(uin, operatorif(messages["successunblockedchangenick"]
														                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
														                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
														                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
														                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
														                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
														                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
														                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
														                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
														                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
														                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
														                           ));
														SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]),
														            operatorif(messages["unblockedchangenick"]
														                       .Replace("<user:uin>", userinfo[TypeInfo.Uin])
														                       .Replace("<user:id>", userinfo[TypeInfo.Id])
														                       .Replace("<user:nick>", userinfo[TypeInfo.Nick])
														                       .Replace("<user:group>", groups[userinfo[TypeInfo.Group]][0])
														                       .Replace("<user:group_id>", userinfo[TypeInfo.Group])
														                       .Replace("<user:name>", userinfo[TypeInfo.Name])
														                       .Replace("<user:sex>", userinfo[TypeInfo.Sex])
														                       .Replace("<user:city>", userinfo[TypeInfo.City])
														                       .Replace("<user:money>", userinfo[TypeInfo.Money])
														                       .Replace("<user:status>", userinfo[TypeInfo.Status])
														                      ));
													}
													else
													{
														SendMessage(uin, messages["usernotexist"]);
													}
												}
												else
												{
													SendMessage(uin, messages["bad-iduser"]);
												}
											}
											else
											{
												SendMessage(uin, "Для разрешения пользователю изменять свой ник введите " +
												            commands["unblockchangenick"][0].Split(',')[i] + " <id>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда изменения ника пользователю #
									errorcommands = ((i < commands["setnick"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["setnick"][0].Split(',').Length) && (text.IndexOf(commands["setnick"][0].Split(',')[i]) == 0))
									{
										if ((commands["setnick"][1] == "1") || (admin))
										{
											// Unlike most commands, this one does not require a
											// space after the alias. The remainder is split on
											// spaces and its first piece is the target id: the
											// alias followed by " 5 Вася" gives id "5" and nick
											// "Вася".
											String _text = text.Replace(commands["setnick"][0].Split(',')[i] + " ", null);
											String[] _parse = _text.Split(new String[] { " " }, StringSplitOptions.None);
											if (_parse.Length >= 1)
											{
												#region # Проверка ID пользователя #
												if (!Regex.Match(_parse[0], "^(\\d+)*$").Success)
												{
													SendMessage(uin, messages["bad-iduser"].Replace("<user:id>", _parse[0]));
													break;
												}
												#endregion
												
												// Removing the id and its space leaves the nick,
												// which may contain spaces: "5 Анна Мария" gives
												// "Анна Мария", 10 characters and within the 3 to 15
												// limit.
												_text = _text.Replace(_parse[0] + " ", null);
												
												#region # Проверка ника на ошибки #
												if (_text.Length < 3)
												{
													SendMessage(uin, messages["nick-short"]);
													break;
												}
												if (_text.Length > 15)
												{
													SendMessage(uin, messages["nick-long"]);
													break;
												}
												#endregion

												#region # Берем информацию о пользователе #
												Dictionary<TypeInfo, String> curuserinfo =
													Users.Get.Operation(TypeId.Id, Convert.ToInt64(_parse[0]));
												// An unknown target id ends the command through
												// break, with no reply.
												if (curuserinfo == null)
													break;
												#endregion
												
												#region # Проверяем ник на существование #
												// The nick uniqueness check reads users.xml
												// directly, as registration does; a clash gives
												// alreadyusednick and returns. The target is
												// compared too, so giving a user their current nick
												// again is refused.
												XmlDocument loadUser = new XmlDocument();
												_stream = new FileStream(
													".\\data\\users.xml", FileMode.Open,
													FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
												loadUser.Load(_stream);
												_stream.Close();

												XmlNodeList userlist =
													loadUser.GetElementsByTagName("user");
												foreach (XmlNode user in userlist)
												{
													if (user["nick"].InnerText == _text)
													{
														SendMessage(uin, messages["alreadyusednick"]);
														return;
													}
												}
												#endregion
												
												// The write addresses the target by the id from
												// their profile. usernickchanged and yournickchanged
												// are sent as stored, with no placeholder
												// replacement or operatorif pass.
												Users.Set.Operation(Users.Set.TypeId.Id, Convert.ToInt64(curuserinfo[TypeInfo.Id]),
												                    Users.Set.TypeInfo.Nick, _text);
												SendMessage(uin, messages["usernickchanged"]);
												SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]), messages["yournickchanged"]);
											}
											else
											{
												SendMessage(uin, "Для изменения ника пользователя введите " + commands["setnick"][0].Split(',')[i] +
												            " <id> <новый ник>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										break;
									}
									#endregion
									
									#region # Команда для изменения статуса юзера #
									errorcommands = ((i < commands["setuserstatus"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["setuserstatus"][0].Split(',').Length) && (text.IndexOf(commands["setuserstatus"][0].Split(',')[i]) == 0))
									{
										if ((commands["setuserstatus"][1] == "1") || (admin))
										{
											// Parsing follows setnick: the first space-separated
											// piece is the target id and the rest, spaces
											// included, is the new status.
											String _text = text.Replace(commands["setuserstatus"][0].Split(',')[i] + " ", null);
											String[] _parse = _text.Split(new String[] { " " }, StringSplitOptions.None);
											if (_parse.Length >= 1)
											{
												#region # Проверка ID пользователя #
												if (!Regex.Match(_parse[0], "^(\\d+)*$").Success)
												{
													SendMessage(uin, messages["bad-iduser"].Replace("<user:id>", _parse[0]));
													break;
												}
												#endregion
												
												_text = _text.Replace(_parse[0] + " ", null);
												
												#region # Проверка длины статуса #
												// The status limit is 15 characters, the same as
												// setstatus.
												if (_text.Length <= 15)
												{
													#region # Берем информацию о пользователе #
													Dictionary<TypeInfo, String> curuserinfo =
														Users.Get.Operation(TypeId.Id, Convert.ToInt64(_parse[0]));
													// An unknown target id ends the command through
													// break, with no reply.
													if (curuserinfo == null)
														break;
													#endregion
													
													Users.Set.Operation(Users.Set.TypeId.Id, Convert.ToInt64(curuserinfo[TypeInfo.Id]),
													                    Users.Set.TypeInfo.Status, _text);
													SendMessage(uin, messages["userstatuschanged"]);
													SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]), messages["yourstatuschanged"]);
												}
												else
												{
													//Ошибка: длинное описание (больше 15 букв)
													SendMessage(uin, messages["long-status"]);
												}
												#endregion
											}
											else
											{
												SendMessage(uin, "Для изменения статуса пользователя введите " + commands["setuserstatus"][0].Split(',')[i] +
												            " <id> <текст>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										break;
									}
									#endregion
									
									#region # Команда для блокировки sendpm #
									errorcommands = ((i < commands["ignorepm"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["ignorepm"][0].Split(',').Length) && (text.IndexOf(commands["ignorepm"][0].Split(',')[i]) == 0))
									{
										if ((commands["ignorepm"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["ignorepm"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["ignorepm"][0].Split(',')[i] + " ", null);
												if (_text.Length == 0)
													_text = " ";
												
												if (Regex.Match(_text, "^(\\d+)*$").Success)
												{
													Dictionary<TypeInfo, String> curuserinfo = Users.Get.Operation(TypeId.Id, Convert.ToInt64(_text));
													if (curuserinfo != null)
													{
														#region # Игнор-лист пользователя пуст #
														// This edits the sender's own ignore list. An empty
														// list becomes the single id, for example "7".
														if (userinfo[TypeInfo.IgnorePm] == "")
														{
															Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.IgnorePm, _text);
															SendMessage(uin, operatorif(messages["addignorepm"]
															                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
															                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
															                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
															                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
															                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
															                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
															                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
															                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
															                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
															                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
															                           ));
															// The ignored user is told through useraddignorepm;
															// here <user:group> gets the raw group id, not the
															// group name.
															SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]),
															            operatorif(messages["useraddignorepm"]
															                       .Replace("<user:uin>", userinfo[TypeInfo.Uin])
															                       .Replace("<user:id>", userinfo[TypeInfo.Id])
															                       .Replace("<user:nick>", userinfo[TypeInfo.Nick])
															                       .Replace("<user:group>", userinfo[TypeInfo.Group])
															                       .Replace("<user:name>", userinfo[TypeInfo.Name])
															                       .Replace("<user:sex>", userinfo[TypeInfo.Sex])
															                       .Replace("<user:city>", userinfo[TypeInfo.City])
															                       .Replace("<user:money>", userinfo[TypeInfo.Money])
															                       .Replace("<user:status>", userinfo[TypeInfo.Status])
															                      ));
														}
														#endregion
														
														#region # В игнор-листе пользователя несколько ID #
														else if (userinfo[TypeInfo.IgnorePm].Contains(","))
														{
															// With several ids, an id already present gives
															// alreadyignoredpm and returns; otherwise ",id" is
															// appended, so "4,9" plus 7 gives "4,9,7".
															foreach (String id in userinfo[TypeInfo.IgnorePm].Split(new String[] { "," }, StringSplitOptions.None))
															{
																if (id == _text)
																{
																	SendMessage(uin, operatorif(messages["alreadyignoredpm"]
																	                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
																	                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
																	                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
																	                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
																	                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
																	                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
																	                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
																	                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
																	                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
																	                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
																	                           ));
																	return;
																}
															}
															Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.IgnorePm, userinfo[TypeInfo.IgnorePm] + "," + _text);
															SendMessage(uin, operatorif(messages["addignorepm"]
															                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
															                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
															                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
															                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
															                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
															                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
															                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
															                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
															                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
															                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
															                           ));
															SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]),
															            operatorif(messages["useraddignorepm"]
															                       .Replace("<user:uin>", userinfo[TypeInfo.Uin])
															                       .Replace("<user:id>", userinfo[TypeInfo.Id])
															                       .Replace("<user:nick>", userinfo[TypeInfo.Nick])
															                       .Replace("<user:group>", userinfo[TypeInfo.Group])
															                       .Replace("<user:name>", userinfo[TypeInfo.Name])
															                       .Replace("<user:sex>", userinfo[TypeInfo.Sex])
															                       .Replace("<user:city>", userinfo[TypeInfo.City])
															                       .Replace("<user:money>", userinfo[TypeInfo.Money])
															                       .Replace("<user:status>", userinfo[TypeInfo.Status])
															                      ));
														}
														#endregion
														
														#region # В игнор-листе пользователя один ID #
														else
														{
															// One stored id: if it equals the argument the
															// sender gets alreadyignoredpm; otherwise the list
															// grows to two entries, so "4" plus 7 gives "4,7".
															if (userinfo[TypeInfo.IgnorePm] == _text)
															{
																SendMessage(uin, operatorif(messages["alreadyignoredpm"]
																                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
																                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
																                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
																                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
																                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
																                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
																                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
																                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
																                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
																                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
																                           ));
																break;
															}
															
															Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.IgnorePm, userinfo[TypeInfo.IgnorePm] + "," + _text);
															SendMessage(uin, operatorif(messages["addignorepm"]
															                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
															                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
															                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
															                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
															                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
															                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
															                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
															                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
															                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
															                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
															                           ));
															SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]),
															            operatorif(messages["useraddignorepm"]
															                       .Replace("<user:uin>", userinfo[TypeInfo.Uin])
															                       .Replace("<user:id>", userinfo[TypeInfo.Id])
															                       .Replace("<user:nick>", userinfo[TypeInfo.Nick])
															                       .Replace("<user:group>", userinfo[TypeInfo.Group])
															                       .Replace("<user:name>", userinfo[TypeInfo.Name])
															                       .Replace("<user:sex>", userinfo[TypeInfo.Sex])
															                       .Replace("<user:city>", userinfo[TypeInfo.City])
															                       .Replace("<user:money>", userinfo[TypeInfo.Money])
															                       .Replace("<user:status>", userinfo[TypeInfo.Status])
															                      ));
														}
														#endregion
													}
													else
													{
														SendMessage(uin, messages["usernotexist"]);
													}
												}
												else
												{
													SendMessage(uin, operatorif(messages["bad-userid"]));
												}
											}
											else
											{
												SendMessage(uin, "Для блокировки личных сообщений от пользователя введите " + commands["ignorepm"][0].Split(',')[i] +
												            " <id>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда для разблокировки sendpm #
									errorcommands = ((i < commands["deignorepm"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["deignorepm"][0].Split(',').Length) && (text.IndexOf(commands["deignorepm"][0].Split(',')[i]) == 0))
									{
										if ((commands["deignorepm"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["deignorepm"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["deignorepm"][0].Split(',')[i] + " ", null);
												if (_text.Length == 0)
													_text = " ";
												
												if (Regex.Match(_text, "^(\\d+)*$").Success)
												{
													Dictionary<TypeInfo, String> curuserinfo = Users.Get.Operation(TypeId.Id, Convert.ToInt64(_text));
													if (curuserinfo != null)
													{
														#region # Игнор-лист пользователя пуст #
														// An empty ignore list cannot contain the target, so
														// the reply is usernotexistinignore.
														if (userinfo[TypeInfo.IgnorePm] == "")
														{
															SendMessage(uin, operatorif(messages["usernotexistinignore"]
															                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
															                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
															                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
															                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
															                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
															                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
															                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
															                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
															                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
															                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
															                           ));
															break;
														}
														#endregion
														
														#region # В игнор-листе пользователя несколько ID #
														else if (userinfo[TypeInfo.IgnorePm].Contains(","))
														{
															// The list is split into its ids and searched for
															// the argument; how the id is cut out depends on
															// whether it is the last entry.
															for (Int32 i_id = 0; i_id < userinfo[TypeInfo.IgnorePm].Split(new String[] { "," }, StringSplitOptions.None).Length; ++i_id)
															{
																if (userinfo[TypeInfo.IgnorePm].Split(new String[] { "," }, StringSplitOptions.None)[i_id] == _text)
																{
																	// Last entry: ",id" at the end is removed, so
																	// "4,7,9" without 9 gives "4,7".
																	if (i_id == userinfo[TypeInfo.IgnorePm].Split(new String[] { "," }, StringSplitOptions.None).Length - 1)
																	{
																		Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.IgnorePm,
																		                    Regex.Replace(userinfo[TypeInfo.IgnorePm], "," + _text + "$", ""));
																	}
																	else
																	{
																		// First or middle entry: "(^|,)id," is replaced with
																		// whatever preceded it. "4,7,9" without 7 matches
																		// ",7," and gives "4,9"; without 4 it matches "4,"
																		// at the start and gives "7,9". The id holds digits
																		// only, so it needs no regex escaping.
																		Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.IgnorePm,
																		                    Regex.Replace(userinfo[TypeInfo.IgnorePm], "(^|,)" + _text + ",", "$1"));
																	}
																	
																	// Both sides are told: the sender gets
																	// deleteignorepm about the target, and the target
																	// gets userdeleteignorepm with the sender's details.
																	SendMessage(uin, operatorif(messages["deleteignorepm"]
																	                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
																	                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
																	                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
																	                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
																	                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
																	                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
																	                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
																	                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
																	                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
																	                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
																	                           ));
																	SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]),
																	            operatorif(messages["userdeleteignorepm"]
																	                       .Replace("<user:uin>", userinfo[TypeInfo.Uin])
																	                       .Replace("<user:id>", userinfo[TypeInfo.Id])
																	                       .Replace("<user:nick>", userinfo[TypeInfo.Nick])
																	                       .Replace("<user:group>", userinfo[TypeInfo.Group])
																	                       .Replace("<user:name>", userinfo[TypeInfo.Name])
																	                       .Replace("<user:sex>", userinfo[TypeInfo.Sex])
																	                       .Replace("<user:city>", userinfo[TypeInfo.City])
																	                       .Replace("<user:money>", userinfo[TypeInfo.Money])
																	                       .Replace("<user:status>", userinfo[TypeInfo.Status])
																	                      ));
																	return;
																}
															}
															// The list has several ids but not the argument, so
															// the sender gets usernotexistinignore and nothing
															// is written.
															SendMessage(uin, operatorif(messages["usernotexistinignore"]
															                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
															                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
															                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
															                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
															                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
															                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
															                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
															                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
															                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
															                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
															                           ));
															break;
														}
														#endregion
														
														#region # В игнор-листе пользователя один ID #
														else
														{
															// A single stored id equal to the argument empties
															// the list.
															if (userinfo[TypeInfo.IgnorePm] == _text)
															{
																Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.IgnorePm, "");
																
																SendMessage(uin, operatorif(messages["deleteignorepm"]
																                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
																                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
																                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
																                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
																                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
																                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
																                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
																                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
																                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
																                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
																                           ));
																SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]),
																            operatorif(messages["userdeleteignorepm"]
																                       .Replace("<user:uin>", userinfo[TypeInfo.Uin])
																                       .Replace("<user:id>", userinfo[TypeInfo.Id])
																                       .Replace("<user:nick>", userinfo[TypeInfo.Nick])
																                       .Replace("<user:group>", userinfo[TypeInfo.Group])
																                       .Replace("<user:name>", userinfo[TypeInfo.Name])
																                       .Replace("<user:sex>", userinfo[TypeInfo.Sex])
																                       .Replace("<user:city>", userinfo[TypeInfo.City])
																                       .Replace("<user:money>", userinfo[TypeInfo.Money])
																                       .Replace("<user:status>", userinfo[TypeInfo.Status])
																                      ));
															}
															else
															{
																SendMessage(uin, operatorif(messages["usernotexistinignore"]
																                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
																                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
																                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
																                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
																                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
																                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
																                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
																                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
																                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
																                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
																                           ));
															}
														}
														#endregion
													}
													else
													{
														SendMessage(uin, messages["usernotexist"]);
													}
												}
												else
												{
													SendMessage(uin, operatorif(messages["bad-userid"]));
												}
											}
											else
											{
												SendMessage(uin, "Для разблокировки личных сообщений от пользователя введите " + commands["deignorepm"][0].Split(',')[i] +
												            " <id>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion

									#region # Команда изменения темы комнаты #
									errorcommands = ((i < commands["setdescription"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["setdescription"][0].Split(',').Length) && (text.IndexOf(commands["setdescription"][0].Split(',')[i]) == 0))
									{
										if ((commands["setdescription"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["setdescription"][0].Split(',')[i] + " ") == 0)
											{
												// The sender's current room is found in rooms to
												// fill the notice; the new description is the text
												// after the alias and a space.
												String[] userroom = null;
												foreach (String[] one in rooms)
												{
													if (one[0] == Online[uin]["room"])
													{
														userroom = one;
														break;
													}
												}

												// The description is stored through Rooms.Set for
												// the sender's room id. The in-memory rooms list of
												// this call is not changed, but it is reloaded from
												// rooms.xml on the next message.
												Rooms.Set.Operation(Convert.ToInt64(Online[uin]["room"]),
												                    Rooms.Set.TypeInfo.Description, text.Replace(commands["setdescription"][0].Split(',')[i] + " ", null));

												String curmessage = operatorif(messages["setdescription"]
												                               .Replace("<room:id>", userroom[0])
												                               .Replace("<room:name>", userroom[1])
												                               .Replace("<room:description>", text.Replace(commands["setdescription"][0].Split(',')[i] + " ", null))
												                               .Replace("<room:closed>", userroom[3])
												                               .Replace("<room:quiz>", userroom[4])
												                               .Replace("<room:level>", userroom[5])
												                              );
												
												// Everyone in the room, the sender included, gets
												// the setdescription notice.
												foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
												{
													if (one.Value["room"] == Online[uin]["room"])
													{
														SendMessage(one.Key, curmessage);
													}
												}
											}
											else
											{
												SendMessage(uin, "Для установки темы комнаты введите " + commands["setdescription"][0].Split(',')[i] +
												            " <текст>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion

									#region # Команда создания комнаты #
									errorcommands = ((i < commands["createroom"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["createroom"][0].Split(',').Length) && (text.IndexOf(commands["createroom"][0].Split(',')[i]) == 0))
									{
										if ((commands["createroom"][1] == "1") || (admin))
										{
											// The first space-separated piece is the room id and
											// the rest, spaces included, is the name: "12 Кино и
											// музыка" gives id "12" and name "Кино и музыка".
											String _text = text.Replace(commands["createroom"][0].Split(',')[i] + " ", null);
											String[] _parse = _text.Split(new String[] { " " }, StringSplitOptions.None);
											if (_parse.Length >= 1)
											{
												#region # Проверка ID комнаты #
												if (!Regex.Match(_parse[0], "^(\\d+)*$").Success)
												{
													SendMessage(uin, messages["bad-idroom"].Replace("<room:id>", _parse[0]));
													break;
												}
												#endregion
												
												_text = _text.Replace(_parse[0] + " ", null);
												
												#region # Проверяем комнату на существование #
												// Existence is checked against rooms as loaded at
												// the start of this call.
												String[] curroom = null;
												foreach (String[] one in rooms)
												{
													if (one[0] == _parse[0])
													{
														curroom = one;
														break;
													}
												}
												#endregion
												
												if (curroom == null)
												{
													// A new room element is appended with an empty
													// description and closed, quiz and hidden set to
													// "0". The loader reads rooms by tag position, so a
													// new room must carry one element of each tag it
													// reads.
													XmlDocument loadroom = new XmlDocument();
													_stream = new FileStream(
														".\\data\\rooms.xml", FileMode.Open, FileAccess.Read,
														FileShare.ReadWrite | FileShare.Delete);
													loadroom.Load(_stream);
													_stream.Close();

													var rooms_node = loadroom.CreateElement("room");
													var rooms_result = loadroom.DocumentElement.AppendChild(rooms_node);
													
													var field = loadroom.CreateElement("id");
													field.InnerText = _parse[0];
													rooms_result.AppendChild(field);

													field = loadroom.CreateElement("name");
													field.InnerText = _text;
													rooms_result.AppendChild(field);

													field = loadroom.CreateElement("description");
													field.InnerText = null;
													rooms_result.AppendChild(field);

													field = loadroom.CreateElement("closed");
													field.InnerText = Convert.ToString(0);
													rooms_result.AppendChild(field);

													field = loadroom.CreateElement("quiz");
													field.InnerText = Convert.ToString(0);
													rooms_result.AppendChild(field);

													field = loadroom.CreateElement("hidden");
													field.InnerText = Convert.ToString(0);
													rooms_result.AppendChild(field);

													// access lists the ids of groups whose blocked flag
													// is "0", comma-separated in dictionary order: group
													// 1 (not blocked), 2 (blocked) and 3 (not blocked)
													// give "1,3". The comma is added before each id
													// except the first.
													String groups_room = null;
													foreach (var one in groups)
													{
														if (one.Value[1] == "0")
														{
															if (groups_room != null)
															{
																groups_room += ",";
															}
															groups_room += one.Key;
														}
													}
													field = loadroom.CreateElement("access");
													field.InnerText = groups_room;
													rooms_result.AppendChild(field);

													// The new room exists on disk only; it becomes
													// visible to room commands on the next message, when
													// rooms is rebuilt.
													loadroom.Save(".\\data\\rooms.xml");

													// roomcreatedcomplete gets only the id and name
													// filled in, with no operatorif pass.
													SendMessage(uin, messages["roomcreatedcomplete"]
													            .Replace("<room:id>", _parse[0])
													            .Replace("<room:name>", _text));
												}
												else
												{
													SendMessage(uin, messages["roomalreadyexist"].Replace("<room:id>", _parse[0]));
												}
											}
											else
											{
												SendMessage(uin, "Для создания новой комнаты введите " + commands["createroom"][0].Split(',')[i] +
												            " <id> <название>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда удаления комнаты #
									errorcommands = ((i < commands["deleteroom"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["deleteroom"][0].Split(',').Length) && (text.IndexOf(commands["deleteroom"][0].Split(',')[i]) == 0))
									{
										if ((commands["deleteroom"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["deleteroom"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["deleteroom"][0].Split(',')[i] + " ", null);
												if (_text.Length == 0)
													_text = " ";
												
												if (!Regex.Match(_text, "^(\\d+)*$").Success)
												{
													SendMessage(uin, messages["bad-idroom"].Replace("<room:id>", _text));
													break;
												}
												
												// The default room from general autoroom cannot be
												// deleted, because occupants of a deleted room are
												// moved into it.
												if (_text == general["autoroom"])
												{
													SendMessage(uin, "Комнату по умолчанию удалить нельзя.");
													break;
												}
												
												#region # Проверяем комнату на существование #
												String[] curroom = null;
												foreach (String[] one in rooms)
												{
													if (one[0] == _text)
													{
														curroom = one;
														break;
													}
												}
												#endregion
												
												if (curroom != null)
												{
													#region # Удаляем из файла #
													// The XPath //room[id=N] selects room elements whose
													// id child equals N as a number, so "3" also matches
													// a stored "03". N is digits only, which keeps the
													// expression well formed.
													XmlDocument xml = new XmlDocument();
													xml.Load(".\\data\\rooms.xml");
													XPathNavigator nav = xml.CreateNavigator();
													
													foreach (XPathNavigator node_nav in nav.Select(
														"//room[id=" + _text + "]"))
													{
														node_nav.DeleteSelf();
													}
													
													xml.Save(".\\data\\rooms.xml");
													#endregion
													
													// curroom2 is the default room; it fills the
													// <room:_...> placeholders that tell moved users
													// where they landed.
													String[] curroom2 = null;
													foreach (String[] one in rooms)
													{
														if (one[0] == general["autoroom"])
														{
															curroom2 = one;
															break;
														}
													}
													
													// The sender gets roomdeletedcomplete only when
													// outside the deleted room; otherwise the loop below
													// sends them roomdeleted like the other occupants.
													if (Online[uin]["room"] != curroom[0])
													{
														SendMessage(uin, operatorif(messages["roomdeletedcomplete"]
														                            .Replace("<room:id>", curroom[0])
														                            .Replace("<room:name>", curroom[1])
														                            .Replace("<room:description>", curroom[2])
														                            .Replace("<room:closed>", curroom[3])
														                            .Replace("<room:quiz>", curroom[4])
														                            .Replace("<room:level>", curroom[5])
														                           ));
													}
													
													// Occupants of the deleted room are moved to the
													// default room by editing their state entries.
													// Entries are modified but none are added or
													// removed, so the Online enumeration is not
													// disturbed.
													foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
													{
														if (one.Value["room"] == _text)
														{
															one.Value["room"] = general["autoroom"];

															SendMessage(one.Key, operatorif(messages["roomdeleted"]
															                                .Replace("<room:id>", curroom[0])
															                                .Replace("<room:name>", curroom[1])
															                                .Replace("<room:description>", curroom[2])
															                                .Replace("<room:closed>", curroom[3])
															                                .Replace("<room:quiz>", curroom[4])
															                                .Replace("<room:level>", curroom[5])
															                                .Replace("<room:_id>", curroom2[0])
															                                .Replace("<room:_name>", curroom2[1])
															                                .Replace("<room:_description>", curroom2[2])
															                                .Replace("<room:_closed>", curroom2[3])
															                                .Replace("<room:_quiz>", curroom2[4])
															                                .Replace("<room:_level>", curroom2[5])
															                               ));
														}
													}
												}
												else
												{
													SendMessage(uin, messages["roomnotexist"].Replace("<room:id>", _text));
												}
											}
											else
											{
												SendMessage(uin, "Для удаления комнаты введите " + commands["deleteroom"][0].Split(',')[i] +
												            " <id>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда для кика юзера #
									errorcommands = ((i < commands["kickuser"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["kickuser"][0].Split(',').Length) && (text.IndexOf(commands["kickuser"][0].Split(',')[i]) == 0))
									{
										if ((commands["kickuser"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["kickuser"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["kickuser"][0].Split(',')[i] + " ", null);
												if (_text.Length == 0)
													_text = " ";
												
												if (Regex.Match(_text, "^(\\d+)*$").Success)
												{
													Dictionary<TypeInfo, String> curuserinfo = Users.Get.Operation(TypeId.Id, Convert.ToInt64(_text));
													if (curuserinfo != null)
													{
														// Only online targets can be kicked. A kick removes
														// the session, not the account, so the target can
														// log in again.
														if (Online.ContainsKey(Convert.ToInt64(curuserinfo[TypeInfo.Uin])))
														{
															// The target is told first, while their Online entry
															// still exists.
															SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]), messages["kickedbyuser"]);

															String curmessage = operatorif(messages["userkicked"]
															                               .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
															                               .Replace("<user:id>", curuserinfo[TypeInfo.Id])
															                               .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
															                               .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
															                               .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
															                               .Replace("<user:name>", curuserinfo[TypeInfo.Name])
															                               .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
															                               .Replace("<user:city>", curuserinfo[TypeInfo.City])
															                               .Replace("<user:money>", curuserinfo[TypeInfo.Money])
															                               .Replace("<user:status>", curuserinfo[TypeInfo.Status])
															                              );

															// Users in the target's room, other than the target,
															// get userkicked. The target's room is read inside
															// this loop, so Online.Remove has to stay after it.
															foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
															{
																if ((one.Key != Convert.ToInt64(curuserinfo[TypeInfo.Uin]))
																    &&
																    (one.Value["room"] ==
																     Online[Convert.ToInt64(curuserinfo[TypeInfo.Uin])]["room"]))
																{
																	SendMessage(one.Key, curmessage);
																}
															}
															Online.Remove(Convert.ToInt64(curuserinfo[TypeInfo.Uin]));
														}
														else
														{
															SendMessage(uin, operatorif(messages["usernotauth"]
															                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
															                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
															                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
															                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
															                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
															                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
															                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
															                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
															                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
															                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
															                           ));
														}
													}
													else
													{
														SendMessage(uin, messages["usernotexist"]);
													}
												}
												else
												{
													SendMessage(uin, operatorif(messages["bad-userid"]));
												}
											}
											else
											{
												SendMessage(uin, "Для кика пользователя из чата введите " + commands["kickuser"][0].Split(',')[i] +
												            " <id>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда для смена комнаты юзера #
									errorcommands = ((i < commands["setuserroom"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["setuserroom"][0].Split(',').Length) && (text.IndexOf(commands["setuserroom"][0].Split(',')[i]) == 0))
									{
										if ((commands["setuserroom"][1] == "1") || (admin))
										{
											String _text = text.Replace(commands["setuserroom"][0].Split(',')[i] + " ", null);
											if (_text.Length == 0)
												_text = " ";
											
											// Same last-space split as setgroup, with (?s) letting
											// . match line breaks: "5 3" moves user 5 to room 3.
											Match _parse = (new Regex("(?s)(?<user_id>.*) (?<room_id>.*)")).Match(_text); //(?s) — все символы ; (?<user_id>.*) — ноль и больше символов ; (?<room_id>.*) — ноль и больше символов
											
											if (_parse.Success)
											{
												#region # Проверка ID пользователя #
												if (!Regex.Match(_parse.Groups["user_id"].Value, "^(\\d+)*$").Success)
												{
													SendMessage(uin, messages["bad-iduser"].Replace("<user:id>", _parse.Groups["user_id"].Value));
													break;
												}
												#endregion

												#region # Проверка ID комнаты #
												if (!Regex.Match(_parse.Groups["room_id"].Value, "^(\\d+)*$").Success)
												{
													SendMessage(uin, messages["bad-idroom"].Replace("<room:id>", _parse.Groups["room_id"].Value));
													break;
												}
												#endregion
												
												Dictionary<TypeInfo, String> curuserinfo =
													Users.Get.Operation(TypeId.Id, Convert.ToInt64(_parse.Groups["user_id"].Value));
												if (curuserinfo != null)
												{
													#region # Пользователь авторизован #
													// The target must be online; offline targets give
													// usernotauth with their details.
													if (Online.ContainsKey(Convert.ToInt64(curuserinfo[TypeInfo.Uin])))
													{
														#region # Берем информацию о комнате #
														String[] userroom = null;
														foreach (String[] one in rooms)
														{
															if (one[0] == _parse.Groups["room_id"].Value)
															{
																userroom = one;
																break;
															}
														}
														#endregion
														if (userroom != null)
														{
															// Unlike changeroom, the room's closed and access
															// flags are not consulted here, so the target is
															// placed whatever their group.
															if (Online[Convert.ToInt64(curuserinfo[TypeInfo.Uin])]["room"] != _parse.Groups["room_id"].Value)
															{
																if (_parse.Groups["room_id"].Value != "unknown")
																{
																	// Notices go out before the target's room entry
																	// changes, for the same reason as in changeroom: the
																	// old room is read from Online during the loop. The
																	// admin gets a notice only if they are in one of the
																	// two rooms.
																	foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
																	{
																		if (one.Key != Convert.ToInt64(curuserinfo[TypeInfo.Uin]))
																		{
																			#region # Юзер в одной комнате с изменившимся #
																			if (one.Value["room"] == Online[Convert.ToInt64(curuserinfo[TypeInfo.Uin])]["room"])
																			{
																				SendMessage(one.Key, operatorif(messages["usersetroom"]
																				                                .Replace("<room:id>", userroom[0])
																				                                .Replace("<room:name>", userroom[1])
																				                                .Replace("<room:description>", userroom[2])
																				                                .Replace("<room:closed>", userroom[3])
																				                                .Replace("<room:quiz>", userroom[4])
																				                                .Replace("<room:level>", userroom[5])
																				                                .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
																				                                .Replace("<user:id>", curuserinfo[TypeInfo.Id])
																				                                .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
																				                                .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
																				                                .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
																				                                .Replace("<user:name>", curuserinfo[TypeInfo.Name])
																				                                .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
																				                                .Replace("<user:city>", curuserinfo[TypeInfo.City])
																				                                .Replace("<user:money>", curuserinfo[TypeInfo.Money])
																				                                .Replace("<user:status>", curuserinfo[TypeInfo.Status])
																				                               ));
																			}
																			#endregion
																			
																			#region # Юзер в комнате, которая назначена #
																			else if (one.Value["room"] == _parse.Groups["room_id"].Value)
																			{
																				SendMessage(one.Key, operatorif(messages["userenterroom"]
																				                                .Replace("<room:id>", userroom[0])
																				                                .Replace("<room:name>", userroom[1])
																				                                .Replace("<room:description>", userroom[2])
																				                                .Replace("<room:closed>", userroom[3])
																				                                .Replace("<room:quiz>", userroom[4])
																				                                .Replace("<room:level>", userroom[5])
																				                                .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
																				                                .Replace("<user:id>", curuserinfo[TypeInfo.Id])
																				                                .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
																				                                .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
																				                                .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
																				                                .Replace("<user:name>", curuserinfo[TypeInfo.Name])
																				                                .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
																				                                .Replace("<user:city>", curuserinfo[TypeInfo.City])
																				                                .Replace("<user:money>", curuserinfo[TypeInfo.Money])
																				                                .Replace("<user:status>", curuserinfo[TypeInfo.Status])
																				                               ));
																			}
																			#endregion
																		}
																	}
																	
																	// After the move the target gets roomshowmoved
																	// describing the new room and themselves.
																	Online[Convert.ToInt64(curuserinfo[TypeInfo.Uin])]["room"] = _parse.Groups["room_id"].Value;
																	SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]),
																	            operatorif(messages["roomshowmoved"]
																	                       .Replace("<room:id>", userroom[0])
																	                       .Replace("<room:name>", userroom[1])
																	                       .Replace("<room:description>", userroom[2])
																	                       .Replace("<room:closed>", userroom[3])
																	                       .Replace("<room:quiz>", userroom[4])
																	                       .Replace("<room:level>", userroom[5])
																	                       .Replace("<room:id>", userroom[0])
																	                       .Replace("<room:name>", userroom[1])
																	                       .Replace("<room:description>", userroom[2])
																	                       .Replace("<room:closed>", userroom[3])
																	                       .Replace("<room:quiz>", userroom[4])
																	                       .Replace("<room:level>", userroom[5])
																	                       .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
																	                       .Replace("<user:id>", curuserinfo[TypeInfo.Id])
																	                       .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
																	                       .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
																	                       .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
																	                       .Replace("<user:name>", curuserinfo[TypeInfo.Name])
																	                       .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
																	                       .Replace("<user:city>", curuserinfo[TypeInfo.City])
																	                       .Replace("<user:money>", curuserinfo[TypeInfo.Money])
																	                       .Replace("<user:status>", curuserinfo[TypeInfo.Status])
																	                      ));
																}
																else
																{
																	SendMessage(uin, "Данная комната является системной — перенос запрещен.");
																}
															}
															else
															{
																SendMessage(uin, messages["useralreadyinroom"]);
															}
														}
														else
														{
															SendMessage(uin, operatorif(messages["roomnotexist"].Replace("<room:id>", _parse.Groups["room_id"].Value)));
														}
													}
													#endregion
													else
													{
														SendMessage(uin, operatorif(messages["usernotauth"]
														                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
														                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
														                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
														                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
														                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
														                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
														                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
														                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
														                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
														                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
														                           ));
													}
												}
												else
												{
													SendMessage(uin, messages["usernotexist"]);
												}
											}
											else
											{
												SendMessage(uin, "Для изменения комнаты пользователя введите " +
												            commands["setuserroom"][0].Split(',')[i] + " <id пользователя> <id комнаты>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда для затаскивания юзера в чат #
									errorcommands = ((i < commands["usertochat"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["usertochat"][0].Split(',').Length) && (text.IndexOf(commands["usertochat"][0].Split(',')[i]) == 0))
									{
										if ((commands["usertochat"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["usertochat"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["usertochat"][0].Split(',')[i] + " ", null);
												if (_text.Length == 0)
													_text = " ";
												
												// The argument is converted without the digit check
												// other commands use, so a non-numeric id throws and
												// ends in the catch block's error reply.
												Dictionary<TypeInfo, String> curuserinfo =
													Users.Get.Operation(TypeId.Id, Convert.ToInt64(_text));
												if (curuserinfo != null)
												{
													// Only users without an Online entry are brought in.
													// The new entry gets the same defaults as a normal
													// login but starts in the default room even when
													// general changeroom is "1".
													if (!Online.ContainsKey(Convert.ToInt64(curuserinfo[TypeInfo.Uin])))
													{
														LDictionary<String, String> user = new LDictionary<String, String>();
														
														#region # Берем информацию об автокомнате #
														String[] userroom = null;
														foreach (String[] one in rooms)
														{
															if (one[0] == general["autoroom"])
															{
																userroom = one;
																break;
															}
														}
														#endregion
														
														if (userroom != null)
														{
															user["room"] = general["autoroom"];
														}
														else
														{
															// If the default room is missing from rooms.xml, no
															// entry is added and the sender gets roomnotexist as
															// stored.
															SendMessage(uin, messages["roomnotexist"]);
															return;
														}
														user["help"] = "0";
														user["pm"] = "";
														user["time"] = "0";
														// pinfo is "confirm" for users whose PersonalInfo is
														// still "0", so the wizard question is offered on
														// their next message flow.
														user["pinfo"] = ((curuserinfo[TypeInfo.PersonalInfo] == "0") ? "confirm" : "");
														user["flood_unixtime"] = "0";
														user["flood_timesend"] = "0";
														
														Online.Add(Convert.ToInt64(curuserinfo[TypeInfo.Uin]), user);
														
														String curmessage = operatorif(messages["userauthorization"]
														                               .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
														                               .Replace("<user:id>", curuserinfo[TypeInfo.Id])
														                               .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
														                               .Replace("<user:group>", curuserinfo[TypeInfo.Group])
														                               .Replace("<user:name>", curuserinfo[TypeInfo.Name])
														                               .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
														                               .Replace("<user:city>", curuserinfo[TypeInfo.City])
														                               .Replace("<user:money>", curuserinfo[TypeInfo.Money])
														                               .Replace("<user:status>", curuserinfo[TypeInfo.Status])
														                              );
														
														// Everyone online except the target, the sender
														// included, gets userauthorization; the target gets
														// usertochat.
														foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
														{
															if (one.Key != Convert.ToInt64(curuserinfo[TypeInfo.Uin]))
															{
																SendMessage(Convert.ToInt64(one.Key), curmessage);
															}
														}
														SendMessage(Convert.ToInt64(curuserinfo[TypeInfo.Uin]), operatorif(messages["usertochat"]));
													}
													else
													{
														SendMessage(uin, operatorif(messages["alreadyauth"]
														                            .Replace("<user:uin>", curuserinfo[TypeInfo.Uin])
														                            .Replace("<user:id>", curuserinfo[TypeInfo.Id])
														                            .Replace("<user:nick>", curuserinfo[TypeInfo.Nick])
														                            .Replace("<user:group>", groups[curuserinfo[TypeInfo.Group]][0])
														                            .Replace("<user:group_id>", curuserinfo[TypeInfo.Group])
														                            .Replace("<user:name>", curuserinfo[TypeInfo.Name])
														                            .Replace("<user:sex>", curuserinfo[TypeInfo.Sex])
														                            .Replace("<user:city>", curuserinfo[TypeInfo.City])
														                            .Replace("<user:money>", curuserinfo[TypeInfo.Money])
														                            .Replace("<user:status>", curuserinfo[TypeInfo.Status])
														                           ));
													}
												}
												else
												{
													SendMessage(uin, messages["usernotexist"]);
												}
											}
											else
											{
												SendMessage(uin, "Для затаскивания пользователя в чат введите " + commands["usertochat"][0].Split(',')[i] +
												            " <id>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion

									#region # Команда установки личной информации #
									errorcommands = ((i < commands["setinfo"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["setinfo"][0].Split(',').Length) && (text.IndexOf(commands["setinfo"][0].Split(',')[i]) == 0))
									{
										if ((commands["setinfo"][1] == "1") || (admin))
										{
											// Starts the personal-info wizard at the name step and
											// skips the confirm question; it can be used again to
											// change stored answers.
											Online[uin]["pinfo"] = "name";
											SendMessage(uin, "Укажите ваше имя:" + Environment.NewLine + "0 - Пропуск пункта");
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
									
									#region # Команда установки дополнительного статуса #
									errorcommands = ((i < commands["setxstatus"][0].Split(',').Length) ? (errorcommands + 1) : errorcommands);
									if ((i < commands["setxstatus"][0].Split(',').Length) && (text.IndexOf(commands["setxstatus"][0].Split(',')[i]) == 0))
									{
										if ((commands["setxstatus"][1] == "1") || (admin))
										{
											if (text.IndexOf(commands["setxstatus"][0].Split(',')[i] + " ") == 0)
											{
												String _text = text.Replace(commands["setxstatus"][0].Split(',')[i] + " ", null);
												if (_text.Length == 0)
													_text = " ";
												
												// The lazy status_id group takes everything up to
												// the first space and status_text the rest: "5
												// Обедаю дома" gives id "5" and text "Обедаю дома".
												// Text without a space fails the match, and the else
												// branch treats the whole argument as an id with no
												// text.
												Match _parse = (new Regex("(?s)(?<status_id>.*?) (?<status_text>.*)")).Match(_text); //(?s) — все символы ; (?<status_id>.*?) — ноль и больше символов ; (?<status_text>.*) — ноль и больше символов
												
												if (_parse.Success)
												{
													#region # Проверка ID статуса #
													// The id must be digits; bad-idstatus shows both the
													// rejected id and the text.
													if (!Regex.Match(_parse.Groups["status_id"].Value, "^(\\d+)*$").Success)
													{
														SendMessage(uin, operatorif(messages["bad-idstatus"]
														                            .Replace("<status:id>", _parse.Groups["status_id"].Value)
														                            .Replace("<status:text>", _parse.Groups["status_text"].Value)));
														break;
													}
													#endregion

													// xstatus, xstatusid and xstatustext are form
													// fields, so the chosen status outlives this call.
													// The text is cut to its first 33 characters.
													xstatus = ICQXStatus.none;
													xstatusid = Convert.ToInt32(_parse.Groups["status_id"].Value);
													xstatustext = (_parse.Groups["status_text"].Value.Length > 33 ? (_parse.Groups["status_text"].Value.Substring(0, 33)) : (_parse.Groups["status_text"].Value));
													// Ids 0 to 35 map to ICQXStatus values in this fixed
													// order. Any other number, such as 40, falls to
													// default and clears the extra status.
													switch (xstatusid)
													{
														case 0:
															{
																xstatus = ICQXStatus.none;
																break;
															}
														case 1:
															{
																xstatus = ICQXStatus.angry;
																break;
															}
														case 2:
															{
																xstatus = ICQXStatus.taking_a_pill;
																break;
															}
														case 3:
															{
																xstatus = ICQXStatus.sick;
																break;
															}
														case 4:
															{
																xstatus = ICQXStatus.sleeping;
																break;
															}
														case 5:
															{
																xstatus = ICQXStatus.surebroak;
																break;
															}
														case 6:
															{
																xstatus = ICQXStatus.smoking;
																break;
															}
														case 7:
															{
																xstatus = ICQXStatus.i_dr;
																break;
															}
														case 8:
															{
																xstatus = ICQXStatus.eating;
																break;
															}
														case 9:
															{
																xstatus = ICQXStatus.watching_tv;
																break;
															}
														case 10:
															{
																xstatus = ICQXStatus.meeting;
																break;
															}
														case 11:
															{
																xstatus = ICQXStatus.coffe;
																break;
															}
														case 12:
															{
																xstatus = ICQXStatus.listen_to_the_music;
																break;
															}
														case 13:
															{
																xstatus = ICQXStatus.business_lunch;
																break;
															}
														case 14:
															{
																xstatus = ICQXStatus.shave;
																break;
															}
														case 15:
															{
																xstatus = ICQXStatus.shit;
																break;
															}
														case 16:
															{
																xstatus = ICQXStatus.having_fun;
																break;
															}
														case 17:
															{
																xstatus = ICQXStatus.on_the_phone;
																break;
															}
														case 18:
															{
																xstatus = ICQXStatus.gaming;
																break;
															}
														case 19:
															{
																xstatus = ICQXStatus.studying;
																break;
															}
														case 20:
															{
																xstatus = ICQXStatus.shopping;
																break;
															}
														case 21:
															{
																xstatus = ICQXStatus.feeling_good;
																break;
															}
														case 22:
															{
																xstatus = ICQXStatus.feeling_sad;
																break;
															}
														case 23:
															{
																xstatus = ICQXStatus.beerrr;
																break;
															}
														case 24:
															{
																xstatus = ICQXStatus.thinking;
																break;
															}
														case 25:
															{
																xstatus = ICQXStatus.fishing;
																break;
															}
														case 26:
															{
																xstatus = ICQXStatus.typing;
																break;
															}
														case 27:
															{
																xstatus = ICQXStatus.cooking;
																break;
															}
														case 28:
															{
																xstatus = ICQXStatus.beer;
																break;
															}
														case 29:
															{
																xstatus = ICQXStatus.writing;
																break;
															}
														case 30:
															{
																xstatus = ICQXStatus.flirting;
																break;
															}
														case 31:
															{
																xstatus = ICQXStatus.smiling;
																break;
															}
														case 32:
															{
																xstatus = ICQXStatus.rofl;
																break;
															}
														case 33:
															{
																xstatus = ICQXStatus.love;
																break;
															}
														case 34:
															{
																xstatus = ICQXStatus.sex;
																break;
															}
														case 35:
															{
																xstatus = ICQXStatus.question;
																break;
															}
														default:
															{
																xstatus = ICQXStatus.none;
																break;
															}
													}
													// The status and shortened text go to
													// icq.SetXStatus, then the sender gets
													// setstatuscomplete.
													icq.SetXStatus(xstatus, xstatustext);
													SendMessage(uin, messages["setstatuscomplete"]);
												}
												else
												{
													#region # Проверка ID статуса #
													// Without text the id alone is checked the same way;
													// an empty remainder was turned into " ", so it
													// fails here.
													if (!Regex.Match(_text, "^(\\d+)*$").Success)
													{
														SendMessage(uin, operatorif(messages["bad-idstatus"]
														                            .Replace("<status:id>", _text)));
														break;
													}
													#endregion

													xstatus = ICQXStatus.none;
													xstatusid = Convert.ToInt32(_text);
													xstatustext = "";
													// Same mapping as the switch above; a change to one
													// must be copied to the other.
													switch (xstatusid)
													{
														case 0:
															{
																xstatus = ICQXStatus.none;
																break;
															}
														case 1:
															{
																xstatus = ICQXStatus.angry;
																break;
															}
														case 2:
															{
																xstatus = ICQXStatus.taking_a_pill;
																break;
															}
														case 3:
															{
																xstatus = ICQXStatus.sick;
																break;
															}
														case 4:
															{
																xstatus = ICQXStatus.sleeping;
																break;
															}
														case 5:
															{
																xstatus = ICQXStatus.surebroak;
																break;
															}
														case 6:
															{
																xstatus = ICQXStatus.smoking;
																break;
															}
														case 7:
															{
																xstatus = ICQXStatus.i_dr;
																break;
															}
														case 8:
															{
																xstatus = ICQXStatus.eating;
																break;
															}
														case 9:
															{
																xstatus = ICQXStatus.watching_tv;
																break;
															}
														case 10:
															{
																xstatus = ICQXStatus.meeting;
																break;
															}
														case 11:
															{
																xstatus = ICQXStatus.coffe;
																break;
															}
														case 12:
															{
																xstatus = ICQXStatus.listen_to_the_music;
																break;
															}
														case 13:
															{
																xstatus = ICQXStatus.business_lunch;
																break;
															}
														case 14:
															{
																xstatus = ICQXStatus.shave;
																break;
															}
														case 15:
															{
																xstatus = ICQXStatus.shit;
																break;
															}
														case 16:
															{
																xstatus = ICQXStatus.having_fun;
																break;
															}
														case 17:
															{
																xstatus = ICQXStatus.on_the_phone;
																break;
															}
														case 18:
															{
																xstatus = ICQXStatus.gaming;
																break;
															}
														case 19:
															{
																xstatus = ICQXStatus.studying;
																break;
															}
														case 20:
															{
																xstatus = ICQXStatus.shopping;
																break;
															}
														case 21:
															{
																xstatus = ICQXStatus.feeling_good;
																break;
															}
														case 22:
															{
																xstatus = ICQXStatus.feeling_sad;
																break;
															}
														case 23:
															{
																xstatus = ICQXStatus.beerrr;
																break;
															}
														case 24:
															{
																xstatus = ICQXStatus.thinking;
																break;
															}
														case 25:
															{
																xstatus = ICQXStatus.fishing;
																break;
															}
														case 26:
															{
																xstatus = ICQXStatus.typing;
																break;
															}
														case 27:
															{
																xstatus = ICQXStatus.cooking;
																break;
															}
														case 28:
															{
																xstatus = ICQXStatus.beer;
																break;
															}
														case 29:
															{
																xstatus = ICQXStatus.writing;
																break;
															}
														case 30:
															{
																xstatus = ICQXStatus.flirting;
																break;
															}
														case 31:
															{
																xstatus = ICQXStatus.smiling;
																break;
															}
														case 32:
															{
																xstatus = ICQXStatus.rofl;
																break;
															}
														case 33:
															{
																xstatus = ICQXStatus.love;
																break;
															}
														case 34:
															{
																xstatus = ICQXStatus.sex;
																break;
															}
														case 35:
															{
																xstatus = ICQXStatus.question;
																break;
															}
														default:
															{
																xstatus = ICQXStatus.none;
																break;
															}
													}
													// An id-only command sets the extra status with
													// empty text.
													icq.SetXStatus(xstatus, "");
													SendMessage(uin, messages["setstatuscomplete"]);
												}
											}
											else
											{
												SendMessage(uin, "Для установки дополнительного статуса чата введите " +
												            commands["setxstatus"][0].Split(',')[i] + " <id статус> <текст статуса>");
											}
										}
										else
										{
											SendMessage(uin, messages["accessdenied"]);
										}
										
										break;
									}
									#endregion
								}
								while (errorcommands != 0);
								
								
								#region # Ни одна команда не прошла #
								// errorcommands is 0 only when the alias loop ran out of positions
								// without a match, since a matched command leaves it at 1 or more.
								if (errorcommands == 0)
								{
									#region # Команда не существует #
									// Unmatched text starting with "!" is treated as an unknown
									// command and is not broadcast to the room.
									if (text.IndexOf("!") == 0)
									{
										SendMessage(uin, messages["commandnotexist"]);
									}
									#endregion
									
									else
									{
										#region # Если юзер ответил правильно #
										String curmessage = null;
										// Quiz is keyed by room id. The entry for the sender's
										// room is compared with the text after ToLower on both
										// sides, so "Париж" answers "париж".
										foreach (KeyValuePair<Int64, LDictionary<String, String>> quiz in Quiz)
										{
											if (Convert.ToString(quiz.Key) == Online[uin]["room"])
											{
												if (quiz.Value["answer"].ToLower() == text.ToLower())
												{
													// Money is stored as text: the bonus is added as
													// Int64, so money "120" and bonus "15" store "135".
													// Non-numeric values make Convert throw into the
													// catch block.
													Users.Set.Operation(Users.Set.TypeId.Uin, uin, Users.Set.TypeInfo.Money, Convert.ToString(Convert.ToInt64(userinfo[TypeInfo.Money]) + Convert.ToInt64(quiz.Value["bonus"])));

													curmessage = operatorif(messages["rightanswer"]
													                        .Replace("<quiz:id>", quiz.Value["id"])
													                        .Replace("<quiz:question>", quiz.Value["question"])
													                        .Replace("<quiz:answer>", quiz.Value["answer"])
													                        .Replace("<quiz:prompt>", quiz.Value["prompt"])
													                        .Replace("<quiz:bonus>", quiz.Value["bonus"])
													                        
													                        .Replace("<user:uin>", userinfo[TypeInfo.Uin])
													                        .Replace("<user:id>", userinfo[TypeInfo.Id])
													                        .Replace("<user:nick>", userinfo[TypeInfo.Nick])
													                        .Replace("<user:group>", groups[userinfo[TypeInfo.Group]][0])
													                        .Replace("<user:group_id>", userinfo[TypeInfo.Group])
													                        .Replace("<user:name>", userinfo[TypeInfo.Name])
													                        .Replace("<user:sex>", userinfo[TypeInfo.Sex])
													                        .Replace("<user:city>", userinfo[TypeInfo.City])
													                        .Replace("<user:money>", userinfo[TypeInfo.Money])
													                        .Replace("<user:status>", userinfo[TypeInfo.Status])
													                       );
													
													// Everyone in the room, the answerer included, gets
													// rightanswer.
													foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
													{
														if (one.Value["room"] == Online[uin]["room"])
														{
															SendMessage(one.Key, curmessage);
														}
													}
													
													// Clearing time, question and answer marks the
													// room's question as answered. Only the inner entry
													// changes, not the outer Quiz dictionary, so the
													// enumeration is not disturbed, and the method
													// returns right after.
													Quiz[quiz.Key]["time"] = "0";
													Quiz[quiz.Key]["question"] = "";
													Quiz[quiz.Key]["answer"] = "";
													return;
												}
											}
										}
										#endregion

										// Plain chat: <message:text> is replaced after operatorif,
										// so the user's text is not processed by it.
										curmessage = operatorif(messages["messageformat"]
										                        .Replace("<user:uin>", userinfo[TypeInfo.Uin])
										                        .Replace("<user:id>", userinfo[TypeInfo.Id])
										                        .Replace("<user:nick>", userinfo[TypeInfo.Nick])
										                        .Replace("<user:group>", groups[userinfo[TypeInfo.Group]][0])
										                        .Replace("<user:group_id>", userinfo[TypeInfo.Group])
										                        .Replace("<user:name>", userinfo[TypeInfo.Name])
										                        .Replace("<user:sex>", userinfo[TypeInfo.Sex])
										                        .Replace("<user:city>", userinfo[TypeInfo.City])
										                        .Replace("<user:money>", userinfo[TypeInfo.Money])
										                        .Replace("<user:status>", userinfo[TypeInfo.Status])
										                       ).Replace("<message:text>", text);
										// The chat line goes to everyone else in the sender's
										// room; the sender gets no echo.
										foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
										{
											if ((Convert.ToInt64(one.Key) != uin)
											    && (one.Value["room"] == Online[uin]["room"]))
											{
												SendMessage(Convert.ToInt64(one.Key), curmessage);
											}
										}
									}
								}
								#endregion
							}
							#endregion
							
						}
						#endregion
						
						#region # Пользователь выбирает комнату #
						else
						{
							// For a user at "unknown", the whole message must be exactly a room
							// id. Hidden rooms can be entered this way too, since [6] is not
							// checked here.
							String[] userroom = null;
							foreach (String[] one in rooms)
							{
								if (one[0] == text)
								{
									userroom = one;
									break;
								}
							}
							
							if (userroom != null)
							{
								// Entry rules match changeroom: not closed and group listed in
								// access, unless admin.
								if ((userroom[3] == "0") || (admin))
								{
									if ((userroom[5] == "1") || (admin))
									{
										Online[uin]["room"] = text;
										// roomshow for the chosen room, followed by the
										// personal-info question while pinfo is still "confirm".
										// Login holds that question back whenever a room list was
										// shown, so users who pick a room see it here.
										SendMessage(uin, operatorif(messages["roomshow"]
										                            .Replace("<room:id>", userroom[0])
										                            .Replace("<room:name>", userroom[1])
										                            .Replace("<room:description>", userroom[2])
										                            .Replace("<room:closed>", userroom[3])
										                            .Replace("<room:quiz>", userroom[4])
										                            .Replace("<room:level>", userroom[5]) +
										                            ((Online[uin]["pinfo"] == "confirm") ?
										                             (Environment.NewLine + "Хотите указать больше информации о себе?" + Environment.NewLine +
										                              "1 - Да" + Environment.NewLine + "2 - Нет") : (""))));
										
										// Users already in the room get userenterchangedroom; here
										// <user:group> is the raw group id.
										String curmessage = operatorif(messages["userenterchangedroom"]
										                               .Replace("<user:uin>", userinfo[TypeInfo.Uin])
										                               .Replace("<user:id>", userinfo[TypeInfo.Id])
										                               .Replace("<user:nick>", userinfo[TypeInfo.Nick])
										                               .Replace("<user:group>", userinfo[TypeInfo.Group])
										                               .Replace("<user:name>", userinfo[TypeInfo.Name])
										                               .Replace("<user:sex>", userinfo[TypeInfo.Sex])
										                               .Replace("<user:city>", userinfo[TypeInfo.City])
										                               .Replace("<user:money>", userinfo[TypeInfo.Money])
										                               .Replace("<user:status>", userinfo[TypeInfo.Status])
										                              );
										
										foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
										{
											if ((one.Key != uin) && (one.Value["room"] == text))
											{
												SendMessage(one.Key, curmessage);
											}
										}
									}
									else
									{
										SendMessage(uin, operatorif(messages["groupaccessroom"]
										                            .Replace("<room:id>", userroom[0])
										                            .Replace("<room:name>", userroom[1])
										                            .Replace("<room:description>", userroom[2])
										                            .Replace("<room:closed>", userroom[3])
										                            .Replace("<room:quiz>", userroom[4])
										                            .Replace("<room:level>", userroom[5])));
									}
								}
								else
								{
									SendMessage(uin, operatorif(messages["enterinroomerror"]
									                            .Replace("<room:id>", userroom[0])
									                            .Replace("<room:name>", userroom[1])
									                            .Replace("<room:description>", userroom[2])
									                            .Replace("<room:closed>", userroom[3])
									                            .Replace("<room:quiz>", userroom[4])
									                            .Replace("<room:level>", userroom[5])));
								}
							}
							else
							{
								// Text that is not a room id gets a prompt to enter one; the user
								// stays at "unknown".
								SendMessage(uin, "Введите ID комнаты, в которую хотите зайти.");
							}
						}
						#endregion
					}

					#region # Пользователь не авторизован в чате #
					else
					{
						#region # Команда на авторизацию #
						// Not online: each login alias is tried as a prefix. The first match logs
						// the user in, or denies access, and returns. Other text gets
						// needauthorizing.
						foreach (String alias in
						         commands["login"][0].Split(','))
						{
							if (text.IndexOf(alias) == 0)
							{
								if ((commands["login"][1] == "1") || (admin))
								{
									LDictionary<String, String> user = new LDictionary<String, String>();

									#region # Берем информацию об автокомнате #
									// With general changeroom "1" the user starts at "unknown" and
									// must pick a room. Otherwise they go straight to the default
									// room, which must exist in rooms.xml, or the login is refused
									// with roomnotexist.
									if (general["changeroom"] == "1")
									{
										user["room"] = "unknown";
									}
									else
									{
										String[] userroom = null;
										foreach (String[] userroomne in rooms)
										{
											if (userroomne[0] == general["autoroom"])
											{
												userroom = userroomne;
												break;
											}
										}
										if (userroom != null)
										{
											user["room"] = general["autoroom"];
										}
										else
										{
											SendMessage(uin, messages["roomnotexist"]);
											return;
										}
									}
									#endregion
									
									// Fresh session state: no help mode, no pending private
									// message, time and flood fields at "0", and pinfo "confirm"
									// when PersonalInfo is "0". usertochat sets the same keys, so
									// a key added here belongs there too.
									user["help"] = "0";
									user["pm"] = "";
									user["time"] = "0";
									user["pinfo"] = ((userinfo[TypeInfo.PersonalInfo] == "0") ? "confirm" : "");
									user["flood_unixtime"] = "0";
									user["flood_timesend"] = "0";

									// Online.Add throws if the UIN is already present; this branch
									// is reached only after ContainsKey returned false.
									Online.Add(uin, user);
									
									// The room list is built only for users starting at "unknown".
									// The new user counts in no room yet, since their room is
									// "unknown".
									String table_rooms = null;
									if (user["room"] == "unknown")
									{
										foreach (String[] one in rooms)
										{
											if (one[6] == "0")
											{
												Int64 count = 0;
												foreach (KeyValuePair<Int64, LDictionary<String, String>> user2 in Online)
												{
													if (user2.Value["room"] == one[0])
													{
														count++;
													}
												}
												
												table_rooms += operatorif(messages["roomline"]
												                          .Replace("<room:id>", one[0])
												                          .Replace("<room:name>", one[1])
												                          .Replace("<room:description>", one[2])
												                          .Replace("<room:closed>", one[3])
												                          .Replace("<room:quiz>", one[4])
												                          .Replace("<room:level>", one[5])
												                          .Replace("<room:users>", Convert.ToString(count)));
											}
										}
									}
									
									// authorizingok gets the room list, removed when null. The
									// personal-info question is appended only when no room list
									// was shown, because a user picking a room sees it after
									// roomshow instead.
									SendMessage(uin, operatorif(messages["authorizingok"].Replace("<room:list>", table_rooms) +
									                            ((Online[uin]["pinfo"] == "confirm" && table_rooms == null) ?
									                             (Environment.NewLine + "Хотите указать больше информации о себе?" + Environment.NewLine +
									                             "1 - Да" + Environment.NewLine + "2 - Нет") : (""))));
									
									String curmessage = operatorif(messages["userauthorization"]
									                               .Replace("<user:uin>", userinfo[TypeInfo.Uin])
									                               .Replace("<user:id>", userinfo[TypeInfo.Id])
									                               .Replace("<user:nick>", userinfo[TypeInfo.Nick])
									                               .Replace("<user:group>", userinfo[TypeInfo.Group])
									                               .Replace("<user:name>", userinfo[TypeInfo.Name])
									                               .Replace("<user:sex>", userinfo[TypeInfo.Sex])
									                               .Replace("<user:city>", userinfo[TypeInfo.City])
									                               .Replace("<user:money>", userinfo[TypeInfo.Money])
									                               .Replace("<user:status>", userinfo[TypeInfo.Status])
									                              );
									// Every other online user is told about the login, regardless
									// of room.
									foreach (KeyValuePair<Int64, LDictionary<String, String>> one in Online)
									{
										if (one.Key != uin)
										{
											SendMessage(Convert.ToInt64(one.Key), curmessage);
										}
									}
								}
								else
								{
									SendMessage(uin, messages["accessdenied"]);
								}
								
								// return ends the method after the first matching alias, so later
								// aliases are not tried and no debug timing is sent.
								return;
							}
						}
						#endregion
						
						// needauthorizing answers online-state messages that match no login alias.
						SendMessage(uin, operatorif(messages["needauthorizing"]));
					}
					#endregion
				}
				#endregion
				
				// Reached only by paths that do not return early.
				if (debug)
				{
					stopw.Stop();
					SendMessage(uin, "Затраченное время (секунды): " + stopw.Elapsed.TotalSeconds);
				}
			}
			catch (Exception e)
			{
				// Exceptions thrown in the try body land here, including missing XML files,
				// missing template or command keys and failed conversions. Invoke runs LogAdd on
				// the thread that owns the form, as Windows Forms requires for access to its
				// controls.
				this.Invoke(new LogAddDelegate(LogAdd), new Object[] { "Ошибка", e.Message });
				// The sender gets the exception message between two lines of 50 dashes built by
				// StringRepeat.
				SendMessage(uin, String.Concat(
					"При обработке сообщения произошла ошибка.",
					Environment.NewLine, StringRepeat("-", 50),
					Environment.NewLine, e.Message,
					Environment.NewLine, StringRepeat("-", 50),
					Environment.NewLine, "Если данная ошибка повторяется, сделайте копии папок data и log, и отправьте их по адресу: support@helpdesk.example"
				));
			}
		}
	}
}
