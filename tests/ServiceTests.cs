/*
 * Calls the LogicService contract over HTTP against a host started once for the class by
 * Program.Start on its own loopback port, while TestDatabase reseeds the shared database before
 * each test. Posts stored through the library must come back through the service, and SetData on a
 * post never stored must answer false and store nothing.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Lib.Model;
using LogicService;
using LogicService.Contract;
using Xunit;

namespace Tests
{
	public class ServiceTests : IClassFixture<ServiceTests.RunningService>
	{
		const string Address = "http://localhost:8734/LogicService";

		/// <summary>
		/// The service as the program starts it, on a loopback address.
		/// </summary>
		public class RunningService : IDisposable
		{
			readonly ServiceHost host = Program.Start (Address);

			public void Dispose () => host.Close ();
		}

		/// <summary>
		/// A new client channel for each test instance, since xUnit builds one instance per test.
		/// </summary>
		readonly ILogicService client = ChannelFactory<ILogicService>.CreateChannel (new BasicHttpBinding (), new EndpointAddress (Address));

		public ServiceTests () => TestDatabase.Reset ();

		[Fact]
		public void GetAllCategoriesAnswersTheSeededCategoriesCallAfterCall ()
		{
			Assert.Equal (3, client.GetAllCategories ().Count);
			Assert.Contains (client.GetAllCategories (), c => c.Name == "jQuery");
		}

		[Fact]
		public void GetBlogPostsAnswersThePostsStoredThroughTheLibrary ()
		{
			var post = new BlogPost { Id = Guid.NewGuid (), Title = "stored" };
			using (var unitOfWork = TestDatabase.NewUnitOfWork ()) {
				unitOfWork.GetRepository<BlogPost> ().Add (post);
				unitOfWork.Commit ();
			}
			Assert.Equal ("stored", client.GetBlogPosts ().Single (p => p.Id == post.Id).Title);
		}

		[Fact]
		public void SetDataOnANewPostAnswersFalseAndStoresNothing ()
		{
			var post = new BlogPost { Id = Guid.NewGuid (), Title = "new" };
			Assert.False (client.SetData (post));
			Assert.DoesNotContain (client.GetBlogPosts (), p => p.Id == post.Id);
		}
	}
}
