/*
 * Queries and controls the Windows service named sagentservice through the registry, WMI and
 * ServiceController. TryStartSAgent first asks WMI through IsSagentDisabled and refuses to start a
 * disabled service; otherwise it starts the service and waits up to the timeout for the Running
 * status. Each check reads the status once at call time. IsSAgentDelayedStart and IsSagentDisabled
 * log every exception and answer false. The ServiceController based checks let exceptions reach
 * the caller, such as the InvalidOperationException thrown when the service is not installed.
 */
namespace DorbeVex.SAgent
{
  using System;
  using System.Management;
  using System.Security;
  using System.Security.Permissions;
  using System.ServiceProcess;

  using Microsoft.Win32;
  using SOS.SharedContext.Logging;
  using SOS.SharedContext;
  using DorbeVex.SAgent.Contracts;
  
  /// <summary>
  /// Util for managing the SAgentService.
  /// </summary>
  public static class AgentServiceUtil
  {
    public const string SagentServiceName = "sagentservice";
    private static ILog log = Context.I.LogManager.GetLog(ResourceStringDecoder.ResolveString(-1705427186));

    /// <summary>
    /// Determines whether the SAgentService is configured to use delayed start.
    /// </summary>
    public static bool IsSAgentDelayedStart()
    {
      // Starts false, so a missing key, a missing value or any error all mean the service is not
      // delayed start.
      bool isSAgentDelayedStart = false;

      try
      {
        using (RegistryKey delayedStartRegistryKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + SagentServiceName))
        {
          if (delayedStartRegistryKey != null)
          {
            object value = delayedStartRegistryKey.GetValue("DelayedAutostart");

            // DelayedAutostart is a DWORD, where 1 means delayed automatic start. A value of
            // another type makes the cast throw, and the catch below logs it.
            if (value != null && (int) value == 1)
            {
              isSAgentDelayedStart = true;
            }
          }
        }
      }
      catch (Exception e)
      {
        AgentServiceUtil.log.Error(e, "Error while checking if Agent service is delayed start");
      }

      return isSAgentDelayedStart;
    }

    /// <summary>
    /// Tries to start sagentservice.
    /// </summary>
    /// <returns>True if sagentservice was started, false otherwise.</returns>
    public static bool TryStartSAgent(TimeSpan timeout)
    {
      if (IsSagentDisabled())
      {
        return false;
      }
        
      using (ServiceController sagentService = new ServiceController(SagentServiceName))
      {
        // Already running counts as success without calling Start.
        if (sagentService.Status == ServiceControllerStatus.Running)
        {
          return true;
        }
        
        // Start sits outside the try, so its exceptions propagate to the caller instead of
        // producing false.
        sagentService.Start();
        
        try
        {
          sagentService.WaitForStatus(ServiceControllerStatus.Running, timeout);
        }
        catch (System.ServiceProcess.TimeoutException)
        {
          // Whole seconds only: a timeout of 90.5 seconds is logged as 90.
          AgentServiceUtil.log.Info("Service {0} could not start in {1} seconds.", SagentServiceName, (int)timeout.TotalSeconds);
          return false;
        }
        catch (Exception ex)
        {
          AgentServiceUtil.log.Error(ex, "Exception in starting service {@0}.", SagentServiceName);
          return false;
        }

        // Confirms the status once more after the wait before reporting success.
        if (sagentService.Status == ServiceControllerStatus.Running)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Unlike TryStartSAgent, this neither starts the service nor checks whether it is disabled.
    /// Only the timeout is turned into false; other exceptions propagate.
    /// </summary>
    public static bool WaitForSagentStarted(TimeSpan timeout)
    {
      using (var sagentService = new ServiceController(SagentServiceName))
      {
        try
        {
          sagentService.WaitForStatus(ServiceControllerStatus.Running, timeout);
        }
        catch (System.ServiceProcess.TimeoutException)
        {
          return false;
        }
        
        if (sagentService.Status == ServiceControllerStatus.Running)
        {
          return true;
        }
      }

      return false;
    }

    public static bool IsSagentDisabled()
    {
      try
      {
        // Under partial trust the demand throws SecurityException, which the catch turns into
        // false.
        PermissionSet permissionSet = new PermissionSet(PermissionState.Unrestricted);
        permissionSet.Demand();
        // Every service is listed and names are compared in code with an exact, case-sensitive
        // match on the lowercase name.
        const string queryString = "SELECT * FROM Win32_Service";

        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(queryString))
        using (ManagementObjectCollection services = searcher.Get())
        foreach (ManagementBaseObject service in services)
        {
          var serviceObj = service as ManagementObject;
          if (serviceObj != null &&
            serviceObj["Name"].ToString() == SagentServiceName &&
            serviceObj["StartMode"].ToString() == "Disabled")
          {
            // Returning here disposes both the collection and the searcher through the using
            // blocks.
            return true;
          }
        }
      }
      catch (Exception ex)
      {
        log.Error(ex, "Exception while checking sagent service status");
      }

      return false;
    }

    /// <summary>
    /// Determines whether is sagent started
    /// </summary>
    public static bool IsSagentStarted()
    {
      using (ServiceController sagentService = new ServiceController(SagentServiceName))
      {
        if (sagentService.Status == ServiceControllerStatus.Running)
          return true;
      }

      return false;
    }

    /// <summary>
    /// Determines whether is sagent stopped
    /// </summary>
    public static bool IsSagentStopped()
    {
      using (ServiceController sagentService = new ServiceController(SagentServiceName))
      {
        // Only Stopped counts. Pending states such as StartPending or StopPending make both
        // IsSagentStarted and IsSagentStopped return false.
        if (sagentService.Status == ServiceControllerStatus.Stopped)
          return true;
      }

      return false;
    }
  }
}
