/*
 * Looks up one user in the users XML store and returns all thirteen of its fields as strings keyed
 * by TypeInfo, or null when no user matches. The caller chooses with TypeId whether the number is
 * matched against each user's uin element or id element. The whole document is loaded into memory
 * and scanned in document order, so the first matching user wins. Fields are fetched by position
 * across the whole document: the i-th user is paired with the i-th element of each tag, so every
 * user element must hold exactly one of each field tag, in the same user order.
 */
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
                /// <summary>
                /// Selects which stored number the lookup compares against; it is a separate type
                /// from the Set class's enum of the same name, so values must be cast between them.
                /// </summary>
                public enum TypeId
                {
                    Uin,
                    Id,
                }
                /// <summary>
                /// Keys of the returned dictionary. BlockInfo is read from the "blocknick" element,
                /// the only key whose element name is not its own name in lower case.
                /// </summary>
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
                /// <summary>
                /// Returned values are raw element text; numeric fields such as money or
                /// regtimestamp are not parsed, so callers convert them as needed.
                /// </summary>
                public static Dictionary<TypeInfo, string> Operation(TypeId type, long id)
                {
                    XmlDocument docXml = new XmlDocument();
                    FileStream fileReadStreamUsers = new FileStream(Environment.CurrentDirectory + "\\data\\users.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    docXml.Load(fileReadStreamUsers);
                    XmlNodeList listXmlUsersUser = docXml.GetElementsByTagName("user");
                    for (int i = 0; i < listXmlUsersUser.Count; i++)
                    {
                        // With TypeId.Uin only the uin element is checked; the match is textual,
                        // so 42 matches "42" but not "042".
                        if (type == TypeId.Uin && docXml.GetElementsByTagName("uin")[i].InnerText == Convert.ToString(id))
                        {
                            // Released early because the loaded document no longer needs the
                            // stream.
                            fileReadStreamUsers.Close();
                            Dictionary<TypeInfo, string> dicTypeIdStringUserInfo = new Dictionary<TypeInfo, string>();
                            dicTypeIdStringUserInfo.Add(TypeInfo.Uin, docXml.GetElementsByTagName("uin")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Id, docXml.GetElementsByTagName("id")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Nick, docXml.GetElementsByTagName("nick")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Group, docXml.GetElementsByTagName("group")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.PersonalInfo, docXml.GetElementsByTagName("personalinfo")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Name, docXml.GetElementsByTagName("name")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Sex, docXml.GetElementsByTagName("sex")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.City, docXml.GetElementsByTagName("city")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Money, docXml.GetElementsByTagName("money")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Status, docXml.GetElementsByTagName("status")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.IgnorePm, docXml.GetElementsByTagName("ignorepm")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.BlockInfo, docXml.GetElementsByTagName("blocknick")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.RegTimestamp, docXml.GetElementsByTagName("regtimestamp")[i].InnerText);
                            // The dictionary always holds all thirteen keys, so a caller can index
                            // any TypeInfo without checking.
                            return dicTypeIdStringUserInfo;
                        }
                        // Any TypeId other than Uin falls here and compares the id element; both
                        // branches build the same dictionary from the same index i.
                        if (type != TypeId.Uin && docXml.GetElementsByTagName("id")[i].InnerText == Convert.ToString(id))
                        {
                            fileReadStreamUsers.Close();
                            Dictionary<TypeInfo, string> dicTypeIdStringUserInfo = new Dictionary<TypeInfo, string>();
                            dicTypeIdStringUserInfo.Add(TypeInfo.Uin, docXml.GetElementsByTagName("uin")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Id, docXml.GetElementsByTagName("id")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Nick, docXml.GetElementsByTagName("nick")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Group, docXml.GetElementsByTagName("group")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.PersonalInfo, docXml.GetElementsByTagName("personalinfo")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Name, docXml.GetElementsByTagName("name")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Sex, docXml.GetElementsByTagName("sex")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.City, docXml.GetElementsByTagName("city")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Money, docXml.GetElementsByTagName("money")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.Status, docXml.GetElementsByTagName("status")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.IgnorePm, docXml.GetElementsByTagName("ignorepm")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.BlockInfo, docXml.GetElementsByTagName("blocknick")[i].InnerText);
                            dicTypeIdStringUserInfo.Add(TypeInfo.RegTimestamp, docXml.GetElementsByTagName("regtimestamp")[i].InnerText);
                            return dicTypeIdStringUserInfo;
                        }
                    }
                    // Reached only when no user matched under the chosen key.
                    fileReadStreamUsers.Close();
                    return null;
                }
            }
        }
    }
}
