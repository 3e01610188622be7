#region Using Derivates

using System;
using System.Windows.Forms;
using System.Drawing;

#endregion

/// <summary>
/// Custom class for drawing
/// the buddylist.
/// </summary>
public class ACListBoxItem
{
    #region Private Variables

    private string _Text;
    private int _imageIndex;

    #endregion

    #region Properties

    /// <summary>
    /// The text that is displayed on the selection label.
    /// </summary>
    public string Text
    {
        get { return _Text; }
        set { _Text = value; }
    }

    /// <summary>
    /// The image index used for displaying the icon for this set.
    /// </summary>
    public int ImageIndex
    {
        get { return _imageIndex; }
        set { _imageIndex = value; }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Constructor for a new selection inskin
    /// </summary>
    /// <param name="text">The text that is displayed on the selection label.</param>
    public ACListBoxItem(string text): this(text, -1) { }

    /// <summary>
    /// Constructor for a new selection inskin with an image index attached.
    /// </summary>
    /// <param name="text">The text that is displayed on the selection label.</param>
    /// <param name="imageIndex">The image index used when displaying the selection image.</param>
    public ACListBoxItem(string text, int imageIndex)
    {
        // An image index of exactly -1 means "no icon"; the drawing code tests for that value
        // alone.
        _Text = text;
        _imageIndex = imageIndex;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Converts the class to its string equivelant.
    /// </summary>
    /// <returns>Returns the string that is displayed as the selection text.</returns>
    public override string ToString()
    {
        return _Text;
    }

    #endregion
}

/// <summary>
/// Every entry in Items must be an ACListBoxItem, because OnDrawItem casts the item before its try
/// block. The constructor sets DrawMode.Normal, and WinForms raises DrawItem only in an owner-draw
/// mode, so this painting takes effect only after a caller switches DrawMode.
/// </summary>
public class ACListBox : ListBox
{
    #region Variables

    // Placeholder for the skin image list.
    private ImageList _myImageList;

    /// <summary>
    /// Set only while painting a selected item, so it holds the position of the last selected row
    /// drawn and stays 0 until one is drawn.
    /// </summary>
    private int _Y;

    #endregion

    #region Public Properties

    /// <summary>
    /// The image list used when displaying selection icons.
    /// </summary>
    public ImageList ImageList
    {
        get { return _myImageList; }
        set { _myImageList = value; }
    }
    /// <summary>
    /// Read-only and hidden from the designer property grid, because it is only meaningful after a
    /// paint.
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    public int Y
    {
        get { return _Y; }
    }
    #endregion

    #region Constructor

    // Constructor
    public ACListBox()
    {
        DrawMode = DrawMode.Normal;
    }

    #endregion

    #region Overrides

    // Custom drawing code
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Text bounds
        Rectangle rect = e.Bounds;
        // Get the list box item
        ACListBoxItem item = (ACListBoxItem)Items[e.Index];
        //Clear the background
        Brush myBrush = new SolidBrush(System.Drawing.SystemColors.Window);
        e.Graphics.FillRectangle(myBrush, rect);
        myBrush.Dispose();
        // Draw selection?
        if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
        {
            // Gradient the background
            System.Drawing.Drawing2D.LinearGradientBrush gradient =
                new System.Drawing.Drawing2D.LinearGradientBrush(new Point((item.ImageIndex != -1 ? 20 : 0), rect.Y),
                new Point((item.ImageIndex != -1 ? 20 : 0), (rect.Y + 19)),
                Color.FromArgb(255, 252, 242),
                Color.FromArgb(255, 239, 193));
            // The highlight is a fixed 19 px band. When the item has an icon, the band starts at
            // x=20 to leave the icon column unhighlighted. For example, a 200 px wide row gets a
            // band 180 px wide.
            e.Graphics.FillRectangle(gradient,
                new Rectangle((item.ImageIndex != -1 ? 20 : 0), rect.Top,
                                e.Bounds.Size.Width - (item.ImageIndex != -1 ? 20 : 0), 19));
            gradient.Dispose();
            // Draw a border
            using (Pen border = new Pen(Color.FromArgb(233, 201, 113), 1))
                e.Graphics.DrawRectangle(border, new Rectangle((item.ImageIndex != -1 ? 20 : 0), rect.Top,
                                (item.ImageIndex != -1 ? rect.Size.Width - 21 : rect.Size.Width - 1), 18));
            // Every row except the first is shifted down by 2. For example, a selected row with
            // top 38 gives 40, while row 0 with top 0 stays 0.
            _Y = rect.Top + (e.Index != 0 ? 2 : 0);
        }
        // ImageList must be assigned before the list paints: this read sits outside the try, so
        // the plain-text fallback does not cover it.
        Size isize = _myImageList.ImageSize;
        try
        {
            // Draw the image first
            if (item.ImageIndex != -1)
            {
                // The text is offset by the image width. For example, with 16x16 images the text
                // starts at Left+16.
                _myImageList.Draw(e.Graphics, rect.Left, rect.Top, item.ImageIndex);
                // Draw the text next
                e.Graphics.DrawString(item.Text, e.Font,
                    System.Drawing.SystemBrushes.WindowText, rect.Left + isize.Width, rect.Top);
            }
            else
            {
                // Draw the text next
                e.Graphics.DrawString(item.Text, e.Font,
                    System.Drawing.SystemBrushes.WindowText, rect.Left, rect.Top);

            }
        }
        catch
        {
            // If drawing fails, only the plain text is drawn: the item's ToString, or the
            // control's own text when there is no item index.
            if (e.Index != -1)
            {
                e.Graphics.DrawString(Items[e.Index].ToString(), e.Font,
                    System.Drawing.SystemBrushes.WindowText, rect.Left, rect.Top);
            }
            else
            {
                e.Graphics.DrawString(this.Text, e.Font,
                    System.Drawing.SystemBrushes.WindowText, rect.Left, rect.Top);
            }
        }
        // Called last, so DrawItem subscribers paint on top of the custom drawing.
        base.OnDrawItem(e);
    }

    #endregion
}
