/*
 * Base class for a statistics queue: callers enqueue messages from any thread, and a background
 * worker sends them in order, one at a time. The worker peeks the head message, routes it by
 * runtime type to the matching overridable send method, and removes it only when that method
 * returns true. On false, or on an empty queue, it sleeps a second and tries the same head again,
 * so a failing message holds back those behind it. Stop only sets an event the worker checks
 * between messages.
 */
using log4net;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Common.StatisticsMessaging
{
    public abstract class StatisticsMessagingQueue : IStatisticsMessagingQueue
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set by Stop; the worker checks it with a 10 ms timeout on each pass, so it exits after
        /// any send in progress finishes.
        /// </summary>
        private readonly ManualResetEvent shouldQuit = new ManualResetEvent(false);
        /// <summary>
        /// Shared by callers and the worker, and locked on every access; the send itself runs
        /// outside the lock, so enqueuing never waits on the network.
        /// </summary>
        private readonly Queue<IStatisticsMessage> messages = new Queue<IStatisticsMessage>();
        public string Source { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// Each call starts a new worker thread; it is a background thread, so it does not keep the
        /// process alive.
        /// </summary>
        public virtual void Start()
        {
            Thread thread = new Thread(() =>
            {
                log.Info("Statistics messaging queue is started.");

                while (!shouldQuit.WaitOne(10))
                {
                    bool isMessagesPresent = false;

                    lock (messages)
                    {
                        isMessagesPresent = messages.Count > 0;
                    }

                    IStatisticsMessage message = null;
                    if (isMessagesPresent)
                    {

                        lock (messages)
                        {
                            message = messages.Peek();
                        }
                    }

                    // Only the worker removes items, so the head dequeued here is the message just
                    // sent.
                    if (message != null && Dispatch(message))
                    {
                        lock (messages)
                        {
                            messages.Dequeue();
                        }
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                }

                log.Info("Statistics messaging queue has stopped.");
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public virtual void Stop()
        {
            log.Info("Statistics messaging queue is stopping");
            shouldQuit.Set();
        }

        public virtual void Send(IStatisticsMessage message)
        {
            lock (messages)
            {
                messages.Enqueue(message);
            }
        }

        /// <summary>
        /// Null or any other message type matches no case and returns true, so it is dropped
        /// unsent.
        /// </summary>
        public bool Dispatch(IStatisticsMessage message)
        {
            switch (message)
            {

                case ActionMessage m:
                    return SendAction(m);

                case InstallAppMessage m:
                    return SendInstallApp(m);

                case ExceptionMessage m:
                    return SendException(m);

                case FileMessage m:
                    return SendFile(m);

                case SysInfoMessage m:
                    return SendSysInfo(m);

                case ActivityMessage m:
                    return SendActivity(m);
            }
            return true;
        }

        /// <summary>
        /// These defaults report success, so a subclass that does not override a kind drops those
        /// messages.
        /// </summary>
        public virtual bool SendAction(ActionMessage message) { return true; }

        public virtual bool SendInstallApp(InstallAppMessage message) { return true; }

        public virtual bool SendException(ExceptionMessage message) { return true; }

        public virtual bool SendActivity(ActivityMessage message) { return true; }

        public virtual bool SendSysInfo(SysInfoMessage message) { return true; }

        public virtual bool SendFile(FileMessage message) { return true; }
    }
}
