/*
 * Small support parts: the analog change delegate, a producer/consumer queue on its own thread,
 * a repeating poller, a console logger, a flag-file watcher and file helpers for folders under
 * the User folder beside the program.
 */
namespace SOLNOTEC.Support
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public delegate void SOLNOTECAnalogChanged(ushort value);

    /// <summary>
    /// The consumer thread starts in the constructor and is a background thread, so it does not
    /// keep the process alive; all waits and wake-ups share the lock on items.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        public Action<T> onDequeued;
        private readonly Queue<T> items = new Queue<T>();
        private readonly int capacity;
        private bool disposed;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.capacity = capacity;
            new Thread(run) { Name = name, Priority = priority, IsBackground = true }.Start();
        }

        /// <summary>Waits while the queue is full.</summary>
        public void Enqueue(T item)
        {
            // The producer is blocked while the queue holds capacity items, until the consumer
            // takes one or the queue is disposed; with a capacity of 0 only disposal ends the
            // wait.
            lock (items)
            {
                while (items.Count >= capacity && !disposed) Monitor.Wait(items);
                items.Enqueue(item);
                // PulseAll rather than Pulse, because producers and the consumer wait on the same
                // object and a single wake-up could reach the wrong one.
                Monitor.PulseAll(items);
            }
        }

        public bool TryEnqueue(T item)
        {
            lock (items)
            {
                // Returns false instead of waiting when the queue is full.
                if (items.Count >= capacity) return false;
                items.Enqueue(item);
                Monitor.PulseAll(items);
                return true;
            }
        }

        public void Clear()
        {
            lock (items) { items.Clear(); Monitor.PulseAll(items); }
        }

        public void Dispose()
        {
            // Queued items are dropped and every waiter is woken; the consumer then returns
            // without handling them.
            lock (items) { disposed = true; items.Clear(); Monitor.PulseAll(items); }
        }

        private void run()
        {
            while (true)
            {
                T item;
                lock (items)
                {
                    while (items.Count == 0 && !disposed) Monitor.Wait(items);
                    if (disposed) return;
                    item = items.Dequeue();
                    // Wakes producers that are waiting for room.
                    Monitor.PulseAll(items);
                }
                // The handler runs outside the lock so producers can enqueue meanwhile; its
                // exceptions are dropped so the consumer thread keeps running.
                try { onDequeued?.Invoke(item); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>Calls onTimedout every given number of seconds until disposed.</summary>
    public class SOLNOTECPolling : IDisposable
    {
        public bool lowPriority;
        public Action<string, Exception> onException;
        public Action onTimedout;
        private Timer timer;

        public void Start(int seconds)
        {
            timer?.Dispose();
            // The first call comes after the given seconds, then again every given seconds:
            // Start(1) gives 1000 ms each time. A new Start replaces the running timer, and with 0
            // the timer fires once, straight away.
            timer = new Timer(_ => tick(), null, seconds * 1000, seconds * 1000);
        }

        private void tick()
        {
            // Exceptions go to onException instead of out of the timer thread.
            try { onTimedout?.Invoke(); }
            catch (Exception e) { onException?.Invoke("SOLNOTECPolling", e); }
        }

        public void Dispose() => timer?.Dispose();
    }

    /// <summary>Passes lines to displayMessage while started; writes nothing when stopped.</summary>
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;
        /// <summary>
        /// Volatile so that a Start or Stop on another thread is seen by Log.
        /// </summary>
        private volatile bool started;

        public void Start() => started = true;
        public void Stop() => started = false;

        public void Log(string message)
        {
            if (started) displayMessage?.Invoke(message);
        }
    }

    /// <summary>Watches whether a flag file exists, checking once a second.</summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<string, Exception> onException;
        public Action<bool> onChanged;
        private readonly string folder;
        private readonly string name;
        private volatile bool set;
        private SOLNOTECPolling polling;

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.name = name;
        }

        public bool isSet => set;

        public void Start()
        {
            // Checked straight away, so an existing file raises onChanged(true) at Start, while a
            // missing one raises nothing because set starts false.
            check();
            polling = new SOLNOTECPolling { onException = onException, onTimedout = check };
            polling.Start(1);
        }

        private void check()
        {
            var now = SOLNOTECFile.Exists(folder, name);
            // Only a change between checks raises onChanged.
            if (now == set) return;
            set = now;
            onChanged?.Invoke(now);
        }

        public void Dispose() => polling?.Dispose();
    }

    /// <summary>Files in folders under the User folder beside the program.</summary>
    public static class SOLNOTECFile
    {
        /// <summary>
        /// Paths lie under User in the program's base folder; with no name the folder itself is
        /// given. List with an empty ext, as flag files use, matches every file and strips nothing.
        /// </summary>
        private static string path(string folder, string name = "") =>
            Path.Combine(AppContext.BaseDirectory, "User", folder, name);

        /// <summary>
        /// CreateDirectory makes any missing parent folders and does nothing when the folder
        /// exists.
        /// </summary>
        public static void EnsureDirectory(string folder) => Directory.CreateDirectory(path(folder));

        /// <summary>Names of the files that end with ext, without it.</summary>
        public static IEnumerable<string> List(string folder, string ext) =>
            !Directory.Exists(path(folder)) ? Enumerable.Empty<string>() :
            Directory.GetFiles(path(folder)).Select(Path.GetFileName)
                .Where(n => n.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                .Select(n => n.Substring(0, n.Length - ext.Length)).OrderBy(n => n).ToList();

        public static bool Exists(string folder, string name) => File.Exists(path(folder, name));

        public static void Delete(string folder, string name) => File.Delete(path(folder, name));

        /// <summary>Writes a temporary file beside the target, then moves it into place.</summary>
        public static void WriteAtomic(string folder, string name, string text)
        {
            EnsureDirectory(folder);
            // The temporary file goes to the system temp folder under a unique name; Move with
            // overwrite replaces an existing target.
            var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            File.WriteAllText(temp, text);
            File.Move(temp, path(folder, name), true);
        }
    }
}
