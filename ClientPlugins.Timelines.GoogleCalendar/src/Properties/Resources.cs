namespace ClientPlugins.Timelines.GoogleCalendar.Properties;

internal static class Resources
{
    // the OAuth client of the published plug-in is not part of this source
    public const string ClientId = "<client-id>";
    public const string ClientSecret = "<client-secret>";

    public const string ClientSecretsMissing = "The Google client id and secret are missing.";
    public const string GoogleCalendarApplicationName = "Google Calendar timeline";
}
