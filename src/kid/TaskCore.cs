using System.Threading;

namespace kid {
    /// <summary>
    /// Run control shared by the thread that works and the threads that steer it. Stop ends the
    /// current run; Terminate ends the worker for good; Pause holds the work in CheckStop.
    /// </summary>
    public class TaskCore {
        private volatile bool pause;
        private volatile bool stop;
        private volatile bool terminate;

        public bool Pause { get { return pause; } set { pause = value; } }
        public bool Stop { get { return stop; } set { stop = value; } }
        public bool Terminate { get { return terminate; } set { terminate = value; } }

        /// <summary>
        /// True once Stop or Terminate is set: the work should end now.
        /// </summary>
        public bool Abort { get { return stop || terminate; } }

        public void Initialize() {
            pause = false;
            stop = false;
            terminate = false;
        }

        /// <summary>
        /// Waits while paused; returns at once when not paused, or as soon as the pause is lifted or
        /// the work is aborted.
        /// </summary>
        public void CheckStop() {
            while (pause && !Abort) {
                Thread.Sleep(100);
            }
        }
    }
}
