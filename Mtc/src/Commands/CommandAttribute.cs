/*
 * Marks a class as a command and carries its info, help text, optional name and display text. It
 * also records whether the message bus and tracker start first and which startup service types to
 * initialise. CommandHelper finds commands by this attribute and reads its Name.
 */
namespace Mtc.Commands
{
    /// <summary>
    /// Inherited = false means a subclass needs its own attribute to be found as a command.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class CommandAttribute : Attribute
    {
        public CommandAttribute(
            string info,
            string help,
            string name = null,
            string displayText = null,
            bool startMessageBus = false,
            bool startTracker = false,
            Type[] initialize = null)
        {
            Info = info;
            Help = help;
            Name = name;
            DisplayText = displayText;
            StartMessageBus = startMessageBus;
            StartTracker = startTracker;
            // A null list becomes an empty array, so StartupServices is never null.
            StartupServices = initialize ?? Type.EmptyTypes;
        }

        public string Info { get; }

        public string Help { get; }

        public string Name { get; }

        public string DisplayText { get; private set; }

        public bool StartMessageBus { get; }

        public bool StartTracker { get; }

        public Type[] StartupServices { get; }

        public bool ShowInMenu { get; set; }

        /// <summary>
        /// This is an alias for DisplayText, so setting it as a named argument replaces the
        /// displayText constructor argument.
        /// </summary>
        public string OutputIfStarted { get => DisplayText; set => DisplayText = value; }

        public bool CanCancel { get; set; }

        public bool UseTemporaryDatabase { get; set; }
    }
}
