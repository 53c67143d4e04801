/*
 * Serves a named pipe with a fixed pool of threads, each hosting one server instance of that pipe.
 * The pipe types are reached through reflection on System.Core. Each thread waits for one client,
 * reads one line, raises MessageReceived with it on that pool thread, and then starts a
 * replacement thread in its own slot. The threadPool array, guarded by _poolLock, is shared by the
 * constructor, the replacement path and Dispose. Once Dispose sets it to null, no new threads
 * start.
 */
using System;
using System.Threading;
using System.Reflection;
using System.IO;

namespace Ralrinex.Deployment.StartApplication
{
    public class PipeServer : IDisposable
    {
        /// <summary>
        /// Slot i holds the thread currently serving index i; it is null after Dispose.
        /// </summary>
        private Thread[] threadPool;
        /// <summary>
        /// Sets the thread count and is also passed as the pipe's maximum instance count, so every
        /// thread can hold an instance of the same name.
        /// </summary>
        private uint _poolSize;
        private string _pipeName;
        private readonly object _poolLock = new object();


        /// <summary>
        /// Threads start here, so a line from a client that connects before MessageReceived is
        /// subscribed is raised to no handler and lost.
        /// </summary>
        public PipeServer(string pipeName, uint poolSize)
        {
            _pipeName = pipeName;
            _poolSize = poolSize;
            threadPool = new Thread[_poolSize];

            for (int i = 0; i < poolSize; i++)
                AddNewThreadToPool(i);
        }

        private void AddNewThreadToPool(int i)
        {
            var thread = new Thread(() => StartPipeServer(i));
            // Dispose holds the lock while it aborts the pool, so a replacement either is in the
            // array when Dispose reads it or is not started at all.
            lock (_poolLock)
            {
                if (threadPool == null) return;
                threadPool[i] = thread;
                thread.Name = "PipeServer @index " + i;
                thread.SetApartmentState(ApartmentState.MTA);
                thread.Start();
            }
        }

        private void StartPipeServer(int i)
        {
            Stream pipeServer = null;
            try
            {
                // The pipe types are found by name and built with Activator, so a type or field
                // name that does not resolve fails only at run time, inside the catch below.
                Assembly systemCore = Assembly.Load("System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                if (systemCore == null) systemCore = Assembly.Load("System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                var namedPipeServerStreamType = systemCore.GetType("System.IO.Pipes.NamedPipeServerStream");
                var pipeDirectionType = systemCore.GetType("System.IO.Pipes.PipeDirection");
                var pipeTransmissionModeType = systemCore.GetType("System.IO.Pipes.PipeTransmissionMode");
                var pipeOptionsType = systemCore.GetType("System.IO.Pipes.PipeOptions");
                // Arguments are name, InOut, maximum instances (poolSize), Byte mode on Unix and
                // Message mode elsewhere, and Asynchronous options.
                pipeServer = (Stream)Activator.CreateInstance(namedPipeServerStreamType, _pipeName, pipeDirectionType.GetField("InOut").GetValue(null),
                        (int)_poolSize, pipeTransmissionModeType.GetField(Environment.OSVersion.Platform == PlatformID.Unix ? "Byte" : "Message").GetValue(null), pipeOptionsType.GetField("Asynchronous").GetValue(null));

                // The callback only signals this event, so the thread blocks here with no timeout
                // until a client connects.
                var waitSignal = new ManualResetEvent(false);
                var result = namedPipeServerStreamType.InvokeMember("BeginWaitForConnection",
                                          BindingFlags.InvokeMethod,
                                          null, pipeServer, new object[] { new AsyncCallback(asyncResult => 
                                                                                             {
                                                                                                 waitSignal.Set();
                                                                                             }), null });
                waitSignal.WaitOne();
                waitSignal.Close();

                // The callback has already fired, so the handle is normally set.
                // EndWaitForConnection completes the connection and rethrows any error from the
                // wait into the outer catch.
                if (((IAsyncResult)result).AsyncWaitHandle.WaitOne(10000))
                    namedPipeServerStreamType.InvokeMember("EndWaitForConnection",
                        BindingFlags.InvokeMethod,
                        null, pipeServer, new object[] { result });

                try
                {
                    // Only the first line is read and the rest is dropped. Disposing the reader
                    // closes the pipe stream too. A client that closes without sending a line
                    // raises no event.
                    using (var sr = new StreamReader(pipeServer))
                    {
                        string line = sr.ReadLine();
                        if (line != null) RaiseMessageReceived(line);
                    }
                }
                catch (IOException e)
                {
                    // After an I/O error is logged, execution still reaches the finally and the
                    // replacement below.
                    StartApplication.Log("Exception: {0}", e.ToString());
                }
            }
            catch (Exception e)
            {
                // The abort from Dispose, also when reflection wraps it, is no failure.
                if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) == 0)
                    StartApplication.Log("Exception: {0}", e.ToString());
            }
            finally
            {
                if (pipeServer != null) pipeServer.Dispose();
            }

            // The replacement thread takes slot i, also after a failed connection, and this thread
            // then ends. An instance that could not be created is not retried, as it would fail again.
            if (pipeServer != null) AddNewThreadToPool(i);
        }

        public void Dispose()
        {
            lock (_poolLock)
            {
                // If the first Abort throws, it is tried once more, but only while the thread is
                // still alive.
                foreach (var thread in threadPool)
                {
                    try
                    {
                        thread.Abort();
                    }
                    catch (Exception)
                    {
                        if (thread.IsAlive) thread.Abort();
                    }
                }
                // Once this is null, AddNewThreadToPool returns without starting a thread, so a
                // pool thread that is still finishing does not refill its slot.
                threadPool = null;
            }
        }

        #region event MessageReceived

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        private void RaiseMessageReceived(string message)
        {
            // Copying the delegate first means a handler removed after the null check is still
            // called safely rather than causing a null call.
            var handler = MessageReceived;
            if (handler != null) handler(this, new MessageReceivedEventArgs(message));
        }

        #endregion

    }

    /// <summary>
    /// Message holds one line from a client, without its line terminator, which ReadLine strips.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        private string _message;
        public MessageReceivedEventArgs(string message)
        {
            _message = message;
        }
        public string Message { get { return _message; } private set { _message = value; } }
    }
}
