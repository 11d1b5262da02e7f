/*
 * Declares an empty internal class with no members or behavior.
 */
namespace ObneVia.Core
{
    internal class PrintJobMonitor
    {
    }
}
