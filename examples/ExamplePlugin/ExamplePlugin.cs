/*
 * Registers an echo chat command and a menu item with the host passed to Main. An incoming message
 * that starts with "!эхо" is answered to its sender with the stored prefix plus the rest of the
 * text. The menu item lets the user replace that prefix through an input box.
 */
using System;
using System.Windows.Forms;
using Components;
using Interface;

namespace ExamplePlugin
{
    /// <summary>
    /// Пример плагина: команда чата !эхо и пункт меню «Пример плагина»
    /// </summary>
    public class EchoPlugin : IPlugin
    {
        private IResult chat;
        private string prefix = "Эхо: ";

        public string Name { get { return "Эхо"; } }
        public string Description { get { return "Пример плагина: повторяет текст"; } }
        public string Version { get { return "1.0"; } }
        public string Author { get { return "ICQChat Manager"; } }
        public string[][] Help { get { return new[] { new[] { "2", "!эхо <текст> - повторить текст" } }; } }

        public void Main(IResult result)
        {
            chat = result;
            chat.ReceivedMessageEvent += ReceivedMessage;
            ToolStripMenuItem item = new ToolStripMenuItem("Пример плагина");
            item.Click += delegate
            {
                string text = Windows.InputBox("Эхо", Windows.InputType.TextBox, null, "Начало ответа на !эхо:");
                // A null result from the input box leaves the current prefix unchanged.
                if (text != null) prefix = text;
            };
            chat.Menu.Items.Add(item);
        }

        private bool ReceivedMessage(object sender, ReceivedMessageEventArgs e)
        {
            if (e.Text.IndexOf("!эхо") != 0) return false;
            // For "!эхо  привет " the text after the command is trimmed to "привет", so the reply
            // is "Эхо: привет".
            chat.SendMessage(e.UIN, prefix + e.Text.Substring("!эхо".Length).Trim());
            return true;
        }
    }
}
