/*
 * Finds the Windows service whose name contains MilestoneEventServerService and waits for it to
 * reach Running. Init scans the installed services and caches the first match. WaitForRunning
 * calls Init lazily when nothing is cached.
 */
using System;
using System.ServiceProcess;

namespace CalroVan.Common
{
    internal static class EventServerManagement
    {
        public static ServiceController EventServerService { get; internal set; } = null;

        public static void Init()
        {
            ServiceController[] serviceControllers = null;
            try
            {
                serviceControllers = ServiceController.GetServices();
            }
            catch (Exception) { }

            // A failed GetServices call leaves the array null, so no service is cached and
            // WaitForRunning returns false.
            if (serviceControllers != null)
            {
                foreach (ServiceController service in serviceControllers)
                {
                    // This is a substring match, so the first service in enumeration order whose
                    // name contains the text is taken.
                    if (service.ServiceName.Contains("MilestoneEventServerService"))
                    {
                        EventServerService = service;
                        break;
                    }
                }
            }
        }

        public static bool WaitForRunning(long maxTime)
        {
            if (EventServerService == null)
            {
                Init();
            }
            if (EventServerService == null)
            {
                return false;
            }
            // maxTime is in milliseconds, since a TimeSpan tick is 100 ns. For example, 5000
            // becomes 50,000,000 ticks, which is 5 s. Not running by then returns false.
            try
            {
                EventServerService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(maxTime * 10000));
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                return false;
            }
            // Status is checked again after the wait returns.
            return EventServerService.Status != ServiceControllerStatus.Running ? false : true;
        }
    }
}
