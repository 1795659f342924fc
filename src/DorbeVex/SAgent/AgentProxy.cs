/*
 * Client proxy that forwards agent calls over a duplex service channel, passing the monitor as the
 * callback target for messages the agent sends back. Every call goes through GetChannel, which
 * builds the channel lazily and replaces it whenever it is not in the Opened state, so callers
 * never keep using a dead channel. Connect, Disconnect, CleanupCache, IsIdle, NewBackupRequest and
 * GetStatus let a missing endpoint propagate. The pause, resume, cancel, permission and throttling
 * calls and GetFailedFiles log it and return nothing or a default value instead.
 */
namespace DorbeVex.SAgent
{
  using System;
  using System.Collections.Generic;
  using System.ServiceModel;
  using System.Threading;
  using SOS.Contracts.Shared;
  using SOS.SharedContext.Logging;
  using SOS.SharedContext;
  using Contracts;

  /// <summary>
  /// Represents the clinet side of SAgent.
  /// </summary>    
  [DeliveryRequirements(RequireOrderedDelivery = true)]
  public class AgentProxy : IAgent
  {
    /// <summary>
    /// Created on first use and replaced when needed; it is read and written only inside
    /// GetChannel.
    /// </summary>
    private IAgent channel;
    private readonly IAgentMonitor monitor;
    /// <summary>
    /// Reflects only the last successful Connect or Disconnect made through this proxy, not the
    /// actual state of the channel.
    /// </summary>
    private bool connected;
    private static readonly ILog log = Context.I.LogManager.GetLog(ResourceStringDecoder.ResolveString(-1705427108));

    /// <summary>
    /// Creates a proxy to the SAgent.
    /// </summary>
    public AgentProxy(IAgentMonitor monitor)
    {
      Guard.AgainstNull(monitor, "monitor");     
      this.monitor = monitor;
    }   
       
    /// <summary>
    /// Reports whether the agent can be reached by building or reusing a channel; only a missing
    /// endpoint yields false, and any other failure propagates.
    /// </summary>
    public bool IsHostOpened()
    {
      try
      {
        var _ = this.GetChannel();
        return true;
      }
      catch (EndpointNotFoundException e)
      {
        log.Error(e, LocalizedResources.GetMessage01(), e.Message);
        return false;
      }
    }

    public bool IsConnected()
    {
      return this.connected;
    }

    public void Connect()
    {
      this.GetChannel().Connect();
      // Set only after the remote call returns, so a failed Connect leaves the flag unchanged.
      this.connected = true;
    }

    public void Disconnect()
    {
      this.GetChannel().Disconnect();
      this.connected = false;
    }

    public void CleanupCache(CleanupCacheRequest req)
    {
      this.GetChannel().CleanupCache(req);
    }

    public bool IsIdle()
    {
      return this.GetChannel().IsIdle();
    }

    public void NewBackupRequest(Request req)
    {
      this.GetChannel().NewBackupRequest(req);
    }

    public void CancelBackup()
    {
      this.CallMethodWithErrorHandling(() => {
        this.GetChannel().CancelBackup();
      });
    }

    public void ResumeBackup()
    {
      this.CallMethodWithErrorHandling(() =>
      {
        this.GetChannel().ResumeBackup();
      });
    }

    public void PauseBackup()
    {
      this.CallMethodWithErrorHandling(() =>
      {
        this.GetChannel().PauseBackup();
      });
    }

    private IAgent GetChannel()
    {
      if (this.channel == null)
      {
        this.channel = CreatePipe();
      }

      // The state is checked even for a freshly created channel: anything other than Opened gets a
      // new channel, and a faulted one is aborted first because a faulted channel cannot be closed
      // normally.
      var communicationObject = this.channel as ICommunicationObject;
      if (communicationObject != null)
      {
        if (!communicationObject.State.Equals(CommunicationState.Opened))
        {
          if (communicationObject.State.Equals(CommunicationState.Faulted))
          {
            communicationObject.Abort();
          }

          this.channel = CreatePipe();
        }
      }

      return this.channel;
    }

    private IAgent CreatePipe()
    {
      // The monitor becomes the callback instance, so messages the agent sends back reach it.
      var agentFactory = new DuplexChannelFactory<IAgent>(this.monitor, AgentBinding.CreateBinding(),
        new EndpointAddress(Urls.UploadAgentUrl));
      agentFactory.SetMaxObjectItemsInGraph(int.MaxValue);
      IAgent tempAgent;
      try
      {
        tempAgent = agentFactory.CreateChannel();
      }
      catch (System.Net.Sockets.SocketException e)
      {
        // Mono connects as it makes the channel and reports a refused connection as a socket
        // error, where .NET reports a missing endpoint.
        throw new EndpointNotFoundException(e.Message, e);
      }
      var connection = (IClientChannel)tempAgent;
      // Each call on this channel waits up to 60 seconds for a reply before timing out.
      connection.OperationTimeout = TimeSpan.FromSeconds(60);
      connection.Open();
      // Waits until the channel has left the Created and Opening states; a channel that ends up
      // faulted also ends the wait, and GetChannel then replaces it.
      while (connection.State < CommunicationState.Opened)
        Thread.Sleep(10);

      return tempAgent;
    }

    public Tuple<string, List<string>>[] GetFailedFiles()
    {
      try
      {
        return this.GetChannel().GetFailedFiles();
      }
      catch (EndpointNotFoundException e)
      {
        log.Error("error while getting failed files", e);
      }
      
      // Null signals that the endpoint could not be reached; other exceptions are not caught.
      return null;
    }

    public bool ProcessHasWritePermission(ProcessHasWritePermissionRequest request)
    {
      return CallMethodWithErrorHandling(()=> this.GetChannel().ProcessHasWritePermission(request));
    }
    
    public void ReloadThrottlingSettings()
    {
      CallMethodWithErrorHandling(() => GetChannel().ReloadThrottlingSettings());
    }

    /// <summary>
    /// Runs a channel call and logs an unreachable endpoint instead of rethrowing it; other
    /// exceptions pass through.
    /// </summary>
    private void CallMethodWithErrorHandling(Action channelCall)
    {
      try
      {
        channelCall();
      }
      catch (EndpointNotFoundException e)
      {
        log.Error("agent is performing another backup", e);
      }
    }

    private TResult CallMethodWithErrorHandling<TResult>(Func<TResult> channelCall)
    {
      try
      {
        return channelCall();
      }
      catch (EndpointNotFoundException e)
      {
        log.Error("agent is performing another backup", e);
      }

      // Reached only after a missing endpoint, so ProcessHasWritePermission reports false in that
      // case.
      return default(TResult);
    }
 
    public AgentStatus GetStatus()
    {
      return this.GetChannel().GetStatus();
    }

  }
}
