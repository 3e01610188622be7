using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace API.ChatManager
{
    public partial class Modules
    {
        public partial class Users
        {
            public class Get
            {
                public enum TypeId
                {
                    UIN,
                    ID,
                }
                public enum TypeInfo
                {
                    UIN,
                    ID,
                    NICK,
                    GROUP,
                    PERSONALINFO,
                    NAME,
                    SEX,
                    CITY,
                    MONEY,
                    STATUS,
                    IGNOREPM,
                    BLOCKNICK,
                    REGTIMESTAMP,
                }
                public static Dictionary<TypeInfo, string> Operation(TypeId type, long id)
                {
                    XmlDocument docXml = new XmlDocument();
                    FileStream fileReadStreamUsers = new FileStream(Environment.CurrentDirectory + "\\data\\users.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    docXml.Load(fileReadStreamUsers);
                    XmlNodeList listXmlUsersUser = docXml.GetElementsByTagName("user");
                    for (int i = 0; i < listXmlUsersUser.Count; i++)
                    {
                        if (type == TypeId.UIN && docXml.GetElementsByTagName("uin")[i].InnerText == Convert.ToString(id))
                        {
                            fileReadStreamUsers.Close();
                            Dictionary<TypeInfo, string> dicTypeIdStringUserInfo = new Dictionary<TypeInfo, string>();
                            dicTypeIdStringUserInfo.Add(TypeInfo.UIN, docXml.GetElementsByTagName("uin")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.ID, docXml.GetElementsByTagName("id")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.NICK, docXml.GetElementsByTagName("nick")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.GROUP, docXml.GetElementsByTagName("group")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.PERSONALINFO, docXml.GetElementsByTagName("personalinfo")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.NAME, docXml.GetElementsByTagName("name")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.SEX, docXml.GetElementsByTagName("sex")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.CITY, docXml.GetElementsByTagName("city")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.MONEY, docXml.GetElementsByTagName("money")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.STATUS, docXml.GetElementsByTagName("status")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.IGNOREPM, docXml.GetElementsByTagName("ignorepm")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.BLOCKNICK, docXml.GetElementsByTagName("blocknick")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.REGTIMESTAMP, docXml.GetElementsByTagName("regtimestamp")[i].InnerText);
                            return dicTypeIdStringUserInfo;
                        }
                        if (type != TypeId.UIN && docXml.GetElementsByTagName("id")[i].InnerText == Convert.ToString(id))
                        {
                            fileReadStreamUsers.Close();
                            Dictionary<TypeInfo, string> dicTypeIdStringUserInfo = new Dictionary<TypeInfo, string>();
                            dicTypeIdStringUserInfo.Add(TypeInfo.UIN, docXml.GetElementsByTagName("uin")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.ID, docXml.GetElementsByTagName("id")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.NICK, docXml.GetElementsByTagName("nick")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.GROUP, docXml.GetElementsByTagName("group")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.PERSONALINFO, docXml.GetElementsByTagName("personalinfo")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.NAME, docXml.GetElementsByTagName("name")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.SEX, docXml.GetElementsByTagName("sex")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.CITY, docXml.GetElementsByTagName("city")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.MONEY, docXml.GetElementsByTagName("money")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.STATUS, docXml.GetElementsByTagName("status")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.IGNOREPM, docXml.GetElementsByTagName("ignorepm")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.BLOCKNICK, docXml.GetElementsByTagName("blocknick")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.REGTIMESTAMP, docXml.GetElementsByTagName("regtimestamp")[i].InnerText);
                            return dicTypeIdStringUserInfo;
                        }
                    }
                    fileReadStreamUsers.Close();
                    return null;
                }
            }
        }
    }
}
