// The input of the server stand-ins in this folder: the JSON file that the run names in an environment variable.
using System.Text.Json;

namespace StandIns
{
    internal static class StandInFile
    {
        private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

        public static T Read<T>(string fileVariable)
        {
            var file = Environment.GetEnvironmentVariable(fileVariable) ?? throw new InvalidOperationException(fileVariable + " names no calendar file.");
            return JsonSerializer.Deserialize<T>(File.ReadAllText(file), Options)!;
        }
    }
}
