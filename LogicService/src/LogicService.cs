using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Lib.DataAccess;
using Lib.DataAccess.Interfaces;
using Lib.Model;
using Lib.Global;
using System.Linq;
using System.ServiceModel;
using LogicService.Contract;

namespace LogicService
{
	[ComposableBehavior]
	[ServiceBehavior (InstanceContextMode = InstanceContextMode.PerCall)]
	public class LogicService : ILogicService
	{
		[Import]
		private Lazy<IUnitOfWork> _unitOfWork;
		public bool SetData (BlogPost post)
		{
			using (IUnitOfWork unitOfWork = _unitOfWork.Value) {
				// do not audit this operation
				unitOfWork.EnableAuditLog = false;
				
				// make it transactional
				using (var transaction = unitOfWork.BeginTransaction()) {
					try {
						
					IRepository<BlogPost> repository = unitOfWork.GetRepository<BlogPost>();
					
					repository.Add(post);
					
					post.Title = "I am changed!!";
					repository.Update(post);
					
					//not really interested in the actual title changed?
					//so let the changes be undone repeatedly as we continue to make
					//changes!!!
					unitOfWork.UnDo ();
					unitOfWork.UnDo ();
					
					// Commit's count decides the result: false when nothing was written after the
					// undos.
					var result = unitOfWork.Commit ();
					
					//now we can commit the transaction to Db
					transaction.Commit();
					
					return result > 0;
						
					} catch (Exception) {
						transaction.Rollback();
						// Rethrow after rollback keeps the original stack trace.
						throw;
					}
				}
			}
		}
		public List<BlogPost> GetBlogPosts ()
		{
			using (IUnitOfWork unitofwork = _unitOfWork.Value) {
				var posts = unitofwork.GetRepository<BlogPost>().Find();
				// ToList runs the query while the unit of work is still open; a deferred query
				// returned past the using block would run after disposal.
				return posts.ToList ();
			}
		}

        public List<Category> GetAllCategories() {
            using (IUnitOfWork unitofwork = _unitOfWork.Value)
            {
                return unitofwork.GetRepository<Category>().Find().ToList();
            }
        }
	}
}
