using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;

// Under Mono, two tests that pump window messages on two threads at once were seen to stall each
// other's posted work: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BriveNix.Tests
{
    // As the program's UI thread: what an await posts back runs on the test's own thread, in the
    // order posted, while the test pumps. (Mono's WindowsFormsSynchronizationContext posts to the
    // first thread that made one, which may be another test's.)
    sealed class MessageLoop : SynchronizationContext
    {
        readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();

        public override void Post(SendOrPostCallback callback, object state) { posted.Enqueue(() => callback(state)); }

        public static MessageLoop Install() { var loop = new MessageLoop(); SetSynchronizationContext(loop); return loop; }

        /// <summary>Pumps the window messages and the posted work until done holds or ten seconds pass.</summary>
        public void RunUntil(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                Application.DoEvents();
                Action next;
                while (posted.TryDequeue(out next)) next();
                Thread.Sleep(20);
            }
        }
    }
}
