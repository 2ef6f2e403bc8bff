using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Drives the WinForms dialog as a user would: the program's call runs on its own STA thread, and the test
/// acts on the dialog's controls on the dialog's UI thread.
/// </summary>
public static class DialogDriver
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
    private static Exception clickError;

    /// <summary>
    /// The one STA thread that runs the calls, as a host program's UI thread. Mono's WindowsFormsSynchronizationContext
    /// posts to a single control made on the first thread that creates a control, so every dialog of the process must
    /// run on that same thread: a dialog on a later thread never receives the model's posted updates.
    /// </summary>
    private static readonly BlockingCollection<Action> calls = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var queue = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (Action call in queue.GetConsumingEnumerable())
            {
                call();
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return queue;
    }

    /// <summary>
    /// Starts the call on the UI thread; Result waits for it.
    /// </summary>
    public static Func<T> Start<T>(Func<T> call)
    {
        T result = default(T);
        Exception error = null;
        var done = new ManualResetEventSlim();
        calls.Add(() =>
        {
            try
            {
                result = call();
            }
            catch (Exception e)
            {
                error = e;
            }
            done.Set();
        });
        return () =>
        {
            if (!done.Wait(Patience))
            {
                throw new TimeoutException("The call did not return; open: " + string.Join(", ", OpenForms().Select(f => f.GetType().Name)));
            }
            if (error != null)
            {
                throw new Exception("The call threw", error);
            }
            return result;
        };
    }

    private static Form[] OpenForms()
    {
        lock (Application.OpenForms)
        {
            return Application.OpenForms.Cast<Form>().ToArray();
        }
    }

    /// <summary>
    /// Waits until a condition on the open forms holds and returns what it found.
    /// </summary>
    public static T WaitFor<T>(Func<T> probe, string what) where T : class
    {
        DateTime end = DateTime.UtcNow + Patience;
        while (DateTime.UtcNow < end)
        {
            T found = null;
            try
            {
                found = probe();
            }
            catch (InvalidOperationException)
            {
            }
            if (found != null)
            {
                return found;
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("Waited in vain for " + what + ((clickError != null) ? "; the last click threw " + clickError : ""));
    }

    /// <summary>
    /// The open form of the given type name (the wizard: AuthenticationWizardForms; a message box: MessageBoxForm).
    /// </summary>
    public static Form WaitForForm(string typeName)
    {
        return WaitFor(() => OpenForms().FirstOrDefault(f => f.GetType().Name == typeName && !f.IsDisposed && f.IsHandleCreated && f.Visible), typeName);
    }

    /// <summary>
    /// Runs an action on the form's UI thread.
    /// </summary>
    public static T OnUi<T>(Form form, Func<T> action)
    {
        return (T)form.Invoke(action);
    }

    /// <summary>
    /// Finds a control of the form by its name.
    /// </summary>
    public static T Control<T>(Form form, string name) where T : Control
    {
        return OnUi(form, () => (T)form.Controls.Find(name, true).Single());
    }

    /// <summary>
    /// Waits until a control of the form shows, and is enabled.
    /// </summary>
    public static T WaitForControl<T>(Form form, string name) where T : Control
    {
        T control = Control<T>(form, name);
        WaitFor(() => OnUi(form, () => control.Visible && control.Enabled) ? control : null, name);
        return control;
    }

    /// <summary>
    /// Clicks a button or link as a user would, on the form's thread: the field being left is validated first.
    /// </summary>
    public static void Click(Form form, string name)
    {
        Control control = WaitForControl<Control>(form, name);
        // Posted, not waited for: a click may open a modal message box.
        form.BeginInvoke((Action)(() =>
        {
          try
          {
            form.ValidateChildren();
            var button = control as IButtonControl;
            var link = control as LinkLabel;
            if (link != null)
            {
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            }
            else if (button != null)
            {
                button.PerformClick();
            }
            else
            {
                control.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
            }
          }
          catch (Exception e)
          {
            clickError = e;
          }
        }));
    }

    /// <summary>
    /// Sets a control's property on the form's thread, as typing or clicking it would.
    /// </summary>
    public static void Set(Form form, Action change)
    {
        form.Invoke(change);
    }

    /// <summary>
    /// Waits until the dialog's status box shows the text.
    /// </summary>
    public static void WaitForStatus(Form form, string text)
    {
        TextBox status = Control<TextBox>(form, "statusUpdate");
        WaitFor(() => OnUi(form, () => status.Text.Contains(text)) ? status : null, "status " + text);
    }

    /// <summary>
    /// Closes whatever a test left open and waits until the UI thread is free, so that the next test starts clean.
    /// </summary>
    public static void CloseAll()
    {
        foreach (Form form in OpenForms().Where(f => !f.IsDisposed && f.IsHandleCreated && f.Visible && (f.GetType().Name == "AuthenticationWizardForms" || f.GetType().Name == "MessageBoxForm")))
        {
            form.BeginInvoke((Action)(() => form.Close()));
        }
        Start(() => true)();
    }

    /// <summary>
    /// Waits for a message box, closes it, and returns its text. Of several open boxes it closes the newest, the one
    /// on top, whose modal loop must end before those under it can return.
    /// </summary>
    public static string DismissMessageBox()
    {
        Form box = WaitFor(() => OpenForms().LastOrDefault(f => f.GetType().Name == "MessageBoxForm" && !f.IsDisposed && f.IsHandleCreated && f.Visible), "MessageBoxForm");
        return OnUi(box, () =>
        {
            FieldInfo textField = box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(f => f.Name == "msgbox_text");
            string text = (textField != null) ? (string)textField.GetValue(box) : box.Text;
            box.Close();
            return text;
        });
    }
}
