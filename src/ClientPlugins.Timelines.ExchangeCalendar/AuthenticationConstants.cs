/*
 * Holds the Microsoft Graph scopes, application id and redirect URI used by every MSAL client
 * built for Office 365 sign-in.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public static string[] GraphScopes = { "Calendars.Read", "MailboxSettings.Read" };

        public const string ClientId = "00000000-0000-0000-0000-000000000000";
        public const string ReplyUri = "http://localhost";
    }
}
