/*
 * Holds the setup the tests share: a static constructor maps the test pipe to TCP port 54990,
 * DoSetUp and Agent register a recording logger around the platform or agent SetUp, and Program,
 * AssertSecondInstanceExits and WaitFor start built programs and poll for conditions. Since that
 * state is shared, the assembly attribute runs tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
            /// <summary>
            /// Filled from whatever threads log, so each access locks the list itself.
            /// </summary>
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

        /// <summary>
        /// Runs once per process, before the first use of TestSetUp, so the mapping is added only
        /// once.
        /// </summary>
        static TestSetUp()
        {
            AppControl.Mac.MacTcpPortDefinition.AddPipeNameWithTcpPort(TestPipeName, 54990);
        }

        /// <summary>
        /// Runs an agent's SetUp; its pipe ports may already be in the port table.
        /// </summary>
        internal static ListLogger Agent(Action doSetUp)
        {
            // A fresh HOME per call gives each run an empty home folder.
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N")));
            try
            {
                doSetUp();
            }
            catch (ArgumentException)
            {
            }
            // Registered after SetUp, so the returned logger is the last ILogger instance given to
            // the container.
            var logger = new ListLogger();
            DIContainer.RegisterInstance<ILogger>(logger);
            return logger;
        }

        /// <summary>
        /// dotnet running a program of this repository, built like the tests, with its own HOME.
        /// </summary>
        internal static ProcessStartInfo Program(string folder, string dll, string arguments = "")
        {
            // AppContext.BaseDirectory is the test project's bin/<configuration>/net10.0, so four
            // levels up is the repository root; the parent folder's name, such as Debug, supplies
            // the same configuration for the program's path.
            var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..", folder, "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", dll));
            var start = new ProcessStartInfo("dotnet", "\"" + path + "\" " + arguments);
            start.Environment["HOME"] = Path.Combine(Path.GetTempPath(), "home-" + Guid.NewGuid().ToString("N"));
            return start;
        }

        /// <summary>
        /// Once the first start is ready, a second start exits at once and the first keeps running.
        /// </summary>
        internal static void AssertSecondInstanceExits(ProcessStartInfo start, Func<Process, bool> ready)
        {
            using (var first = Process.Start(start))
            {
                try
                {
                    WaitFor(() => ready(first));
                    using (var second = Process.Start(start))
                    {
                        // A second start still running after 10 s is killed before the assert, so
                        // no process is left behind.
                        var exited = second.WaitForExit(10000);
                        if (!exited)
                        {
                            second.Kill();
                        }
                        Assert.True(exited);
                    }
                    Assert.False(first.HasExited);
                }
                finally
                {
                    first.Kill();
                }
            }
        }

        internal static void WaitFor(Func<bool> condition, int timeoutMS = 10000)
        {
            // Polls every 50 ms, so the default 10000 ms allows up to 200 sleeps, then checks once
            // more so a condition met during the last sleep still passes.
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
