/*
 * Holds one constant display string for this plug-in.
 */
namespace ManicTime.Client.Plugins.WindowsMediaPlayer;

internal static class Resources
{
    public const string MediaPlaying = "Media playing";
}
