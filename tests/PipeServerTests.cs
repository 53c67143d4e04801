/*
 * These tests drive PipeServer over real named pipes, with Send acting as a one-shot client. One
 * test runs the program as a mono child process and talks to it through stdin and stdout. One
 * checks the names of the threads that raise handlers, and checks that slots are refilled after
 * failures. One captures console output to see that an IOException thrown by a handler is logged.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Xunit;

namespace Ralrinex.Deployment.StartApplication.Tests
{
    public class PipeServerTests
    {
        private static void Send(string pipeName, string line)
        {
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
            {
                client.Connect(10000);
                // A null line connects and disconnects without writing, and the final TryTake in
                // the refill test expects no message from it.
                if (line != null)
                    using (var writer = new StreamWriter(client))
                        writer.WriteLine(line);
            }
        }

        [Fact]
        public void ProgramLogsEachLineAndStopsOnEnter()
        {
            // The assembly path is quoted so mono receives it as one argument even if it contains
            // spaces.
            var start = new ProcessStartInfo("mono", "\"" + typeof(PipeServer).Assembly.Location + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                Send("StartApplication", "hello");
                // This blocks until the child writes a line, so it also waits for the message to
                // be handled.
                Assert.Equal("Message received: hello", process.StandardOutput.ReadLine());
                // Enter lands after the finished slot's replacement has started.
                Thread.Sleep(500);
                process.StandardInput.WriteLine();
                Assert.True(process.WaitForExit(10000));
            }
        }

        [Fact]
        public void EachLineIsRaisedOnAPoolThreadAndSlotsAreRefilled()
        {
            // A fresh GUID keeps this pipe from colliding with other tests or with the program's
            // fixed name.
            var pipeName = "PipeServerTests" + Guid.NewGuid().ToString("N");
            var received = new BlockingCollection<string>();
            using (var server = new PipeServer(pipeName, 3))
            {
                server.MessageReceived += (sender, e) => received.Add(Thread.CurrentThread.Name + ": " + e.Message);
                // A handler that fails ends its connection, and its slot is refilled too.
                server.MessageReceived += (sender, e) => { if (e.Message == "fail") throw new InvalidOperationException(); };
                string message;
                // With 3 slots, three fails in a row would use up every slot, so second and third
                // arriving shows that failed slots are refilled.
                foreach (var line in new[] { "first", null, "fail", "fail", "fail", "second", "third" })
                {
                    Send(pipeName, line);
                    if (line == null) continue;
                    Assert.True(received.TryTake(out message, 10000));
                    Assert.Matches("^PipeServer @index [0-2]: " + line + "$", message);
                    // Under Mono a line sent while every slot is between its release and its refill
                    // is lost, so the next line waits until the failed slot is refilled.
                    if (line == "fail") Thread.Sleep(500);
                }
                Assert.False(received.TryTake(out message, 500));
            }
        }

        [Fact]
        public void AnIOExceptionWhileReadingIsLogged()
        {
            var pipeName = "PipeServerTests" + Guid.NewGuid().ToString("N");
            var output = new StringWriter();
            var console = Console.Out;
            // Redirecting Console.Out captures what the server logs.
            Console.SetOut(output);
            try
            {
                using (var server = new PipeServer(pipeName, 3))
                {
                    server.MessageReceived += (sender, e) => { throw new IOException("read failed"); };
                    Send(pipeName, "line");
                    // The log is polled for up to 10 seconds because the handler's failure is
                    // reported on another thread.
                    Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains("Exception: System.IO.IOException: read failed"), 10000));
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
