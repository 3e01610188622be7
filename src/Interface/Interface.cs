using System;
using System.Windows.Forms;
using Components;

namespace Interface
{
    /// <summary>
    /// Статусы ICQ (значение settings.xml status = номер + 1)
    /// </summary>
    public enum ICQStatus
    {
        freeforchat,
        evil,
        depression,
        atHome,
        atWork,
        eating,
        away,
        na,
        occupied,
        dnd,
        online,
        invisible,
        invisibleAll,
    }

    /// <summary>
    /// То, что главное окно чата предоставляет плагину
    /// </summary>
    public interface IResult
    {
        LDictionary<long, LDictionary<string, string>> Online { get; set; }
        LDictionary<long, LDictionary<string, string>> Quiz { get; set; }
        MenuStrip Menu { get; set; }
        bool KeepAlive { get; }
        event EventHandler ConnectingEvent;
        event EventHandler ConnectedEvent;
        event EventHandler DisconnectedEvent;
        event ReceivedMessageEventHandler ReceivedMessageEvent;
        void SendMessage(long uin, string text);
    }

    /// <summary>
    /// Плагин чата (plugins\*.dll)
    /// </summary>
    public interface IPlugin
    {
        string Name { get; }
        string Description { get; }
        string Version { get; }
        string Author { get; }
        /// <summary>
        /// Строки справки: { раздел, строка }
        /// </summary>
        string[][] Help { get; }
        void Main(IResult result);
    }
}
