namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The keys of <see cref="ExchangeCalendarTimeline"/>'s properties, as stored timelines hold them.
    /// </summary>
    public static class Constants
    {
        public const string Color = "Color";
        public const string AccessToken = "AccessToken";
        public const string SerializedTokenCache = "SerializedTokenCache";
        public const string ValidUntilUtc = "ValidUntilUtc";
        public const string SerializedTokenCacheFormat = "SerializedTokenCacheFormat";
        public const string ExchangeCalendarId = "ExchangeCalendarId";
    }
}
