using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Windows.Forms;

public static partial class ValnovanUtil
{
    /// <summary>
    /// Helpers for the WinForms and WPF windows.
    /// </summary>
    public static class Gui
    {
        /// <summary>
        /// Window message sent when the session ends.
        /// </summary>
        public const int WM_ENDSESSION = 0x16;

        /// <summary>
        /// Window message asking the message loop to quit.
        /// </summary>
        public const int WM_QUIT = 0x12;

        /// <summary>
        /// A window handle, bounding rectangle as Win32 RECT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        /// <summary>
        /// Information about the active windows of the GUI thread (Win32 GUITHREADINFO).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GuiThreadInfo
        {
            public int cbSize;
            public int flags;
            public IntPtr activeWindowHandle;
            public IntPtr focusWindowHandle;
            public IntPtr captureWindowHandle;
            public IntPtr menuOwnerWindowHandle;
            public IntPtr moveSizeWindowHandle;
            public IntPtr caretWindowHandle;
            public Rect caretRect;

            /// <summary>
            /// Creates an empty structure with its size set.
            /// </summary>
            public static GuiThreadInfo Create()
            {
                var info = new GuiThreadInfo();
                info.cbSize = Marshal.SizeOf(typeof(GuiThreadInfo));
                return info;
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetGUIThreadInfo(uint idThread, ref GuiThreadInfo info);

        /// <summary>
        /// Gets the active window of the foreground GUI thread; where the Win32 call is absent, the active form of this process.
        /// </summary>
        /// <param name="info">Receives the window information.</param>
        /// <returns>True when the information was read.</returns>
        public static bool GetCurrentWindowInfo(out GuiThreadInfo info)
        {
            info = GuiThreadInfo.Create();
            try
            {
                return GetGUIThreadInfo(0, ref info);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                Form activeForm = Form.ActiveForm;
                info.activeWindowHandle = (activeForm != null) ? activeForm.Handle : IntPtr.Zero;
                return activeForm != null;
            }
        }

        /// <summary>
        /// Shows a message box owned by the currently active window, if any.
        /// </summary>
        public static DialogResult ShowMessageBoxOverActiveWindow(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            GuiThreadInfo info;
            GetCurrentWindowInfo(out info);
            if (info.activeWindowHandle != IntPtr.Zero)
            {
                return MessageBox.Show(new FormsWindowHandleWrapper(info.activeWindowHandle), text, caption, buttons, icon, defaultButton);
            }
            return MessageBox.Show(text, caption, buttons, icon, defaultButton);
        }

        /// <summary>
        /// Wraps a native window handle so that WinForms can use it as an owner.
        /// </summary>
        public class FormsWindowHandleWrapper : IWin32Window
        {
            private readonly IntPtr property_handle;

            /// <summary>
            /// Wraps the handle.
            /// </summary>
            public FormsWindowHandleWrapper(IntPtr handle)
            {
                this.property_handle = handle;
            }

            /// <summary>
            /// The wrapped handle.
            /// </summary>
            public IntPtr Handle
            {
                get
                {
                    return this.property_handle;
                }
            }
        }

        /// <summary>
        /// Gets the native handle of a WPF window.
        /// </summary>
        public static IntPtr GetWindowHandle(System.Windows.Window window)
        {
            return new System.Windows.Interop.WindowInteropHelper(window).Handle;
        }

        /// <summary>
        /// Sends the WPF trace sources (data binding, markup, resources) to a log file.
        /// </summary>
        /// <param name="path">The log file.</param>
        public static void EnableWpfLogging(string path)
        {
            var listener = new TextWriterTraceListener(path);
            System.Diagnostics.PresentationTraceSources.Refresh();
            foreach (TraceSource source in new[] { System.Diagnostics.PresentationTraceSources.DataBindingSource, System.Diagnostics.PresentationTraceSources.MarkupSource, System.Diagnostics.PresentationTraceSources.ResourceDictionarySource })
            {
                source.Listeners.Add(listener);
                source.Switch.Level = SourceLevels.Warning;
            }
            Trace.AutoFlush = true;
        }

        /// <summary>
        /// Base class for objects that notify observers of property changes.
        /// </summary>
        /// <remarks>
        /// WinForms bindings on Mono listen only for a "(property)Changed" event, so each property also shows one,
        /// raised from PropertyChanged; on .NET Framework the bindings use PropertyChanged itself.
        /// </remarks>
        [DataContract]
        public class GuiBase : INotifyPropertyChanged, ICustomTypeDescriptor
        {
            /// <summary>
            /// Raised when a property changes.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            private readonly Dictionary<Tuple<string, Delegate>, PropertyChangedEventHandler> propertyChangedEventHandlers = new Dictionary<Tuple<string, Delegate>, PropertyChangedEventHandler>();

            /// <summary>
            /// Raises PropertyChanged for the property whose setter calls this.
            /// </summary>
            protected void NotifyPropertyChangedFromSetter([CallerMemberName] string propertyName = null)
            {
                this.NotifyPropertyChanged(propertyName);
            }

            /// <summary>
            /// Raises PropertyChanged for the named property.
            /// </summary>
            protected void NotifyPropertyChanged(string propertyName)
            {
                PropertyChangedEventHandler handler = this.PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            /// <summary>
            /// Sets a value-type field and notifies when it changed.
            /// </summary>
            /// <returns>True when the value changed.</returns>
            protected bool ChangePropertyFieldAndNotifyStruct<T>(ref T field, T value, [CallerMemberName] string propertyName = null) where T : struct
            {
                if (field.Equals(value))
                {
                    return false;
                }
                field = value;
                this.NotifyPropertyChanged(propertyName);
                return true;
            }

            /// <summary>
            /// Sets a reference field and notifies when it changed.
            /// </summary>
            /// <returns>True when the value changed.</returns>
            protected bool ChangePropertyFieldAndNotifyObject<T>(ref T field, T value, [CallerMemberName] string propertyName = null) where T : class
            {
                if (object.Equals(field, value))
                {
                    return false;
                }
                field = value;
                this.NotifyPropertyChanged(propertyName);
                return true;
            }

            /// <summary>
            /// Sets a string field and notifies when it changed.
            /// </summary>
            /// <returns>True when the value changed.</returns>
            protected bool ChangePropertyFieldAndNotifyString(ref string field, string value, [CallerMemberName] string propertyName = null)
            {
                return this.ChangePropertyFieldAndNotifyObject<string>(ref field, value, propertyName);
            }

            /// <summary>
            /// Removes every PropertyChanged subscriber.
            /// </summary>
            protected void ClearPropertyChanged()
            {
                this.PropertyChanged = null;
            }

            AttributeCollection ICustomTypeDescriptor.GetAttributes() { return TypeDescriptor.GetAttributes(this, true); }
            string ICustomTypeDescriptor.GetClassName() { return TypeDescriptor.GetClassName(this, true); }
            string ICustomTypeDescriptor.GetComponentName() { return TypeDescriptor.GetComponentName(this, true); }
            TypeConverter ICustomTypeDescriptor.GetConverter() { return TypeDescriptor.GetConverter(this, true); }
            EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() { return TypeDescriptor.GetDefaultEvent(this, true); }
            PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() { return TypeDescriptor.GetDefaultProperty(this, true); }
            object ICustomTypeDescriptor.GetEditor(Type editorBaseType) { return TypeDescriptor.GetEditor(this, editorBaseType, true); }
            PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() { return TypeDescriptor.GetProperties(this, true); }
            PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes) { return TypeDescriptor.GetProperties(this, attributes, true); }
            object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) { return this; }
            EventDescriptorCollection ICustomTypeDescriptor.GetEvents() { return ((ICustomTypeDescriptor)this).GetEvents(null); }

            /// <summary>
            /// The events of the class, and a "(property)Changed" event for each property.
            /// </summary>
            EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
            {
                List<EventDescriptor> events = TypeDescriptor.GetEvents(this, attributes, true).Cast<EventDescriptor>().ToList();
                foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(this, true))
                {
                    events.Add(new PropertyChangedEventDescriptor(property.Name, this.GetType()));
                }
                return new EventDescriptorCollection(events.ToArray());
            }

            /// <summary>
            /// A "(property)Changed" event raised when PropertyChanged names the property.
            /// </summary>
            private class PropertyChangedEventDescriptor : EventDescriptor
            {
                private readonly string propertyName;
                private readonly Type componentType;

                public PropertyChangedEventDescriptor(string propertyName, Type componentType)
                    : base(propertyName + "Changed", null)
                {
                    this.propertyName = propertyName;
                    this.componentType = componentType;
                }

                public override Type ComponentType { get { return this.componentType; } }
                public override Type EventType { get { return typeof(EventHandler); } }
                public override bool IsMulticast { get { return true; } }

                public override void AddEventHandler(object component, Delegate value)
                {
                    var source = (GuiBase)component;
                    PropertyChangedEventHandler handler = (sender, args) =>
                    {
                        if (args.PropertyName == this.propertyName)
                        {
                            ((EventHandler)value)(sender, EventArgs.Empty);
                        }
                    };
                    source.propertyChangedEventHandlers[Tuple.Create(this.propertyName, value)] = handler;
                    source.PropertyChanged += handler;
                }

                public override void RemoveEventHandler(object component, Delegate value)
                {
                    var source = (GuiBase)component;
                    var key = Tuple.Create(this.propertyName, value);
                    PropertyChangedEventHandler handler;
                    if (source.propertyChangedEventHandlers.TryGetValue(key, out handler))
                    {
                        source.PropertyChanged -= handler;
                        source.propertyChangedEventHandlers.Remove(key);
                    }
                }
            }
        }
    }
}
