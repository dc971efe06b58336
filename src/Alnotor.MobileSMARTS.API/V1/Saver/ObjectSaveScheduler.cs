/*
 * Delays and batches saves of entities. Each entity, matched by the provider's id, gets one entry
 * in a shared list. The provider applies changes at once, but the final commit waits. A one-shot
 * timer scans the list, takes out entries older than the provider's timeout, and commits and
 * closes them outside the locks. Update, Remove and BeginUpdate open or mark an entry, Commit
 * clears its changed flag, and EndUpdate closes it early. The list is guarded by _docLock, and
 * arming and scanning serialize on the timer object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alnotor.Warehouse;
using System.Threading;

namespace Alnotor.MobileSMARTS.API.V1.Saver
{
    public class ObjectSaveScheduler<T, E>
    {
        private object _docLock = new object();
        private List<ObjectSaverInfo<T>> _docs = new List<ObjectSaverInfo<T>>();

        /// <summary>
        /// Set only during a scan. It is volatile because EnsureUncaptureTimerAlive reads it from
        /// request threads without the timer lock.
        /// </summary>
        volatile bool inProcess;

        System.Threading.Timer _timer;

        private bool _timerStarted;

        /// <summary>
        /// Provider timeout in milliseconds, read each time the timer is armed from stopped. It is
        /// both the first delay and the age an entry must exceed before it is saved.
        /// </summary>
        private int timeOut;

        IObjectSaverSchedulerProvider<T, E> _provider;

        DateTime _lastStartTime;


        public ObjectSaveScheduler(IObjectSaverSchedulerProvider<T, E> provider)
        {
            _provider = provider;
            // Created with no due time, so nothing fires until StartTimer arms it.
            _timer = new Timer(ProcessDocuments);
        }

        ~ObjectSaveScheduler()
        {
            _timer.Dispose();
            _timer = null;
        }

        public bool TimerStarted
        {
            get
            {
                lock (_docLock)
                    return _timerStarted;
            }
        }


        /// <summary>
        /// Arms the timer only when it is not running. Period Timeout.Infinite makes it fire once, so each
        /// ProcessDocuments pass must rearm it through RestartTimer.
        /// </summary>
        private void StartTimer()
        {
            if (_timer == null)
                return;

            lock (_timer)
            {
                if (_timerStarted == false)
                {
                    timeOut = GetTimeOut();
                    _timer.Change(timeOut, Timeout.Infinite);
                    _timerStarted = true;
                    _lastStartTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Sets the next tick from the shortest remaining wait, padded by 500 ms. With a 10000 ms
        /// timeout and an entry changed 7000 ms ago, time is 3000 and the timer fires in 3500 ms.
        /// int.MinValue means nothing was waiting: with the list empty the timer stops and is
        /// marked not started, otherwise it fires after 500 ms. A failed rearm clears _timerStarted
        /// so a later AddScheduledDoc starts it again.
        /// </summary>
        private void RestartTimer(int time)
        {
            if (_timer == null)
                return;

            lock (_docLock)
            {
                try
                {
                    if (time == int.MinValue && _docs.Count == 0)
                    {
                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                        _timerStarted = false;
                    }
                    else
                        if (time >= 500)
                        {
                            _timer.Change(time + 500, Timeout.Infinite);
                        }
                        else
                            if (time < 500)
                            {
                                _timer.Change(500, Timeout.Infinite);
                            }
                }
                catch (Exception)
                {
                    _timerStarted = false;
                }
            }
        }

        private int GetTimeOut()
        {
            return _provider.GetTimeOut();
        }

        /// <summary>
        /// Watchdog run by the public calls. When the timer counts as started, no scan is running
        /// and more than timeOut * 2 milliseconds have passed since _lastStartTime, it rearms the timer
        /// for 500 ms. The inner check re-reads the flags under the timer lock. Errors are logged
        /// and swallowed so the caller's work goes on.
        /// </summary>
        private void EnsureUncaptureTimerAlive()
        {
            try
            {
                if (_timer == null)
                    return;

                if (_timerStarted == true && inProcess == false &&
                    (DateTime.Now - _lastStartTime).TotalMilliseconds > (timeOut * 2) || (_timerStarted == false && _docs.Count > 0))
                {
                    lock (_timer)
                    {
                        if (_timer != null && _timerStarted == true && inProcess == false)
                        {
                            _lastStartTime = DateTime.Now;
                            _timer.Change(500, Timeout.Infinite);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Write("ObjectSaveScheduler - ошибка проверки перезапуска таймера", exc);
            }

        }

        public void Commit(T entity)
        {
            if (entity == null)
                return;

            _provider.Commit(entity);
            this.UpdateChanged(entity, true);
        }

        /// <summary>
        /// Applies the change set through the provider at once. It then marks the entity's entry
        /// changed, or opens a new entry with overwrite false, leaving the save to the timer.
        /// </summary>
        public void Update(T entity, E collect)
        {
            if (entity == null)
                return;

            _provider.Update(entity, collect);

            if (!UpdateChanged(entity, commited: false))
                AddScheduledDoc(entity, false);
        }

        public void Remove(T entity, E collect)
        {
            if (entity == null)
                return;

            _provider.Remove(entity, collect);

            if (!UpdateChanged(entity, commited: false))
                AddScheduledDoc(entity, false);
        }

        /// <summary>
        /// When an entry with the same provider id exists, sets Changed to the opposite of commited
        /// and returns true. Otherwise it adds nothing and returns false. Two objects with one id
        /// share an entry.
        /// </summary>
        bool UpdateChanged(T entity, bool commited)
        {
            EnsureUncaptureTimerAlive();
            lock (_docLock)
            {
                ObjectSaverInfo<T> info = _docs.FirstOrDefault(t => _provider.GetId(t.InnerObject) == _provider.GetId(entity));
                if (info != null)
                {
                    info.Changed = !commited;
                    return true;
                }
            }
            return false;
        }

        public Boolean HasScheduler(T entity)
        {
            EnsureUncaptureTimerAlive();
            lock (_docLock)
            {
                ObjectSaverInfo<T> info = _docs.FirstOrDefault(t => _provider.GetId(t.InnerObject) == _provider.GetId(entity));
                if (info == null)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// For an existing entry this only marks it changed, so overwrite reaches the provider only
        /// when a new entry is opened.
        /// </summary>
        public void BeginUpdate(T entity, bool overwrite = false)
        {
            EnsureUncaptureTimerAlive();
            if (entity == null)
                return;

            if (!UpdateChanged(entity, commited: false))
                AddScheduledDoc(entity, overwrite);
        }

        /// <summary>
        /// Re-checks under the lock, since another thread may have added the id after UpdateChanged
        /// looked. An existing entry is swapped for one holding the new object without a second
        /// provider BeginUpdate; only a new id starts a provider session.
        /// </summary>
        void AddScheduledDoc(T document, bool overwrite)
        {
            var id = _provider.GetId(document);
            lock (_docLock)
            {
                var info = _docs.FirstOrDefault(t => _provider.GetId(t.InnerObject) == id);
                if (info != null)
                {
                    _docs.Remove(info);
                    _docs.Add(new ObjectSaverInfo<T>
                    {
                        InnerObject = document
                    });
                }
                else
                {
                    _docs.Add(new ObjectSaverInfo<T>
                    {
                        InnerObject = document
                    });
                    _provider.BeginUpdate(document, overwrite);
                }
            }
            if (_timerStarted == false)
            {
                StartTimer();
            }
        }

        /// <summary>
        /// Closes the entry ahead of the timer. A changed entry is committed and its provider
        /// session ended outside _docLock. An unchanged entry, or an entity with no entry, has the
        /// provider's EndUpdate called directly.
        /// </summary>
        public void EndUpdate(T entity, bool overwrite = false)
        {
            if (entity == null)
                return;


            Object doc = null;
            lock (_docLock)
            {
                var info = _docs.FirstOrDefault(t => _provider.GetId(t.InnerObject) == _provider.GetId(entity));
                if (info != null)
                {
                    if (info.Changed)
                        doc = info.InnerObject;
                    else
                        _provider.EndUpdate(info.InnerObject, overwrite);
                    _docs.Remove(info);
                }
                else
                    _provider.EndUpdate(entity, overwrite);
            }

            if (doc != null)
            {
                Commit((T)doc);
                _provider.EndUpdate((T)doc, overwrite);
            }

        }

        /// <summary>
        /// Timer callback: stops the timer, moves entries older than timeOut into readyToSave, and
        /// tracks the smallest remaining wait for RestartTimer. The finally block clears inProcess
        /// and rearms the timer even if the scan throws.
        /// </summary>
        private void ProcessDocuments(object state)
        {
            if (_timer == null)
                return;

            List<ObjectSaverInfo<T>> readyToSave = new List<ObjectSaverInfo<T>>();
            lock (_timer)
            {
                inProcess = true;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                int minBoundTime = int.MinValue;
                try
                {
                    int i = 0;
                    DateTime now = DateTime.Now;
                    while (i < _docs.Count)
                    {
                        ObjectSaverInfo<T> info = null;
                        // A failure on one entry is swallowed so the rest of the list is still
                        // scanned.
                        try
                        {
                            lock (_docLock)
                                info = _docs[i];
                            if (info == null)
                                continue;

                            var elapsedSpan = now - info.ChangeTime;

                            if (elapsedSpan.TotalMilliseconds > timeOut)
                            {
                                lock (_docLock)
                                    _docs.Remove(info);
                                readyToSave.Add(info);
                                i--; // the next entry has moved into slot i; the finally i++ brings the scan back to it
                            }
                            else
                            {
                                var remaining = timeOut - elapsedSpan.TotalMilliseconds;
                                if (minBoundTime == int.MinValue || remaining < minBoundTime)
                                    minBoundTime = (int)remaining;
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            i++;
                        }
                    }
                }
                finally
                {
                    _lastStartTime = DateTime.Now;
                    inProcess = false;
                    RestartTimer(minBoundTime);
                }
            }

            // Saves run after both locks are released, so slow commits do not block callers.
            // Entries already committed are only closed, always with overwrite false.
            foreach (var info in readyToSave)
            {
                if (info.Changed)
                    Commit(info.InnerObject);
                _provider.EndUpdate(info.InnerObject, false);
            }
        }
    }
}
