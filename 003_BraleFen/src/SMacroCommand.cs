namespace BraleFen
{
    /// <summary>
    /// The gateway-wide macros; their numbers are the macro index of SMacroDataItem.
    /// </summary>
    public static class SMacroCommand
    {
        public static class Config
        {
            public const int ALLOFF = 0;
            public const int ALLON = 1;
        }
    }
}
