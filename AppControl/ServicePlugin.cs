using AppControl.Interface;

namespace AppControl
{
    /// <summary>
    /// Handles the requests of one Category; a server calls it once per request.
    /// </summary>
    public abstract class ServicePlugin
    {
        protected ILogger logger;

        protected ServicePlugin()
        {
            logger = DIContainer.GetInstance<ILogger>();
        }

        public abstract CommandResponse ProcessCommandResponse(CommandRequest request);
    }
}
