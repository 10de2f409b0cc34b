// Stand-in for the UIAComWrapper package (Windows UI Automation; not served, and there is no UI Automation here):
// the windows and their element trees are what the run registers, in code or from a JSON file (see the README).
using System.Collections.Concurrent;
using System.Text.Json;

namespace UIAComWrapper
{
    public sealed class ControlType
    {
        private static readonly ConcurrentDictionary<string, ControlType> ByName = new(StringComparer.OrdinalIgnoreCase);

        public static readonly ControlType Window = new("Window");
        public static readonly ControlType Pane = new("Pane");
        public static readonly ControlType Group = new("Group");
        public static readonly ControlType Custom = new("Custom");
        public static readonly ControlType Edit = new("Edit");
        public static readonly ControlType Text = new("Text");

        private ControlType(string name)
        {
            ProgrammaticName = "ControlType." + name;
            ByName[name] = this;
        }

        public string ProgrammaticName { get; }

        public static ControlType Parse(string name) => ByName[name];
    }

    public enum TreeScope
    {
        Children
    }

    public sealed class AutomationProperty
    {
    }

    public class Condition
    {
    }

    public sealed class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
            Property = property;
            Value = value;
        }

        public AutomationProperty Property { get; }

        public object Value { get; }
    }

    public sealed class AutomationPattern
    {
    }

    public sealed class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new();

        internal ValuePattern(string value)
        {
            Current = new ValuePatternInformation(value);
        }

        public ValuePatternInformation Current { get; }

        public readonly record struct ValuePatternInformation(string Value);
    }

    public class ElementNotAvailableException : Exception
    {
        public ElementNotAvailableException(string message)
            : base(message)
        {
        }
    }

    public sealed class AutomationElement
    {
        private static readonly ConcurrentDictionary<nint, AutomationElement> Windows = new();

        public static readonly AutomationProperty ControlTypeProperty = new();

        public AutomationElement(ControlType controlType, string value = null, params AutomationElement[] children)
        {
            ControlType = controlType;
            Value = value;
            Children = children;
        }

        public ControlType ControlType { get; }

        /// <summary>The element's text, offered through the value pattern; null where it has none.</summary>
        public string Value { get; }

        public AutomationElement[] Children { get; }

        public static void RegisterWindow(nint handle, AutomationElement root) => Windows[handle] = root;

        public static void UnregisterWindow(nint handle) => Windows.TryRemove(handle, out _);

        /// <summary>Registers the windows of a JSON file: { "handle": { "controlType": "Pane", "value": "...", "children": [ ... ] } }.</summary>
        public static void RegisterWindows(string jsonFile)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(jsonFile));
            foreach (var window in document.RootElement.EnumerateObject())
            {
                RegisterWindow(nint.Parse(window.Name), Read(window.Value));
            }

            static AutomationElement Read(JsonElement element) => new(
                ControlType.Parse(element.GetProperty("controlType").GetString()!),
                element.TryGetProperty("value", out var value) ? value.GetString() : null,
                element.TryGetProperty("children", out var children) ? children.EnumerateArray().Select(Read).ToArray() : Array.Empty<AutomationElement>());
        }

        public static AutomationElement FromHandle(nint handle)
            => Windows.TryGetValue(handle, out var root) ? root : throw new ElementNotAvailableException($"No window with handle {handle}.");

        /// <summary>
        /// Looks only at direct children, and only a PropertyCondition on ControlTypeProperty can
        /// match, so any other condition gives null. UI Automation evaluates conditions on any
        /// property and searches descendants when the scope asks for it.
        /// </summary>
        public AutomationElement FindFirst(TreeScope scope, Condition condition)
            => Children.FirstOrDefault(c => condition is PropertyCondition { Property: var property, Value: var value }
                                            && property == ControlTypeProperty && Equals(c.ControlType, value));

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            // Only ValuePattern is offered, and only by an element whose Value is not null. UI
            // Automation elements can also offer other patterns, such as InvokePattern.
            patternObject = pattern == ValuePattern.Pattern && Value != null ? new ValuePattern(Value) : null;
            return patternObject != null;
        }
    }
}
