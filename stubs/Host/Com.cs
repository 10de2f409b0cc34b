// Stand-in for Windows' running object table (there is no COM here): a program's automation object is the
// stand-in object registered for its program id; with none registered, the call fails as COM does. A program
// registered with no object runs, but offers no object that this machine could call or release.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace ManicTime.Client.Tracker.Win
{
    public static class RunningObjects
    {
        private static readonly ConcurrentDictionary<string, object> Objects = new(StringComparer.OrdinalIgnoreCase);

        public static void Register(string progId, object instance) => Objects[progId] = instance;

        public static void Unregister(string progId) => Objects.TryRemove(progId, out _);

        public static bool TryGet(string progId, out object instance) => Objects.TryGetValue(progId, out instance);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        public static object GetActiveObject(string progId)
            => global::ManicTime.Client.Tracker.Win.RunningObjects.TryGet(progId, out var instance)
                ? instance
                : throw new COMException($"Operation unavailable ({progId} is not running).", MK_E_UNAVAILABLE);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    /// <summary>
    /// Stand-in for the host's dynamic COM wrapper helper. The Inventor retriever binds its member by a hidden
    /// name (README: "Hidden strings"), so this stand-in holds no member.
    /// </summary>
    public static class ReflectionDynamicWrapperExtension
    {
    }
}
