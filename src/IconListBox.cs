/*
 * A ListBox that draws each entry as an icon from an assigned ImageList followed by the item's
 * text, with an outlined light-blue highlight for selected entries. Entries are IconListBoxItem
 * objects, and an ImageIndex of -1 means the entry shows text only. When it draws a selected
 * entry, the control stores a vertical position that it exposes read-only through Y.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class IconListBox : ListBox
{
    private ImageList _myImageList;
    /// <summary>
    /// Top of the last selected entry drawn, 2 pixels lower unless it is entry 0; for example,
    /// index 3 at top 78 gives 80.
    /// </summary>
    private int _Y;

    public ImageList ImageList
    {
        get { return _myImageList; }
        set { _myImageList = value; }
    }

    [Browsable(false)]
    public int Y
    {
        get { return _Y; }
    }

    public IconListBox()
    {
        DrawMode = DrawMode.Normal;
    }
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        Rectangle r = e.Bounds;
        IconListBoxItem item = (e.Index != -1) ? (IconListBoxItem)Items[e.Index] : null;

        // Draw background
        Brush myBrush = new SolidBrush(SystemColors.Window);
        e.Graphics.FillRectangle(myBrush, r);
        myBrush.Dispose();

        // Draw the selection rectangle if the state is Selected.
        if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
        {
            // The highlight is always 26 pixels high, whatever the item height. The border is 25
            // high and one pixel narrower because DrawRectangle covers width+1 by height+1 pixels.
            using (Brush selection = new SolidBrush(Color.FromArgb(214, 235, 255))) e.Graphics.FillRectangle(selection, new Rectangle(r.Left, r.Top, e.Bounds.Size.Width, 26));
            using (Pen border = new Pen(Color.FromArgb(51, 153, 255))) e.Graphics.DrawRectangle(border, new Rectangle(r.Left, r.Top, (item.ImageIndex != -1) ? r.Size.Width - 1 : r.Size.Width - 1, 25));

            _Y = r.Top + ((e.Index != 0) ? 2 : 0);
        }

        Size sz = _myImageList.ImageSize;
        try
        {
            if (item.ImageIndex != -1)
            {
                // Draw the image first, then the text
                _myImageList.Draw(e.Graphics, r.Left + 5, r.Top + 5, item.ImageIndex);
                e.Graphics.DrawString(item.Text, e.Font, SystemBrushes.WindowText, r.Left + sz.Width + 5, r.Top + 5);
            }
            else
            {
                e.Graphics.DrawString(item.Text, e.Font, SystemBrushes.WindowText, r.Left, r.Top);
            }
        }
        catch
        {
            // If drawing fails, for example with a null item when Index is -1, the entry falls
            // back to plain text.
            if (e.Index != -1)
                e.Graphics.DrawString(Items[e.Index].ToString(), e.Font, SystemBrushes.WindowText, r.Left, r.Top);
            else e.Graphics.DrawString(this.Text, e.Font, SystemBrushes.WindowText, r.Left, r.Top);
        }
        base.OnDrawItem(e);

    }



}
