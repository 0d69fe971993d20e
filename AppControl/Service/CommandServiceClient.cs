/*
 * Base for clients bound to one Category byte and code page. Subclasses implement how a request of
 * a given command kind is sent, either with a typed reply or with status only. The logger comes
 * from DIContainer at construction.
 */
using AppControl.Interface;

namespace AppControl.Service
{
    /// <summary>
    /// Sends typed requests of one Category and returns typed replies.
    /// </summary>
    public abstract class CommandServiceClient
    {
        protected ILogger logger;

        public byte CommandCategory { get; }

        public CodePage CodePage { get; }

        protected CommandServiceClient(byte commandCategory, CodePage codePage)
        {
            CommandCategory = commandCategory;
            CodePage = codePage;
            logger = DIContainer.GetInstance<ILogger>();
        }

        /// <summary>
        /// Returns the status together with a typed reply; the overload below reports only the
        /// status.
        /// </summary>
        public abstract CommandResult<RESPONSE> ProcessCommandRequest<REQUEST, RESPONSE>(byte commandKind, REQUEST request);

        public abstract CommandResult ProcessCommandRequest<REQUEST>(byte commandKind, REQUEST request);
    }
}
