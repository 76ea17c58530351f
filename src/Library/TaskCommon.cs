using System;
using System.Threading.Tasks;

namespace GARMENIA.Library
{
    /// <summary>
    /// Task helpers
    /// </summary>
    public static class TaskCommon
    {
        /// <summary>
        /// Runs the async call to its end on the thread pool and returns its result; a failure
        /// surfaces as the call's own exception, not wrapped in an AggregateException.
        /// </summary>
        public static T AsynchronousToSynchronization<T>(Func<Task<T>> func)
        {
            return Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
