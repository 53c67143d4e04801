/*
 * Listens on the StartApplication pipe and prints each received message until a line arrives on
 * standard input.
 */
using System;

namespace Ralrinex.Deployment.StartApplication
{
    public class StartApplication
    {
        public static void Log(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        static void Main()
        {
            using (var server = new PipeServer("StartApplication", 4))
            {
                server.MessageReceived += (sender, e) => Log("Message received: {0}", e.Message);
                // Once this read returns, the using block disposes the server.
                Console.ReadLine();
            }
        }
    }
}
