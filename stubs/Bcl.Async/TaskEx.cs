// Replacement for Microsoft.Bcl.Async's TaskEx (not served by any registry here): hands on to Task.Run.
namespace System.Threading.Tasks
{
	public static class TaskEx
	{
		public static Task Run(Action action)
		{
			return Task.Run(action);
		}

		public static Task<TResult> Run<TResult>(Func<TResult> function)
		{
			return Task.Run(function);
		}

		public static Task Run(Func<Task> function)
		{
			return Task.Run(function);
		}

		public static Task<TResult> Run<TResult>(Func<Task<TResult>> function)
		{
			return Task.Run(function);
		}
	}
}
