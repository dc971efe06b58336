/*
 * Delegate types for progress and work-completion events, each passing the sender and an info
 * object.
 */
using Alnotor.Warehouse;

namespace Alnotor.MobileSMARTS
{
    public delegate void ProgressEventHandler(object sender, ProgressInfo e);

    public delegate void WorkCompletedEventHandler(object sender, WorkCompleteInfo e);
}
