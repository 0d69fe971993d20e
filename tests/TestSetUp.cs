using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AppControl;
using AppControl.Interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Registrations shared by the tests; DIContainer and the port table are process-wide.
    /// </summary>
    internal static class TestSetUp
    {
        internal const string TestPipeName = "TestPipe";

        internal class ListLogger : ILogger
        {
            internal readonly List<string> Lines = new List<string>();

            internal bool Has(string line)
            {
                lock (Lines)
                {
                    return Lines.Contains(line);
                }
            }

            public void OutputLog(string log, string callerName = "")
            {
                lock (Lines)
                {
                    Lines.Add(log);
                }
            }
        }

        static TestSetUp()
        {
            AppControl.Mac.MacTcpPortDefinition.AddPipeNameWithTcpPort(TestPipeName, 54990);
        }

        /// <summary>
        /// Runs an agent's SetUp; its pipe ports may already be in the port table.
        /// </summary>
        internal static ListLogger Agent(Action doSetUp)
        {
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N")));
            try
            {
                doSetUp();
            }
            catch (ArgumentException)
            {
            }
            var logger = new ListLogger();
            DIContainer.RegisterInstance<ILogger>(logger);
            return logger;
        }

        internal static void WaitFor(Func<bool> condition, int timeoutMS = 10000)
        {
            for (int waited = 0; !condition() && waited < timeoutMS; waited += 50)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        internal static void DoSetUp()
        {
            DIContainer.RegisterInstance<ILogger>(new ListLogger());
            AppControl.Mac.SetUp.DoSetUp();
        }
    }
}
