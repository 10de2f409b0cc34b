/*
 * Three modes for starting a stopwatch: Stopwatch, Timer and Pomodoro.
 */
namespace Mtc.Commands.StartStopwatch
{
    internal enum StartStopwatchMode
    {
        Stopwatch,
        Timer,
        Pomodoro
    }
}
