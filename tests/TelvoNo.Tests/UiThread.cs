using System;
using System.Threading;
using System.Windows.Forms;

namespace TelvoNo.Tests
{
	/// <summary>
	/// One thread with a message loop for all form tests, as the client program has; lobbies made on it hand their messages to it.
	/// </summary>
	static class UiThread
	{
		static SynchronizationContext context;

		static SynchronizationContext Context
		{
			get
			{
				lock (typeof(UiThread))
				{
					if (context == null)
					{
						ManualResetEvent ready = new ManualResetEvent(false);
						Thread t = new Thread(delegate()
						{
							SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
							context = SynchronizationContext.Current;
							ready.Set();
							Application.Run();
						});
						t.SetApartmentState(ApartmentState.STA);
						t.IsBackground = true;
						t.Start();
						ready.WaitOne();
					}
					return context;
				}
			}
		}

		/// <summary>
		/// Runs the action on the UI thread and waits for it.
		/// </summary>
		public static void Do(ThreadStart action)
		{
			Exception error = null;
			Context.Send(delegate(object state)
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					error = e;
				}
			}, null);
			if (error != null)
				throw new Exception("On the UI thread: " + error.Message, error);
		}

		/// <summary>
		/// Waits until the condition, read on the UI thread, holds.
		/// </summary>
		public static void Until(Condition done)
		{
			DateTime end = DateTime.Now.AddSeconds(120);
			while (true)
			{
				bool ok = false;
				Do(delegate { ok = done(); });
				if (ok)
					return;
				if (DateTime.Now > end)
					throw new Exception("Timed out");
				Thread.Sleep(50);
			}
		}
	}
}
