namespace WorkflowAppControlService.Interface
{
    /// <summary>
    /// Launches the workflow client application.
    /// </summary>
    public interface IAppLauncher
    {
        /// <summary>
        /// Launch the workflow client application.
        /// </summary>
        void Launch();
    }
}
