/*
 * Declares the callbacks for saving objects of type T with collections of type E: timeout, id,
 * update bracketing with an overwrite flag, update, remove and commit.
 */
namespace Alnotor.MobileSMARTS.API.V1.Saver
{
    public interface IObjectSaverSchedulerProvider<in T, E>
    {
        int GetTimeOut();

        string GetId(T obj);

        void BeginUpdate(T obj, bool overwrite);
        void EndUpdate(T obj, bool overwrite);

        void Update(T obj, E collection);

        void Remove(T obj, E collection);

        void Commit(T obj);
    }

}
