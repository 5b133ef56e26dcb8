/*
 * Service behavior attribute that has WCF hand instance creation to it and fill each new service
 * object's MEF imports from one shared container. When the host applies dispatch behavior, it
 * records the service type and installs itself as the instance provider on every endpoint. Each
 * later instance request builds that type through its parameterless constructor and then composes
 * it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Lib.Global
{
	/// <summary>
	/// Has WCF create each service instance with its imports satisfied from Container.
	/// </summary>
	[AttributeUsage (AttributeTargets.Class)]
	public class ComposableBehaviorAttribute : Attribute, IServiceBehavior, IInstanceProvider
	{
		/// <summary>
		/// Shared by every service carrying this attribute. It must be assigned before the first
		/// request, or GetInstance fails.
		/// </summary>
		public static CompositionContainer Container { get; set; }

		/// <summary>
		/// Set in ApplyDispatchBehavior, so that call must come before any GetInstance.
		/// </summary>
		Type serviceType;

		public void ApplyDispatchBehavior (ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
			serviceType = serviceDescription.ServiceType;
			// Covers every endpoint of every channel dispatcher, so no request bypasses
			// GetInstance.
			foreach (ChannelDispatcher channel in serviceHostBase.ChannelDispatchers)
				foreach (EndpointDispatcher endpoint in channel.Endpoints)
					endpoint.DispatchRuntime.InstanceProvider = this;
		}

		public object GetInstance (InstanceContext instanceContext) => GetInstance (instanceContext, null);

		public object GetInstance (InstanceContext instanceContext, Message message)
		{
			var instance = Activator.CreateInstance (serviceType);
			// Imports are filled once, and the object is not tracked for later recomposition.
			Container.SatisfyImportsOnce (instance);
			return instance;
		}

		/// <summary>
		/// Nothing is disposed here; the instance is simply dropped.
		/// </summary>
		public void ReleaseInstance (InstanceContext instanceContext, object instance) { }

		public void AddBindingParameters (ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }

		public void Validate (ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
	}
}
