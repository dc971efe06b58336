/*
 * Status checks of the data and print servers, run one at a time on a background thread so that a
 * server that does not answer never blocks the window. A request for an address that is still queued
 * is not queued again; the callback gets the request with its Result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.ServerAdmin.ServerTree
{
    /// <summary>
    /// A single instance, created on first use of the type, starts one background worker in its
    /// constructor. AddRequest and the worker share the queue and the set of queued addresses, both
    /// guarded by a lock on _queue. The worker runs each status call outside that lock. When a call
    /// throws, the error is logged and an empty WebServerStatus becomes the Result. The callback
    /// then runs on the worker thread.
    /// </summary>
    public class WebServiceCheckConnectionRequest
    {
        public string Address { get; set; }

        public Func<WebServerStatus> GetStatus { get; set; }

        public Action<WebServiceCheckConnectionRequest> OnDone { get; set; }

        public WebServerStatus Result { get; set; }
    }

    public class WebServiceCheckConnectionHelper
    {
        private static readonly WebServiceCheckConnectionHelper _instance = new WebServiceCheckConnectionHelper();
        private readonly Queue<WebServiceCheckConnectionRequest> _queue = new Queue<WebServiceCheckConnectionRequest>();
        /// <summary>
        /// Holds each address from the moment it is enqueued until its check has finished.
        /// </summary>
        private readonly HashSet<string> _queued = new HashSet<string>();

        private WebServiceCheckConnectionHelper()
        {
            Thread worker = new Thread(Work);
            worker.IsBackground = true;
            worker.Start();
        }

        public static WebServiceCheckConnectionHelper Instance
        {
            get { return _instance; }
        }

        public void AddRequest(string address, Func<WebServerStatus> getStatus, Action<WebServiceCheckConnectionRequest> onDone)
        {
            lock (_queue)
            {
                if (!_queued.Add(address))
                    return;
                _queue.Enqueue(new WebServiceCheckConnectionRequest { Address = address, GetStatus = getStatus, OnDone = onDone });
                Monitor.Pulse(_queue);
            }
        }

        private void Work()
        {
            while (true)
            {
                WebServiceCheckConnectionRequest request;
                lock (_queue)
                {
                    // The loop checks Count again after every wake-up before dequeuing.
                    while (_queue.Count == 0)
                        Monitor.Wait(_queue);
                    request = _queue.Dequeue();
                }
                try
                {
                    // Runs outside the lock, so a slow server does not block AddRequest callers.
                    request.Result = request.GetStatus();
                }
                catch (Exception ex)
                {
                    Log.Write("Не удалось получить состояние сервера " + request.Address, ex);
                    request.Result = new WebServerStatus();
                }
                // The address is freed before OnDone runs, so the callback can queue the same
                // address again.
                lock (_queue)
                    _queued.Remove(request.Address);
                try
                {
                    // An exception from the callback is logged, so one bad callback does not stop
                    // the worker.
                    request.OnDone(request);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
        }
    }
}
