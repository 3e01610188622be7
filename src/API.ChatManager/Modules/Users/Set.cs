/*
 * Overwrites one field of one user in the users XML store, choosing the user by uin or by id, and
 * saves the whole document back to the same path. It returns true once a field is written, and
 * false, without saving, when no user matches.
 */
using System;
using System.Xml;
using System.IO;

namespace API.ChatManager
{
    public partial class Modules
    {
        public partial class Users
        {
            public class Set
            {
                public enum TypeId
                {
                    Uin,
                    Id,
                }
                public enum TypeInfo
                {
                    Uin,
                    Id,
                    Nick,
                    Group,
                    PersonalInfo,
                    Name,
                    Sex,
                    City,
                    Money,
                    Status,
                    IgnorePm,
                    BlockInfo,
                    RegTimestamp,
                }
                public static bool Operation(TypeId typeId, long id, TypeInfo typeInfo, string value)
                {
                    // Indexed by the TypeInfo value, so its order must follow the enum; BlockInfo
                    // is 11 and writes "blocknick".
                    string[] xmlNodesType = { "uin", "id", "nick", "group", "personalinfo", "name", "sex", "city", "money", "status", "ignorepm", "blocknick", "regtimestamp" };
                    XmlDocument docUsersXml = new XmlDocument();
                    FileStream fileReadStreamUsers = new FileStream(Environment.CurrentDirectory + "\\data\\users.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    docUsersXml.Load(fileReadStreamUsers);
                    // The document is in memory, so the stream is released before searching and
                    // saving.
                    fileReadStreamUsers.Close();
                    XmlNodeList listXmlUsersUser = docUsersXml.GetElementsByTagName("user");
                    foreach (XmlNode itemUserXml in listXmlUsersUser)
                    {
                        // The key is parsed per user, so "042" matches 42, while a user lacking
                        // the chosen element or holding non-numeric text throws before later users
                        // are checked.
                        if (typeId == TypeId.Uin && Convert.ToInt64(itemUserXml["uin"].InnerText) == id)
                        {
                            itemUserXml[xmlNodesType[(int)typeInfo]].InnerText = value;
                            docUsersXml.Save(Environment.CurrentDirectory + "\\data\\users.xml");
                            return true;
                        }
                        // Unlike the lookup in Users.Get, a TypeId other than Uin or Id matches no
                        // user here, so the method returns false.
                        if (typeId == TypeId.Id && Convert.ToInt64(itemUserXml["id"].InnerText) == id)
                        {
                            itemUserXml[xmlNodesType[(int)typeInfo]].InnerText = value;
                            docUsersXml.Save(Environment.CurrentDirectory + "\\data\\users.xml");
                            return true;
                        }
                    }
                    return false;
                }
            }
        }
    }
}
