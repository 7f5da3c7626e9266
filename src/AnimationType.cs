/// <summary>
/// Sent as the uint of NetworkPlayer.animationClip, whose default 0 is NONE.
/// </summary>
public enum AnimationType : uint
{
    NONE = 0,
    JUMP,
    HANG
}
