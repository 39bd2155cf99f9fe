/*
 * DebugLog takes the name of the innermost DebugLogScope on the calling thread and looks it up in
 * a shared table of trace modules. When there is no scope, or no module of that name, the line
 * goes straight to the console. A TraceModule stamps each line with the UTC time, its own name and
 * the event type. It writes the line to each listener whose level mask includes that type. A
 * module must be added with AddTraceModule before scoped calls can reach it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CoreUtil
{
    /// <summary>
    /// Writes log lines to the console and to log files, each output with its own level filter.
    /// </summary>
    public class TraceModule
    {
        public string Name;

        private List<KeyValuePair<TextWriter, SourceLevels>> listeners = new List<KeyValuePair<TextWriter, SourceLevels>>();

        public TraceModule(string _name)
        {
            Name = _name;
        }

        public TraceModule AddDebugConsoleListener(SourceLevels _level)
        {
            listeners.Add(new KeyValuePair<TextWriter, SourceLevels>(Console.Out, _level));
            return this;
        }

        public TraceModule AddDebugLogFileListener(string _path, SourceLevels _level)
        {
            string folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // Append mode keeps earlier lines. ReadWrite and Delete sharing let other processes
            // read or delete the file while it is open.
            var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            // The synchronized writer keeps lines from several threads from mixing, and AutoFlush
            // puts each line on disk as it is written.
            listeners.Add(new KeyValuePair<TextWriter, SourceLevels>(TextWriter.Synchronized(new StreamWriter(stream) { AutoFlush = true }), _level));
            return this;
        }

        public void Write(TraceEventType _eventType, string _message)
        {
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Name + "] " + _eventType + ": " + _message;
            // Example: a listener at SourceLevels.Warning has mask 7, so an Error event (2) is
            // written and an Information event (8) is dropped.
            foreach (var listener in listeners)
            {
                // SourceLevels are masks of the event types they let through
                if (((int)listener.Value & (int)_eventType) != 0)
                {
                    listener.Key.WriteLine(line);
                }
            }
        }
    }

    /// <summary>
    /// Sends the DebugLog calls of this thread to the trace module of the given name until it is
    /// disposed. Scopes nest; the innermost one wins.
    /// </summary>
    public class DebugLogScope : IDisposable
    {
        /// <summary>
        /// ThreadStatic gives each thread its own stack, which starts null. The constructor
        /// therefore creates it on first use per thread, and scopes on one thread never affect
        /// another.
        /// </summary>
        [ThreadStatic]
        private static Stack<string> scopes;

        public DebugLogScope(string _moduleName)
        {
            if (scopes == null)
            {
                scopes = new Stack<string>();
            }
            scopes.Push(_moduleName);
        }

        public static string Current
        {
            get { return (scopes != null && scopes.Count > 0) ? scopes.Peek() : null; }
        }

        public void Dispose()
        {
            // Dispose pops whatever name is on top of this thread's stack. Scopes must therefore
            // be disposed on the thread that made them, in reverse order of creation.
            scopes.Pop();
        }
    }

    public static class ShardEngineDebug
    {
        private static Dictionary<string, TraceModule> traceModules = new Dictionary<string, TraceModule>();

        public static void AddTraceModule(string _name, TraceModule _module)
        {
            lock (traceModules)
            {
                traceModules[_name] = _module;
            }
        }

        public static void DebugLog(TraceEventType _eventType, string _message)
        {
            TraceModule module = null;
            // The scope is read outside the lock because it is thread-local. Only the shared
            // module table needs the lock.
            string scope = DebugLogScope.Current;
            lock (traceModules)
            {
                if (scope != null)
                {
                    traceModules.TryGetValue(scope, out module);
                }
            }

            if (module != null)
            {
                module.Write(_eventType, _message);
            }
            else
            {
                // The fallback line has no module name, because no module was found for the scope.
                Console.WriteLine(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + _eventType + ": " + _message);
            }
        }

        public static void LogException(Exception _exception)
        {
            DebugLog(TraceEventType.Error, _exception.ToString());
        }
    }
}
