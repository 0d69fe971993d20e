/*
 * Holds a process-wide map from pipe name to TCP port, which the TCP adaptors read when they are
 * constructed.
 */
using System;
using System.Collections.Generic;

namespace AppControl.Mac
{
    public static class MacTcpPortDefinition
    {
        private static readonly Dictionary<string, int> pipeNameToTcpPortDict = new Dictionary<string, int>();

        public static int ConvertPipeNameToTcpPort(string pipeName)
        {
            if (pipeNameToTcpPortDict.TryGetValue(pipeName, out int port))
            {
                return port;
            }
            // An unregistered name throws NotImplementedException instead of returning a default
            // port.
            throw new NotImplementedException("Undefined pipeName: " + pipeName);
        }

        public static void AddPipeNameWithTcpPort(string pipeName, int port)
        {
            // Registering the same name twice throws ArgumentException from Dictionary.Add.
            pipeNameToTcpPortDict.Add(pipeName, port);
        }
    }
}
