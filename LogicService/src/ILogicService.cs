/*
 * WCF contract with three operations: save a blog post, list blog posts and list all categories.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lib.Model;

namespace LogicService.Contract
{
	[ServiceContract]
	public interface ILogicService
	{
		[OperationContract]
		bool SetData (BlogPost post);
		[OperationContract]
		List<BlogPost> GetBlogPosts ();
		[OperationContract]
		List<Category> GetAllCategories ();
	}
}
