using System.Collections.Generic;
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

        internal static void DoSetUp()
        {
            DIContainer.RegisterInstance<ILogger>(new ListLogger());
            AppControl.Mac.SetUp.DoSetUp();
        }
    }
}
