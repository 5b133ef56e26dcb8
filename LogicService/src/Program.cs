using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Configuration;
using System.Data.Entity;
using System.ServiceModel;
using System.Transactions;
using Lib.DataAccess;
using Lib.Global;
using LogicService.Contract;

namespace LogicService
{
	public static class Program
	{
		static void Main ()
		{
			var address = ConfigurationManager.AppSettings ["LogicServiceAddress"] ?? "http://localhost:8733/LogicService";
			using (Start (address)) {
				Console.WriteLine ("LogicService listening at " + address);
				Console.WriteLine ("Press Enter to stop.");
				Console.ReadLine ();
			}
		}

		/// <summary>
		/// Seeds the database on its first use, composes Lib.DataAccess and opens LogicService
		/// on basicHttpBinding at address.
		/// </summary>
		public static ServiceHost Start (string address)
		{
			Database.SetInitializer (new BlogContextSeedInitializer ());
			ComposableBehaviorAttribute.Container = CreateContainer ();
			var host = new ServiceHost (typeof (LogicService), new Uri (address));
			host.AddServiceEndpoint (typeof (ILogicService), new BasicHttpBinding (), "");
			// Mono's ServiceHost applies no IServiceBehavior attribute of the class but [ServiceBehavior].
			if (host.Description.Behaviors.Find<ComposableBehaviorAttribute> () == null)
				host.Description.Behaviors.Add (new ComposableBehaviorAttribute ());
			host.Open ();
			// Mono's ServiceHost.Open leaves an ambient transaction on this thread, which every
			// database connection opened here after would enlist in.
			Transaction.Current = null;
			return host;
		}

		/// <summary>
		/// The parts of Lib.DataAccess, and the container itself for UnitOfWork's constructor.
		/// </summary>
		public static CompositionContainer CreateContainer ()
		{
			var container = new CompositionContainer (new AssemblyCatalog (typeof (BlogContext).Assembly));
			container.ComposeExportedValue (container);
			return container;
		}
	}
}
