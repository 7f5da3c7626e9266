public static class AvatarType
{
    public const string VRM = "VRM";
}
