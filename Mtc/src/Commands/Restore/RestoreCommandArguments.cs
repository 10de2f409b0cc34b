/*
 * Takes the first argument as the backup path and accepts later ones only with a common prefix;
 * otherwise Error names the first offending argument.
 */
namespace Mtc.Commands.Restore
{
	public class RestoreCommandArguments
	{
		public string? Error                 { get; }
		public string? BackupFilePath        { get; }

		public RestoreCommandArguments(string[] args)
		{
			if (args.Length > 0)
				BackupFilePath = args[0];

			foreach (var arg in args.Skip(1))
			{
				if (CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)) == false)
				{
					Error = "Invalid command argument: " + arg;
					return;
				}
			}

			if (BackupFilePath == null)
			{
				Error = "Backup file path not set";
			}
		}
	}
}
