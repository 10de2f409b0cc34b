/*
 * Removes every "/ui" flag, in any case and at any position. The first remaining argument is the
 * command and the rest are its arguments. For example, "export /UI /d:x" gives Ui true, Command
 * "export", args ["/d:x"].
 */
namespace Mtc
{
    public class MtcStartupArguments
    {
        public MtcStartupArguments(string[] args)
        {
            Ui = args.Any(a => string.Equals(a, "/ui", StringComparison.OrdinalIgnoreCase));
            var rest = args.Where(a => !string.Equals(a, "/ui", StringComparison.OrdinalIgnoreCase)).ToArray();
            // With no other arguments, Command is null.
            Command = rest.FirstOrDefault();
            CommandArgs = rest.Skip(1).ToArray();
        }

        public bool Ui { get; }

        public string Command { get; }

        public string[] CommandArgs { get; }
    }
}
