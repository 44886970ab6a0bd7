/*
 * Runs a callback on a control's UI thread after a delay without blocking the caller. Each call
 * starts its own thread, which sleeps and then marshals the callback with Control.Invoke.
 */
using System.Windows.Forms;
using TelvoNo.Net;
using TelvoNo.Net.Games;

namespace TelvoNo.GameClient.GameTypes.Bridge
{
    public class Pauser
    {
        public static void RunAfterPause(System.Windows.Forms.Control c, MethodInvoker mi, int wait)
        {
            new PauseThread(c, mi, wait);
        }

        private class PauseThread
        {
            System.Threading.Thread t;
            MethodInvoker mi;
            System.Windows.Forms.Control c;
            int wait;
            /// <summary>
            /// The thread starts as soon as it is constructed; the caller keeps no reference and
            /// cannot cancel it.
            /// </summary>
            internal PauseThread(System.Windows.Forms.Control c, MethodInvoker mi, int after)
            {
                this.mi = mi;
                this.wait = after;
                this.c = c;
                t = new System.Threading.Thread(run);
                t.Start();
            }

            private void run()
            {
                // Sleeping happens on the worker thread, so the UI stays responsive for the whole
                // wait.
                System.Threading.Thread.Sleep(wait);
                // The window may have been closed during the pause; then there is nothing left to run.
                if (!this.c.IsDisposed)
                    this.c.Invoke(mi);
            }
        }
    }
};
