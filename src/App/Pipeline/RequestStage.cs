/*
 * Enumerates four request stages; Idle, Starting, Stopping and Running alias them by value.
 */
namespace App.Pipeline
{
    internal enum RequestStage
    {
        Received = 0,
        Routed = 1,
        Handled = 2,
        Completed = 3,
        Idle = Received,
        Starting = Routed,
        Stopping = Handled,
        Running = Completed
    }
}
