/*
 * Finds command classes by reflection and derives their names. The name comes from the attribute,
 * or else from the class name without its "Command" suffix, lowercased.
 */
using System.Reflection;

namespace Mtc.Commands
{
    public static class CommandHelper
    {
        public static Type[] FindAssemblyCommandTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // where WPF is missing, the output window's type does not load; the commands do
                types = e.Types.Where(t => t != null).ToArray();
            }

            // A command must be a concrete class, implement ICommand and carry the attribute. The
            // result is sorted ordinally by command name.
            return types
                .Where(t => t.IsClass && !t.IsAbstract && typeof(ICommand).IsAssignableFrom(t) && t.GetCommandAttribute() != null)
                .OrderBy(t => t.GetCommandName(), StringComparer.Ordinal)
                .ToArray();
        }

        public static Type GetCommandTypeWithName(this IEnumerable<Type> commandTypes, string name)
        {
            return commandTypes.FirstOrDefault(t => string.Equals(t.GetCommandName(), name, StringComparison.OrdinalIgnoreCase));
        }

        public static CommandAttribute GetCommandAttribute(this Type commandType)
        {
            return commandType.GetCustomAttribute<CommandAttribute>(false);
        }

        public static string GetCommandName(this Type commandType)
        {
            var name = commandType.GetCommandAttribute()?.Name;
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            name = commandType.Name;
            if (name.EndsWith("Command", StringComparison.Ordinal))
            {
                // Example: a class ExportCommand with no attribute name becomes "export". An
                // attribute name is returned exactly as written.
                name = name.Substring(0, name.Length - "Command".Length);
            }

            return name.ToLowerInvariant();
        }
    }
}
