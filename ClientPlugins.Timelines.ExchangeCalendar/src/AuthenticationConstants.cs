/*
 * Holds the app registration ID, redirect address and Microsoft Graph permission scopes used when
 * requesting Office 365 tokens.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "<client-id>";
        public const string ReplyUri = "http://localhost";
        public static string[] GraphScopes = {"Calendars.Read", "offline_access", "User.Read", "MailboxSettings.Read"};
    }
}
