/*
 * Base for servers that route requests to plugins keyed by Category in _dictServices. Subclasses
 * start and stop the transport, and the logger is taken from DIContainer.
 */
using System.Collections.Generic;
using AppControl.Interface;

namespace AppControl.Service
{
    /// <summary>
    /// Serves requests through the plugins registered per Category.
    /// </summary>
    public abstract class CommandServiceServer
    {
        protected ILogger logger;

        protected Dictionary<byte, ServicePlugin> _dictServices = new Dictionary<byte, ServicePlugin>();

        protected CommandServiceServer()
        {
            logger = DIContainer.GetInstance<ILogger>();
        }

        public void RegisterServicePlugin(byte category, ServicePlugin plugin)
        {
            // Indexer assignment replaces an earlier plugin for the same category instead of
            // throwing.
            _dictServices[category] = plugin;
        }

        public abstract void StartServer();

        public abstract void StopServer();
    }
}
