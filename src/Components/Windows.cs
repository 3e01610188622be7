/*
 * Static helpers that each build a modal dialog, append the given title in brackets to its
 * caption, optionally replace its label and picture, show it, and return the dialog's _return
 * field once it closes.
 */
using System.Drawing;

namespace Components
{
    public class Windows
    {
        public enum InputType
        {
            TextBox,
            NumericUpDown,
        }

        public static string InputBox(string title,
            Windows.InputType type, Bitmap image, string label = null)
        {
            InputBox dlg = new InputBox();
            // The enum is passed as its int value, so TextBox gives 0 and NumericUpDown gives 1.
            dlg.Input_Add((int)type);
            dlg.Text += " [" + title + "]";
            // A null label keeps the dialog's default label text.
            dlg.label2.Text = ((label != null) ? label : dlg.label2.Text);
            if (image != null)
            {
                dlg.pictureBox1.Image = image;
            }
            dlg.ShowDialog();
            dlg.Dispose();
            return dlg._return;
        }

        public static bool Confirmation(string title, Bitmap image, string label = null)
        {
            Confirmation dlg = new Confirmation();
            dlg.Text += " [" + title + "]";
            dlg.label2.Text = ((label != null) ? label : dlg.label2.Text);
            if (image != null)
            {
                dlg.pictureBox1.Image = image;
            }
            dlg.ShowDialog();
            dlg.Dispose();
            return dlg._return;
        }
    }
}
