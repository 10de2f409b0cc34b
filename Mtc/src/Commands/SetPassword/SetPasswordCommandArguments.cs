/*
 * Parses plain and encrypted old and new password options, accepting only these and the common
 * prefixes; the first other argument sets Error and stops parsing. A repeated option keeps its
 * last value.
 */
namespace Mtc.Commands.SetPassword
{
	public class SetPasswordCommandArguments
	{
		public string? Error                   { get; }
		public string? OldPassword             { get; }
		public string? NewPassword             { get; }
		public string? OldPasswordEncrypted    { get; }
		public string? NewPasswordEncrypted    { get; }

		public SetPasswordCommandArguments(string[] args)
		{
			foreach (var arg in args)
			{
				// '/pe:x' does not match '/p:' because its third character is 'e', so each prefix
				// catches only its own option.
				if (arg.StartsWith("/p:"))
				{
					NewPassword = GetArgumentValue(arg);
				}
				else if (arg.StartsWith("/o:"))
				{
					OldPassword = GetArgumentValue(arg);
				}
				else if (arg.StartsWith("/pe:"))
				{
					NewPasswordEncrypted = GetArgumentValue(arg);
				}
				else if (arg.StartsWith("/oe:"))
				{
					OldPasswordEncrypted = GetArgumentValue(arg);
				}
				else if (CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)) == false)
				{
					Error = "Invalid command argument: " + arg;
					return;
				}
			}
		}

		/// <summary>
		/// Returns the trimmed text after the first colon, or null when that text is blank: '/p:  '
		/// gives null and leaves the new password unset.
		/// </summary>
		private static string? GetArgumentValue(string arg)
		{
			var foundAt = arg.IndexOf(':');
			if (foundAt != -1)
			{
				var value = arg.Substring(foundAt + 1);
				if (value.Trim() != String.Empty)
				{
					return value.Trim();
				}
			}

			return null;
		}
	}
}
