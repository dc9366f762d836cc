using System.Threading.Tasks;

namespace Google.Play.Games.Platforms
{
    public static class Tasks
    {
        /// <summary>
        /// Returns a task that completes when all the tasks have completed, or faults as soon as
        /// any one of them faults.
        /// </summary>
        public static Task WhenAllCompletedOrAnyFaulted(params Task[] tasks)
        {
            var anyFaulted = new TaskCompletionSource<bool>();
            foreach (Task task in tasks)
            {
                task.ContinueWith(t => anyFaulted.TrySetException(t.Exception.InnerExceptions),
                    TaskContinuationOptions.OnlyOnFaulted |
                    TaskContinuationOptions.ExecuteSynchronously);
            }
            return Task.WhenAny(Task.WhenAll(tasks), anyFaulted.Task).Unwrap();
        }
    }
}
