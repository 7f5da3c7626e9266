/// <summary>
/// Four badge kinds, numbered zero to three in the order declared.
/// </summary>
public enum StreamOverlayBadgeType
{
    FOLLOW,
    SUBSCRIBER,
    BITS,
    STREAMER
}
