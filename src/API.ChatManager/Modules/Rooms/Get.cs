/*
 * Looks up one room in the rooms XML store by its numeric id and returns all seven of its fields
 * as strings keyed by TypeInfo, or null when no room matches. The whole document is read into
 * memory before the search. Fields are picked by position across the whole document: the i-th room
 * is paired with the i-th id, name and other elements, so each room element must hold exactly one
 * of every field tag, in the same room order.
 */
using System;
using System.Xml;
using System.IO;
using System.Collections.Generic;

namespace API.ChatManager
{
    public partial class Modules
    {
        public partial class Rooms
        {
            public class Get
            {
                public enum TypeInfo
                {
                    Id,
                    Name,
                    Description,
                    Closed,
                    Hidden,
                    Quiz,
                    Access,
                }
                public static Dictionary<TypeInfo, string> Operation(long id)
                {
                    XmlDocument docXml = new XmlDocument();
                    FileStream fileReadStreamRooms = new FileStream(Environment.CurrentDirectory + "\\data\\rooms.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    docXml.Load(fileReadStreamRooms);
                    XmlNodeList listXmlRoomsRoom = docXml.GetElementsByTagName("room");
                    for (int i = 0; i < listXmlRoomsRoom.Count; i++)
                    {
                        // The match is on text, not numbers: id 42 becomes "42", so stored text
                        // such as "042" or " 42" never matches.
                        if (docXml.GetElementsByTagName("id")[i].InnerText == Convert.ToString(id))
                        {
                            // The document is already in memory, so the stream can be released
                            // before the dictionary is built; the search's other exit closes it
                            // further down.
                            fileReadStreamRooms.Close();
                            Dictionary<TypeInfo, string> dicTypeIdStringRoomInfo = new Dictionary<TypeInfo, string>();
                            dicTypeIdStringRoomInfo.Add(TypeInfo.Id, docXml.GetElementsByTagName("id")[i].InnerText);
                            dicTypeIdStringRoomInfo.Add(TypeInfo.Name, docXml.GetElementsByTagName("name")[i].InnerText);
                            dicTypeIdStringRoomInfo.Add(TypeInfo.Description, docXml.GetElementsByTagName("description")[i].InnerText);
                            dicTypeIdStringRoomInfo.Add(TypeInfo.Closed, docXml.GetElementsByTagName("closed")[i].InnerText);
                            dicTypeIdStringRoomInfo.Add(TypeInfo.Hidden, docXml.GetElementsByTagName("hidden")[i].InnerText);
                            dicTypeIdStringRoomInfo.Add(TypeInfo.Quiz, docXml.GetElementsByTagName("quiz")[i].InnerText);
                            dicTypeIdStringRoomInfo.Add(TypeInfo.Access, docXml.GetElementsByTagName("access")[i].InnerText);
                            return dicTypeIdStringRoomInfo;
                        }
                    }
                    fileReadStreamRooms.Close();
                    return null;
                }
            }
        }
    }
}
