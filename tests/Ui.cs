using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SetIPTool;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Drives SetIPTool's real forms under Xvfb: each form runs with a message loop on the one UI
	/// thread of the tests, and the test reaches it through Invoke.
	/// </summary>
	public static class Ui
	{
		const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		// Mono's Windows Forms shares one X display among all threads, and two message loops at
		// once take each other's events (a list box that scrolls then waits for ever, or a crash),
		// so every form, and the program itself, runs on this one thread, one after another.
		static readonly BlockingCollection<Action> jobs_ = new BlockingCollection<Action>();
		static Control marshal_;
		static Form running_;
		static readonly Dictionary<Form, WaitHandle> forms_ = new Dictionary<Form, WaitHandle>();

		static Ui()
		{
			Thread thread = new Thread(() =>
			{
				marshal_ = new Control();
				IntPtr handle = marshal_.Handle;
				foreach (Action job in jobs_.GetConsumingEnumerable())
				{
					job();
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>Runs a job on the UI thread; the handle is set once it has returned.</summary>
		public static WaitHandle Run(Action job)
		{
			ManualResetEvent done = new ManualResetEvent(false);
			jobs_.Add(() =>
			{
				try
				{
					job();
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
				}
				done.Set();
			});
			return done;
		}

		/// <summary>Starts a form on the UI thread; shown, it runs as Application.Run does.</summary>
		public static T Start<T>(Func<T> create, bool show) where T : Form
		{
			T form = null;
			ManualResetEvent created = new ManualResetEvent(false);
			WaitHandle done = Run(() =>
			{
				form = create();
				IntPtr handle = form.Handle;
				running_ = form;
				created.Set();
				if (show)
				{
					Application.Run(form);
				}
				else
				{
					Application.Run();
				}
				running_ = null;
				form.Dispose();
			});
			Assert.True(WaitHandle.WaitAny(new[] { created, done }, 60000) == 0, "The form did not start.");
			forms_[form] = done;
			return form;
		}

		/// <summary>
		/// Ends the form's message loop. A quit message ends only the innermost loop, and a message
		/// box that is still closing runs one of its own, so it is posted until the loop has ended.
		/// </summary>
		public static void Stop(Form form)
		{
			for (int tries = 0; !forms_[form].WaitOne(0); tries++)
			{
				Assert.True(tries < 20, "The form's message loop did not end.");
				marshal_.BeginInvoke(new Action(() =>
				{
					if (running_ == form)
					{
						Application.ExitThread();
					}
				}));
				forms_[form].WaitOne(500);
			}
		}

		public static T On<T>(Control control, Func<T> call)
		{
			return (T)control.Invoke(call);
		}

		public static void On(Control control, Action call)
		{
			control.Invoke(call);
		}

		/// <summary>Starts a call that may open a modal window, without waiting for it.</summary>
		public static void Post(Control control, Action call)
		{
			control.BeginInvoke(call);
		}

		public static T WaitFor<T>(Func<T> probe, int timeoutMs = 90000) where T : class
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (DateTime.Now < end)
			{
				T found = null;
				try
				{
					found = probe();
				}
				catch (InvalidOperationException)
				{
					// The list of open forms changed while it was read.
				}
				if (found != null)
				{
					return found;
				}
				Thread.Sleep(100);
			}
			throw new TimeoutException("Timed out waiting; open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " '" + f.Text + "'")));
		}

		public static T OpenForm<T>(Func<T, bool> match = null) where T : Form
		{
			return WaitFor(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.IsHandleCreated && (match == null || match(f))));
		}

		/// <summary>Waits for a message box, closes it and returns its caption.</summary>
		public static string CloseMessageBox()
		{
			Form box = OpenForm<Form>(f => f.GetType().Name == "MessageBoxForm");
			string caption = On(box, () => box.Text);
			On(box, () => box.Close());
			return caption;
		}

		public static T Control<T>(Control parent, string name) where T : Control
		{
			return (T)parent.Controls.Find(name, true).Single();
		}

		public static object Field(object target, string name)
		{
			return target.GetType().GetField(name, ANY).GetValue(target);
		}

		public static void SetField(object target, string name, object value)
		{
			target.GetType().GetField(name, ANY).SetValue(target, value);
		}

		public static object Call(object target, string name, params object[] args)
		{
			return (target as Type ?? target.GetType()).GetMethod(name, ANY).Invoke(target is Type ? null : target, args);
		}

		public static ToolStripItem MenuItem(Form1 form, string menu, string item)
		{
			MenuStrip strip = Control<MenuStrip>(form, "menuStrip1");
			return ((ToolStripMenuItem)strip.Items[menu]).DropDownItems[item];
		}

		public static string Status(Form1 form)
		{
			return On(form, () => Control<StatusStrip>(form, "statusStrip1").Items["statusBar"].Text);
		}

		/// <summary>Waits for discovery in the Connect dialog, chooses the server and waits for the form to show it.</summary>
		public static void ChooseServer(Form1 form)
		{
			DiscoverProgress dialog = OpenForm<DiscoverProgress>();
			ListBox servers = Control<ListBox>(dialog, "serverList_");
			WaitFor(() => On(dialog, () => servers.Items.Count) > 0 ? servers : null);
			Assert.Equal(new object[] { Lab.Server.Name + " (" + Lab.Server.Address + ")" }, On(dialog, () => servers.Items.Cast<object>().ToArray()));
			On(dialog, () =>
			{
				servers.SelectedIndex = 0;
				Control<Button>(dialog, "okButton_").PerformClick();
			});
			// On a reconnect the status names the server already, so the wait is also for the end of
			// Connect, which enables the form again; a form stopped before then never ends its loop.
			WaitFor(() => Status(form) == "Server: " + Lab.Server.Name + " (" + Lab.Server.Address + ")" &&
				On(form, () => Control<RadioButton>(form, "DHCPAddress").Enabled) ? form : null);
		}

		public static string Address(Form1 form, string prefix)
		{
			return On(form, () => string.Join(".", Enumerable.Range(1, 4).Select(i => Control<TextBox>(form, prefix + i).Text)));
		}

		public static void SetAddress(Form1 form, string prefix, string address)
		{
			string[] parts = address.Split('.');
			On(form, () =>
			{
				for (int i = 0; i < 4; i++)
				{
					Control<TextBox>(form, prefix + (i + 1)).Text = parts[i];
				}
			});
		}
	}
}
