/*
 * Parses add-tag command-line arguments into a tag combination, optional notes, and a start and
 * end time, recording a problem in Error instead of throwing. Arguments are matched by prefix in
 * any order, and a repeated switch overwrites the earlier value. Prefixes from the shared common
 * list are accepted and otherwise ignored. The command checks Error first and reads the other
 * properties only when it is empty.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Mtc.Commands.AddTag
{
    public class AddTagCommandArguments
    {
        public string? Error { get; }

        public DateTime? StartTime { get; }
        public DateTime? EndTime { get; }
        public string? TagCombination { get; }
        public string? Notes { get; }

        /// <summary>
        /// Stops at the first invalid argument, leaving later ones unread and earlier values
        /// already set.
        /// </summary>
        public AddTagCommandArguments(string[] args)
        {
            foreach (var arg in args)
            {
                if (arg.StartsWith("/t:"))
                {
                    var value = GetArgumentValue(arg);
                    if (string.IsNullOrEmpty(value))
                    {
                        Error = "Invalid 'tag command' parameter";
                        return;
                    }

                    TagCombination = value;
                }
                else if (arg.StartsWith("/n:"))
                {
                    var value = GetArgumentValue(arg);
                    if (string.IsNullOrEmpty(value))
                    {
                        Error = "Invalid 'notes' parameter";
                        return;
                    }

                    Notes = value;
                }
                else if (arg.StartsWith("/st:"))
                {
                    // A missing or blank value becomes null, which TryParseExact rejects.
                    // "/st:2023-11-15T12:00:00" parses to noon local time, while "/st:2023-11-15"
                    // fails the exact format.
                    if (!DateTime.TryParseExact(GetArgumentValue(arg), AddTagCommand.InputDateTimeFormat, 
                            DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeLocal, out var value))
                    {
                        Error = "Invalid 'start time' parameter";
                        return;
                    }

                    StartTime = value;
                }
                else if (arg.StartsWith("/et:"))
                {
                    if (!DateTime.TryParseExact(GetArgumentValue(arg), AddTagCommand.InputDateTimeFormat, 
                            DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeLocal, out var value))
                    {
                        Error = "Invalid 'end time' parameter";
                        return;
                    }
                    
                    EndTime = value;
                }
                else if (!CommonCommandArguments.CommonStartsWithArguments.Any(a => arg.StartsWith(a)))
                {
                    Error = "Invalid command argument: " + arg;
                    return;
                }
            }

            // Both checks run, so when the tags and a time are both missing, the time message
            // overwrites the tag message.
            if (TagCombination == null)
            {
                Error = "TagCombination must be set";
            }

            if (!StartTime.HasValue || !EndTime.HasValue)
            {
                Error = "Start and end must be set";
            }
        }

        private static string? GetArgumentValue(string arg)
        {
            // Splits at the first colon only, so colons inside a time stay in the value:
            // "/st:2023-11-15T12:00:00" gives "2023-11-15T12:00:00".
            var index = arg.IndexOf(':');
            if (index != -1)
            {
                var value = arg.Substring(index + 1);
                // An empty or whitespace-only value returns null, which the callers treat as
                // invalid; otherwise the trimmed value is returned.
                if(value.Trim() != "")
                {
                    return value.Trim();
                }
            }
            return null;
        }
    }
}
