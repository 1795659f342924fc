/*
 * Attaches an error handler to a WCF service. ErrorBehaviorAttribute is placed on a service class.
 * When the host applies dispatch behaviors, it creates an instance of the given handler type and
 * adds it to each channel dispatcher. ErrorHandler logs each error's messages as a warning and
 * marks the error handled.
 */
using DorbeVex.Common.Exceptions;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace DorbeVex.SAgent
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ErrorBehaviorAttribute : Attribute, IServiceBehavior
	{
		readonly Type _errorHandlerType;
		public ErrorBehaviorAttribute(Type errorHandlerType)
		{
			_errorHandlerType = errorHandlerType;
		} 
		void IServiceBehavior.Validate(ServiceDescription description, ServiceHostBase serviceHostBase)
		{
		}
		void IServiceBehavior.AddBindingParameters(ServiceDescription description, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
		{
		}
 void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase serviceHostBase)
		{
			IErrorHandler errorHandler;
			try
			{
				// The handler type is created through its parameterless constructor; a missing
				// constructor, or a type that is not an IErrorHandler, becomes an
				// ArgumentException that names the requirement.
				errorHandler = (IErrorHandler)Activator.CreateInstance(_errorHandlerType);
			}
			catch (MissingMethodException e)
			{
				throw new ArgumentException("The errorHandlerType specified in the ErrorBehaviorAttribute constructor must have a default constructor.", e);
			}
			catch (InvalidCastException e)
			{
				throw new ArgumentException("The errorHandlerType specified in the ErrorBehaviorAttribute constructor must implement System.ServiceModel.Dispatcher.IErrorHandler.", e);
			}

			// One handler instance is shared by all channel dispatchers; entries that are not
			// ChannelDispatcher are skipped.
			foreach (ChannelDispatcherBase channelDispatcherBase in serviceHostBase.ChannelDispatchers)
			{
				var channelDispatcher = channelDispatcherBase as ChannelDispatcher;
				if (channelDispatcher != null)
				{
					channelDispatcher.ErrorHandlers.Add(errorHandler);
				}
			}
		}
	}

	
	public class ErrorHandler : IErrorHandler
	{
		private static readonly SOS.SharedContext.Logging.ILog Log = Context.I.LogManager.GetLog(@"ErrorHandler");


		/// <summary>
		/// Leaves fault unchanged, so the client receives the fault WCF produces by default.
		/// </summary>
		public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
		{
			
		}

		public bool HandleError(Exception error)
		{
			Log.Warn(error.AllMessages());

			// Returning true tells WCF the error was handled, so it does not abort the session or
			// instance context.
			return true; 
		}
	}
}
