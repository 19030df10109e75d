/*
 * Runs a command string within a millisecond timeout and returns an int.
 */
namespace Belrelin.Common
{
    public interface IWinCommandRunner
    {
        int run(string cmd, int timeout_ms);
    }
}
