/*
 * Overwrites one field of one room in the rooms XML store and writes the whole document back to
 * the same path. It returns true on success, or false when no room has the given id, in which case
 * nothing is saved.
 */
using System;
using System.Xml;
using System.IO;

namespace API.ChatManager
{
    public partial class Modules
    {
        public partial class Rooms
        {
            public class Set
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
                public static bool Operation(long id, TypeInfo typeInfo, string value)
                {
                    // Indexed by the TypeInfo value, so its order must match the enum: Quiz is 5
                    // and picks "quiz".
                    string[] xmlNodesType = { "id", "name", "description", "closed", "hidden", "quiz", "access" };
                    XmlDocument docRoomsXml = new XmlDocument();
                    FileStream fileReadStreamRooms1 = new FileStream(Environment.CurrentDirectory + "\\data\\rooms.xml", FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    docRoomsXml.Load(fileReadStreamRooms1);
                    fileReadStreamRooms1.Close();
                    XmlNodeList listXmlRoomsRoom = docRoomsXml.GetElementsByTagName("room");
                    foreach (XmlNode itemRoomXml in listXmlRoomsRoom)
                    {
                        // The stored id is parsed as a number, so "042" matches 42; text that is
                        // not an integer throws. Only the first matching room is changed.
                        if (Convert.ToInt64(itemRoomXml["id"].InnerText) == id)
                        {
                            itemRoomXml[xmlNodesType[(int)typeInfo]].InnerText = value;
                            docRoomsXml.Save(Environment.CurrentDirectory + "\\data\\rooms.xml");
                            return true;
                        }
                    }
                    return false;
                }
            }
        }
    }
}
