/// <summary>
/// A cheer: its text shows the name, and the amount of bits below it.
/// </summary>
public class TwitchBit : StreamOverlayDragableWithText
{
    public void Init(string viewerName, string displayName, int bits)
    {
        Init(viewerName, displayName);
        text.text += "\n" + bits;
    }
}
