/// <summary>
/// Holds an entry's text and image index for IconListBox. The one-argument constructor sets the
/// index to -1, meaning no icon, and ToString returns the text.
/// </summary>
public class IconListBoxItem
{
    private string _Text;
    private int _imageIndex;


    public string Text
    {
        get { return _Text; }
        set { _Text = value; }
    }

    public int ImageIndex
    {
        get { return _imageIndex; }
        set { _imageIndex = value; }
    }


    public IconListBoxItem(string text)
        : this(text, -1)
    {

    }

    public IconListBoxItem(string text, int imageIndex)
    {
        _Text = text;
        _imageIndex = imageIndex;
    }


    public override string ToString()
    {
        return _Text;
    }

}
