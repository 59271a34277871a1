// Stand-in for Windows' startup-task API (Windows.ApplicationModel.StartupTask), which the Windows
// SDK contracts give on Windows and which these machines lack. It acts like the startup task of a
// packaged app: the state starts Disabled and lasts across calls and runs in a file under the
// user's local application data. STUB_STARTUP_STATE=DisabledByUser or DisabledByPolicy makes a
// run see the task as switched off by the user or by policy, which the app cannot change.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.ApplicationModel
{
    public enum StartupTaskState
    {
        Disabled = 0,
        DisabledByUser = 1,
        Enabled = 2,
        DisabledByPolicy = 3,
        EnabledByPolicy = 4
    }

    public sealed class StartupTask
    {
        private readonly string file;

        private StartupTask(string taskId)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsStubs");
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, "startup-task-" + taskId);
        }

        public static IAsyncOperation<StartupTask> GetAsync(string taskId)
        {
            return new AsyncOperation<StartupTask>(() => new StartupTask(taskId));
        }

        public StartupTaskState State
        {
            get
            {
                string given = Environment.GetEnvironmentVariable("STUB_STARTUP_STATE");
                if (!string.IsNullOrEmpty(given)) return (StartupTaskState)Enum.Parse(typeof(StartupTaskState), given);
                if (!File.Exists(file)) return StartupTaskState.Disabled;
                return (StartupTaskState)Enum.Parse(typeof(StartupTaskState), File.ReadAllText(file).Trim());
            }
            private set { File.WriteAllText(file, value.ToString()); }
        }

        // Only a task that is simply off can be switched on by the app; the user's and the
        // policy's word stand.
        public IAsyncOperation<StartupTaskState> RequestEnableAsync()
        {
            return new AsyncOperation<StartupTaskState>(() =>
            {
                if (State == StartupTaskState.Disabled) State = StartupTaskState.Enabled;
                return State;
            });
        }

        public void Disable()
        {
            if (State == StartupTaskState.Enabled) State = StartupTaskState.Disabled;
        }
    }
}

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Work;

        internal AsyncOperation(Func<TResult> work)
        {
            Work = Task.Run(work);
        }

        public TResult GetResults()
        {
            return Work.Result;
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation)
        {
            return Task.Run(() => operation.GetResults());
        }
    }
}
