/*
 * Extension helpers that start a Lazy early or wrap a value in an already-completed task.
 */
using System.Threading.Tasks;
using System;

namespace ShadowSense.Helpers {

	internal static class Helpers {

		public static Lazy<T> Force<T>(this Lazy<T> lazy) {
			// Reading Value runs the initializer now; the same instance is returned for chaining.
			var _ = lazy.Value;
			return lazy;
		}

		/// <summary>
		/// The task is already complete, and it carries the factory's creation options.
		/// </summary>
		public static Task<TResult> FromResult<TResult>(this TaskFactory factory, TResult result) {
			var t = new TaskCompletionSource<TResult>(factory.CreationOptions);
			t.SetResult(result);
			return t.Task;
		}
		
	}

}
