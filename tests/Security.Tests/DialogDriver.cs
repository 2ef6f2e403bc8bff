using System;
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

    /// <summary>
    /// Starts the call on the STA thread that plays the host program's UI thread; Result waits for it. All calls
    /// share that one thread, as in a host: Mono's WindowsFormsSynchronizationContext posts only to the first
    /// thread of the process that made a control.
    /// </summary>
    public static Func<T> Start<T>(Func<T> call)
    {
        T result = default(T);
        Exception error = null;
        var done = new ManualResetEventSlim();
        UiCalls.Add(() =>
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

    private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiCalls = StartUiThread();

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var calls = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (Action call in calls.GetConsumingEnumerable())
            {
                call();
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return calls;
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
        throw new TimeoutException("Waited in vain for " + what);
    }

    /// <summary>
    /// The open form of the given type name (the wizard: AuthenticationWizardForms; a message box: MessageBoxForm).
    /// </summary>
    public static Form WaitForForm(string typeName)
    {
        return WaitFor(() => OpenForms().FirstOrDefault(f => f.GetType().Name == typeName && f.IsHandleCreated && f.Visible), typeName);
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
    /// Clicks a button or link as a user would, on the form's thread.
    /// </summary>
    public static void Click(Form form, string name)
    {
        Control control = WaitForControl<Control>(form, name);
        OnUi(form, () =>
        {
            var button = control as IButtonControl;
            if (button != null)
            {
                button.PerformClick();
            }
            else
            {
                control.GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
            }
            return true;
        });
    }

    /// <summary>
    /// Waits for a message box, closes it, and returns its text. Of several open boxes it closes the newest, the one
    /// on top, whose modal loop must end before those under it can return.
    /// </summary>
    public static string DismissMessageBox()
    {
        Form box = WaitFor(() => OpenForms().LastOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.IsHandleCreated && f.Visible), "MessageBoxForm");
        return OnUi(box, () =>
        {
            FieldInfo textField = box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(f => f.Name == "msgbox_text");
            string text = (textField != null) ? (string)textField.GetValue(box) : box.Text;
            box.Close();
            return text;
        });
    }
}
