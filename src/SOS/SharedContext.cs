/*
 * Provides logging, window tracking and single-instance support. LogManager writes the lines of
 * all its ILog instances to one file under one lock. WindowManager keeps registered windows in
 * order, so the most recent one can be found. SingleInstance uses a named mutex to tell whether
 * this process is first: the first listens on a named pipe and passes each later process's
 * arguments to the application on the UI thread, while a later process sends its arguments and
 * gets false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;

namespace SOS.SharedContext.Logging
{
    public interface ILog
    {
        void Debug(string message, params object[] args);
        void Info(string message, params object[] args);
        void Warn(string message, params object[] args);
        void Error(string message, params object[] args);
        void Fatal(string message, params object[] args);
        void Error(Exception exception, string message = null);
        void Fatal(Exception exception, string message = null);
    }

    /// <summary>
    /// Writes the lines "time level name message" of every log to one file.
    /// </summary>
    public sealed class LogManager : IDisposable
    {
        /// <summary>
        /// Guards _writer across SetFile, Dispose and Write, which may run on any thread.
        /// </summary>
        private readonly object _lock = new object();
        private TextWriter _writer;

        public void SetFile(string path)
        {
            lock (_lock)
            {
                // Closes any previous file first; Dispose only empties the writer, so SetFile can
                // be called again afterwards.
                Dispose();
                // Appends to an existing file, and AutoFlush writes each line out immediately.
                _writer = new StreamWriter(path, true) { AutoFlush = true };
            }
        }

        public ILog GetLog(Type type)
        {
            return GetLog(type.FullName);
        }

        public ILog GetLog(string name)
        {
            // Each call creates a new Log that holds only a name, so several logs for one name
            // write the same way.
            return new Log(this, name);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_writer != null)
                {
                    _writer.Dispose();
                    _writer = null;
                }
            }
        }

        private void Write(string level, string name, string message)
        {
            lock (_lock)
            {
                // Before SetFile, or after Dispose, lines are dropped.
                if (_writer != null)
                {
                    // Each line holds the local time to milliseconds, the level, the log name and
                    // the message, separated by spaces.
                    _writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}", DateTime.Now, level, name, message);
                }
            }
        }

        private sealed class Log : ILog
        {
            private readonly LogManager _manager;
            private readonly string _name;

            public Log(LogManager manager, string name)
            {
                _manager = manager;
                _name = name;
            }

            public void Debug(string message, params object[] args) { Write("DEBUG", message, args); }
            public void Info(string message, params object[] args) { Write("INFO", message, args); }
            public void Warn(string message, params object[] args) { Write("WARN", message, args); }
            public void Error(string message, params object[] args) { Write("ERROR", message, args); }
            public void Fatal(string message, params object[] args) { Write("FATAL", message, args); }
            public void Error(Exception exception, string message = null) { Write("ERROR", exception, message); }
            public void Fatal(Exception exception, string message = null) { Write("FATAL", exception, message); }

            private void Write(string level, string message, object[] args)
            {
                // With no arguments the message is written as it is, so braces in it need no
                // escaping; with arguments it goes through string.Format.
                _manager.Write(level, _name, args.Length == 0 ? message : string.Format(message, args));
            }

            private void Write(string level, Exception exception, string message)
            {
                // The exception's ToString includes its stack trace and inner exceptions; a given
                // message is placed before it.
                _manager.Write(level, _name, message == null ? exception.ToString() : message + " " + exception);
            }
        }
    }
}

namespace SOS.SharedContext
{
    public interface IWindow
    {
        void SetFocus();
    }

    /// <summary>
    /// The open windows, in the order they were shown.
    /// </summary>
    public sealed class WindowManager
    {
        /// <summary>
        /// Locked on itself, because windows register and unregister from their own event handlers.
        /// </summary>
        private readonly List<IWindow> _windows = new List<IWindow>();

        public void Register(IWindow window)
        {
            lock (_windows)
            {
                _windows.Add(window);
            }
        }

        public void Unregister(IWindow window)
        {
            lock (_windows)
            {
                // Remove takes out only the first match, so a window registered twice stays listed
                // once.
                _windows.Remove(window);
            }
        }

        public bool GetLastWindow(out IWindow window)
        {
            lock (_windows)
            {
                // The last entry is the window that loaded most recently and is still open.
                window = _windows.LastOrDefault();
            }
            return window != null;
        }
    }

    /// <summary>
    /// Single instance: the first process holds a named mutex and listens on a pipe of the same
    /// name; each later process sends its arguments there and gets false.
    /// </summary>
    public static class SingleInstance<T> where T : Application, ISingleInstanceHandler
    {
        /// <summary>
        /// Owned by the first instance until Cleanup releases it.
        /// </summary>
        private static Mutex _mutex;
        private static NamedPipeServerStream _server;
        /// <summary>
        /// Volatile because Cleanup clears it on one thread while the loop may resume after an
        /// await on another.
        /// </summary>
        private static volatile bool _listening;

        public static bool InitializeAsFirstInstance(string key)
        {
            bool created;
            // The mutex is requested as initially owned; created is false when another process
            // already holds the name.
            _mutex = new Mutex(true, key, out created);
            if (!created)
            {
                using (var client = new NamedPipeClientStream(".", key, PipeDirection.Out))
                {
                    // Waits up to five seconds for the first instance's pipe and throws
                    // TimeoutException if none accepts.
                    client.Connect(5000);
                    using (var writer = new StreamWriter(client))
                    {
                        // Skip(1) drops the executable path; the arguments are joined with
                        // newlines, and the listener drops empty entries when it splits them.
                        writer.Write(string.Join("\n", Environment.GetCommandLineArgs().Skip(1)));
                    }
                }
                // Disposed without ReleaseMutex, because this process never owned it.
                _mutex.Dispose();
                _mutex = null;
                return false;
            }
            _listening = true;
            // Listen is async void and returns at its first await, so this call returns while
            // listening goes on.
            Listen(key);
            return true;
        }

        public static void Cleanup()
        {
            // The flag is cleared first, so the exception raised by disposing the waiting pipe is
            // swallowed by the filter in Listen.
            _listening = false;
            if (_server != null)
            {
                _server.Dispose();
            }
            if (_mutex != null)
            {
                // ReleaseMutex must be called on the thread that owns the mutex, so Cleanup must
                // run on the thread that called InitializeAsFirstInstance.
                _mutex.ReleaseMutex();
                _mutex.Dispose();
                _mutex = null;
            }
        }

        private static async void Listen(string key)
        {
            try
            {
                while (_listening)
                {
                    // Only one server instance is allowed, so a second sender waits until the loop
                    // creates the next server.
                    using (_server = new NamedPipeServerStream(key, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await _server.WaitForConnectionAsync();
                        // Reads until the sending process closes its writer, then splits the text
                        // back into the argument list.
                        var parameters = new StreamReader(_server).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        // Queues the handler on the UI thread without waiting, so the loop can go
                        // on to accept the next sender.
                        _ = Application.Current.Dispatcher.BeginInvoke(new Action(() => ((T)Application.Current).HandleSecondInstance(parameters)));
                    }
                }
            }
            catch (Exception) when (!_listening)
            {
                // Cleanup closed the pipe.
            }
        }
    }
}
