using System.Threading;

namespace LocalOprations
{
    public class CExecutionHandlerForBackend { }
}

namespace LocalOprations.PstToO365
{
    /// <summary>
    /// Lets the job owner pause, resume or stop the work that the operations classes do.
    /// </summary>
    public class ExecutionController
    {
        private readonly ManualResetEventSlim m_running = new ManualResetEventSlim(true);
        private volatile bool m_stop;

        public void Pause() => m_running.Reset();

        public void Resume() => m_running.Set();

        public void Stop()
        {
            m_stop = true;
            m_running.Set();
        }

        /// <summary>
        /// Blocks while paused, until resumed or stopped.
        /// </summary>
        public void CheckExecutionState() => m_running.Wait();

        public bool ShouldStop() => m_stop;
    }
}
