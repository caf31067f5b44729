/*
 * Polls for a device in the background: Execute runs on one worker thread, calls the subclass's
 * IsProcessFinished at most once every 5 seconds and reports each result to the handler given to
 * the constructor, until the subclass says it is finished. Start, Stop and WaitFor act on that one
 * thread, which clears its own reference when it ends. Exchange and Hardware are static, so all
 * finders share the pair last passed to any constructor.
 */
using System;
using System.Linq;
using System.Threading;

namespace Instrument
{
    public class FinderEventArgs : EventArgs
    {
        public readonly bool Found;

        public FinderEventArgs(bool found)
        {
            Found = found;
        }
    }

    public abstract class ADeviceFinder
    {
        public delegate void FinderEventHandler(object sender, FinderEventArgs e);

        /// <summary>
        /// Raised on the worker thread with a null sender.
        /// </summary>
        private event FinderEventHandler EventFound;

        private Thread _thrFinderThread;

        protected static ExchangeLibrary.ExchangeChannel Exchange;
        protected static Pm1406Library.Pm1406Lib Hardware;

        protected abstract bool IsProcessFinished(out bool bResult);

        protected ADeviceFinder(FinderEventHandler found, ExchangeLibrary.ExchangeChannel exchange, Pm1406Library.Pm1406Lib hardware)
        {
            ADeviceFinder.Exchange = exchange;
            ADeviceFinder.Hardware = hardware;
            EventFound += found;
        }

        private DateTime _lastTime;

        public void Start(bool bInit)
        {
            if (bInit)
            {
                // The default DateTime makes the first poll run at once; with bInit false the 5
                // second gap still counts from the last poll, so a restart 2 s after one waits
                // about 3 s more.
                _lastTime = new DateTime();
            }

            // A thread that is still alive is reused, so calling Start twice never runs two
            // pollers for one instance. The field is read once, as the worker clears it at its end.
            Thread thread = _thrFinderThread;
            if ((thread == null) || !thread.IsAlive)
            {
                _thrFinderThread = new Thread(Execute)
                                       {
                                           Name = ToString()
                                       };
                _thrFinderThread.Start();
            }
        }

        public void Stop()
        {
            Thread thread = _thrFinderThread;
            if ((thread != null) && thread.IsAlive)
            {
                thread.Abort();
            }
        }

        public void WaitFor()
        {
            Thread thread = _thrFinderThread;
            if ((thread == null) || !thread.IsAlive)
                return;

            thread.Join();
        }

        private void Execute()
        {
            try
            {
                bool bResult;
                bool bFinished;
                do
                {
                    while ((_lastTime + TimeSpan.FromMilliseconds(5000.0)) > DateTime.Now)
                    {
                        Thread.Sleep(500);
                    }

                    _lastTime = DateTime.Now;
                    bFinished = IsProcessFinished(out bResult);
                    EventFound(null, new FinderEventArgs(bResult));
                } while (!bFinished);
            }
            catch (ThreadAbortException)
            {
            }
            catch
            {
                // Any other failure, such as an exception from IsProcessFinished, is reported as
                // not found and ends the loop; an abort from Stop reports nothing.
                EventFound(null, new FinderEventArgs(false));
            }
            // Cleared only while it is still this thread, so a newer thread's reference stays.
            Interlocked.CompareExchange(ref _thrFinderThread, null, Thread.CurrentThread);
        }
    }
}
