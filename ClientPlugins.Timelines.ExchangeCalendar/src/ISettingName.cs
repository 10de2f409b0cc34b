namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>The property names of a legacy (Exchange Web Services) timeline's sign-in.</summary>
    public interface ISettingName
    {
        const string UserSettingName = "UserName";

        /// <summary>The password, protected as the client protects secrets.</summary>
        const string PasswordSettingName = "Password";
    }
}
