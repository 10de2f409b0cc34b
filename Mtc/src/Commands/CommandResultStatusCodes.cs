/*
 * Status codes a command reports: success 0, error 1, cancelled 2.
 */
namespace Mtc.Commands
{
    public enum CommandResultStatusCodes
    {
        Success = 0,
        Error = 1,
        Cancelled = 2
    }

}
