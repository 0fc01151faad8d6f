// Stand-in for the Xamarin.Mac ObjCRuntime namespace: the managed-exception event, plus this
// stand-in's own runtime machinery (the callback wrapper and the main thread's work queue).
namespace ObjCRuntime
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;

    public enum MarshalManagedExceptionMode
    {
        ThrowObjectiveCException
    }

    public class MarshalManagedExceptionEventArgs
    {
        public Exception Exception { get; internal set; }

        public MarshalManagedExceptionMode ExceptionMode { get; set; }
    }

    public delegate void MarshalManagedExceptionHandler(Object sender, MarshalManagedExceptionEventArgs args);

    public static class Runtime
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private static Thread mainThread;

        /// <summary>Raised when an exception escapes a call from the host into program code.</summary>
        public static event MarshalManagedExceptionHandler MarshalManagedException;

        /// <summary>
        /// Every call the host makes into program code goes through here: an escaping exception
        /// raises MarshalManagedException and ends the process with exit code 1.
        /// </summary>
        internal static void Callback(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                try
                {
                    MarshalManagedException?.Invoke(null, new MarshalManagedExceptionEventArgs
                    {
                        Exception = e,
                        ExceptionMode = MarshalManagedExceptionMode.ThrowObjectiveCException
                    });
                }
                finally
                {
                    Environment.Exit(1);
                }
            }
        }

        internal static void MakeMainThread()
        {
            mainThread = Thread.CurrentThread;
        }

        /// <summary>
        /// Without a main thread the calling thread stands in for it. With wait, work already on
        /// the main thread runs at once; otherwise it is queued (and waited for when wait is set).
        /// </summary>
        internal static void RunOnMainThread(Action action, Boolean wait)
        {
            if (mainThread == null || (wait && Thread.CurrentThread == mainThread))
            {
                action();
            }
            else if (!wait)
            {
                queue.Add(action);
            }
            else
            {
                using (var done = new ManualResetEventSlim())
                {
                    queue.Add(() => { action(); done.Set(); });
                    done.Wait();
                }
            }
        }

        /// <summary>Runs the queued work on the calling (main) thread, forever.</summary>
        internal static void RunLoop()
        {
            foreach (var action in queue.GetConsumingEnumerable())
            {
                Callback(action);
            }
        }
    }
}
