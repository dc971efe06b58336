/*
 * Declares a contract through which an object reports whether an update is needed.
 */
namespace MobileSMARTSUpdater {
    public interface IMessagesController {
        bool NeedUpdate { get; }
    }
}
