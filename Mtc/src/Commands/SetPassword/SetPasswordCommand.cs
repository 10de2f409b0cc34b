/*
 * Sets, changes or removes the database password. The databases that exist are re-encrypted with
 * the new password, and only then is that password written to the settings file. Execute blocks on
 * the asynchronous work and turns its boolean into a status: it closes at once on success and
 * waits for a button on error.
 */
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Common.UserSettings;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DatabaseEncryption;
using Finkit.ManicTime.Shared.Logging;

namespace Mtc.Commands.SetPassword
{
	[Command(Info, Help,
		null, "Setting password for database...", false, false, new Type[] { })]
	public class SetPasswordCommand : ICommand
	{
		private readonly IDatabaseEncryptionService _databaseEncryptionService;
		private readonly SettingsFileUpdater        _settingsFileUpdater;
		private readonly IPE                        _ipe;
		private readonly CommandExecutionContext    _executionContext;

		public const string Info = "Creates or removes password for ManicTime database";

		public const string Help = "Usage: mtc setpassword [/o:<old password>]\n" +
		                           "                       [/p:<new password>]\n" +
		                           "\n" +
		                           "  /o:<old password>        Old database password\n" +
		                           "                           Required if database is already password protected\n" +
		                           "  /p:<new password>        New database password\n" +
		                           "                           If not set, database password will be removed \n" +
		                           "  /w:<process id list>     Comma-separated id list of processes to wait\n" +
		                           "  /c:<shell command>       Shell command to execute after restore\n" +
		                           "  /ca:<shell command args> Shell command arguments\n" +
		                           "\n" +
		                           "Example: mtc setpassword /p:password";

		public SetPasswordCommand(IDatabaseEncryptionService databaseEncryptionService,
			SettingsFileUpdater settingsFileUpdater, IPE ipe,
			CommandExecutionContext executionContext)
		{
			_databaseEncryptionService = databaseEncryptionService;
			_settingsFileUpdater       = settingsFileUpdater;
			_ipe                       = ipe;
			_executionContext          = executionContext;
		}

		public CommandResult Execute(string[] args)
		{
			var arguments = new SetPasswordCommandArguments(args);
			if (!string.IsNullOrEmpty(arguments.Error))
			{
				Output.WriteLine(arguments.Error);
				return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
			}

			// The tuple carries which of the main and reports databases exist, and
			// SetPasswordAsync passes both flags on to EncryptAsync.
			if (SetPasswordAsync(arguments,
				    (_executionContext.DatabaseExists, _executionContext.ReportsDatabaseExists),
				    _executionContext.CancellationToken)
			    .Result)
			{
				return CommandResult.Close(CommandResultStatusCodes.Success);
			}

			return CommandResult.WaitForButtonThenClose(CommandResultStatusCodes.Error);
		}

		// A plain password argument takes precedence over its encrypted form, which is used only
		// when the plain one is missing; a null new password is passed on unchanged. Settings are
		// written only after EncryptAsync completes, so a failed encryption leaves the stored
		// password as it was. Any exception is logged and becomes false, with no console message.
		private async Task<bool> SetPasswordAsync(SetPasswordCommandArguments arguments,
			(bool mainDatabase, bool reportsDatabase) databaseState, CancellationToken cancellationToken)
		{
			try
			{
				var newPassword = arguments.NewPassword ?? DecryptPassword(arguments.NewPasswordEncrypted);
				var oldPassword = arguments.OldPassword ?? DecryptPassword(arguments.OldPasswordEncrypted);
				await _databaseEncryptionService.EncryptAsync(
						newPassword,
						oldPassword,
						databaseState.mainDatabase,
						databaseState.reportsDatabase,
						cancellationToken)
					.ConfigureAwait(false);
				// The updater is disposed when the method ends, after CommitAsync.
				using var globalAppSettingsUpdater = await _settingsFileUpdater.GetUpdaterAsync(cancellationToken)
					.ConfigureAwait(false);
				globalAppSettingsUpdater.SetDatabasePassword(newPassword);
				await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
				return true;
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return false;
			}
		}

		// Null stays null; any other value goes to _ipe.
		private string? DecryptPassword(string? password) => password is null ? null : _ipe.DOrNull(password);
	}
}
