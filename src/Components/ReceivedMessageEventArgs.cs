/*
 * Holds one received message for handlers: the sender number, the text and an admin flag, all set
 * once in the constructor and read-only after.
 */
using System;

namespace Components
{
    /// <summary>
    /// With several handlers attached, invoking this delegate returns only the last handler's bool.
    /// </summary>
    public delegate bool ReceivedMessageEventHandler(object sender,
            ReceivedMessageEventArgs ReceivedMessageEventArgs);

    public class ReceivedMessageEventArgs : EventArgs
    {
        private long _uin;
        private string _text;
        private bool _admin;

        public ReceivedMessageEventArgs(long uin, string text, bool admin)
        {
            _uin = uin;
            _text = text;
            _admin = admin;
        }

        public long UIN { get { return _uin; } }
        public string Text { get { return _text; } }
        public bool IsAdmin { get { return _admin; } }
    }
}
