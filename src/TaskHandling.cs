using System.Threading.Tasks;

namespace Galvitec.DeviceManager
{
    public static class TaskHandling
    {
        public static void CallAsyncTask(Task task)
        {
            // Task.Run only wraps the already started task. The returned task is not observed, so
            // exceptions are lost.
            Task.Run(() => task);
        }

        public static void WaitAsyncTask(Task task)
        {
            // simple busy loop (i.e. avoid deadlock) until task has completed.
            while (!task.IsCompleted)
            {
                System.Windows.Forms.Application.DoEvents();
                // this is needed to avoid 100% CPU utilization
                System.Threading.Thread.Sleep(10);
            }

            // A faulted or cancelled task throws its exception here, as awaiting it would.
            task.GetAwaiter().GetResult();
        }
    }
}
