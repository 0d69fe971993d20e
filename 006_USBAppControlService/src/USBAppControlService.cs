/*
 * Owns at most one USBDeviceController and starts or stops it. Start can be called repeatedly, but
 * only the first call after construction or after Stop creates a controller.
 */
using System;
using USBAppControlService.Mac.Impl;
using USBAppControlService;
using USBAppControlService.Interface;
using WorkflowCommand.Common;
using AppControl;
using AppControl.Interface;
using Foundation;

namespace USBAppControlService
{
    public class USBAppControlService
	{

		static protected readonly int 	 		    StartTime = 500;

        private USBDeviceController _deviceController;
        private readonly ILogger logger;

		public USBAppControlService()
		{
           logger = DIContainer.GetInstance<ILogger>();
		}
		public void Start(string[] args)
		{
			try
			{
                StartServer();
			}
			catch (Exception ex)
			{
                // The error is logged and rethrown, so when Start runs inside the task from
                // MainClass, the exception ends up in that task.
                logger.OutputLog(ex.Message);
                throw;
			}
		}


		public void Stop()
		{
			try
			{
                StopServer();
			}
			catch (Exception ex)
			{
                // Unlike Start, Stop logs the error and does not rethrow it.
                logger.OutputLog(ex.Message);
			}
		}


        private void StartServer()
        {
            if (_deviceController == null)
            {
                _deviceController = new USBDeviceController();
                _deviceController.StartContoller();
            }
        }

        private void StopServer()
        {
            if (_deviceController != null)
            {
                _deviceController.StopController();
                // Clearing the field lets a later Start create a new controller.
                _deviceController = null;
            }
        }
	}
}
