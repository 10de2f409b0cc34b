/*
 * Holds an AutomaticDestination together with a DateTime in one immutable object: both fields are
 * readonly, set once by the constructor and exposed only through getter properties, with no checks
 * on either argument.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination automaticDestination;
        private readonly DateTime timestamp;

        public AutomaticDestination AutomaticDestination { get { return this.automaticDestination; } }
        public DateTime Timestamp { get { return this.timestamp; } }

        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            this.automaticDestination = automaticDestination;
            this.timestamp = timestamp;
        }
    }
}
