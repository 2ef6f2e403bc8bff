using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

/// <summary>
/// The utility library shared by the Valnovan client, its GUI and the plug-ins built on it.
/// </summary>
public static partial class ValnovanUtil
{
    /// <summary>
    /// Sentinel exception for a result that has not been computed yet.
    /// </summary>
    public static readonly Exception NotYetInitialized = new InvalidOperationException("Not yet initialized.");

    /// <summary>
    /// Runs an action and returns the exception it threw, or null when it completed.
    /// </summary>
    /// <param name="action">The action to run.</param>
    /// <returns>The caught exception, or null.</returns>
    public static Exception DoNothrow(Action action)
    {
        try
        {
            action();
            return null;
        }
        catch (Exception e)
        {
            return e;
        }
    }

    /// <summary>
    /// Throws the exception again, keeping the stack trace it was first thrown with.
    /// </summary>
    /// <param name="exception">The exception to throw.</param>
    public static void RethrowExceptionSameStackTrace(Exception exception)
    {
        ExceptionDispatchInfo.Capture(exception).Throw();
        throw exception;
    }

    /// <summary>
    /// Makes a deep copy of an exception; returns the exception itself if it can not be copied.
    /// </summary>
    /// <param name="exception">The exception to copy (may be null).</param>
    /// <returns>The copy, the original when it can not be serialized, or null.</returns>
    public static Exception CloneException(Exception exception)
    {
        if (exception == null)
        {
            return null;
        }
        try
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, exception);
                stream.Position = 0;
                return (Exception)formatter.Deserialize(stream);
            }
        }
        catch (Exception)
        {
            return exception;
        }
    }

    /// <summary>
    /// Determines whether the exception, or one of its inner exceptions, is a WebException with the given status.
    /// </summary>
    public static bool IsWebExceptionWithStatus(Exception exception, WebExceptionStatus status)
    {
        for (Exception current = exception; current != null; current = current.InnerException)
        {
            var webException = current as WebException;
            if (webException != null && webException.Status == status)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Converts a service time in seconds since 1970-01-01 UTC to local time.
    /// </summary>
    public static DateTime ValnovanUnixTimeToLocalDateTime(int unixTime)
    {
        return ValnovanUnixTimeToUtcDateTime(unixTime).ToLocalTime();
    }

    /// <summary>
    /// Converts a service time in seconds since 1970-01-01 UTC to UTC.
    /// </summary>
    public static DateTime ValnovanUnixTimeToUtcDateTime(int unixTime)
    {
        return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTime);
    }

    /// <summary>
    /// Case-insensitive substring test; a null haystack contains nothing.
    /// </summary>
    public static bool ContainsNocase(string haystack, string needle)
    {
        return haystack != null && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// An object that can be frozen against changes.
    /// </summary>
    public interface IReadOnly
    {
        /// <summary>
        /// True when property setters refuse changes.
        /// </summary>
        bool readOnly { get; set; }
    }

    /// <summary>
    /// Base for objects whose properties can be frozen once configured.
    /// </summary>
    [DataContract]
    public abstract class ReadOnlyBase : IReadOnly
    {
        /// <summary>
        /// Backing field of <see cref="readOnly"/>.
        /// </summary>
        protected bool property_readOnly;

        /// <summary>
        /// True when property setters refuse changes.
        /// </summary>
        public bool readOnly
        {
            get
            {
                return this.property_readOnly;
            }
            set
            {
                this.property_readOnly = value;
            }
        }

        /// <summary>
        /// Sets a backing field, or throws InvalidOperationException when this object is read-only.
        /// </summary>
        protected void SetOrThrowIfReadOnly<T>(ref T field, T value)
        {
            if (this.property_readOnly)
            {
                throw new InvalidOperationException(string.Format("{0} is read-only.", this.GetType().Name));
            }
            field = value;
        }
    }

    /// <summary>
    /// A BackgroundWorker that knows the thread running its work, so that the work can be aborted.
    /// </summary>
    public class AbortableBackgroundWorker : BackgroundWorker
    {
        /// <summary>
        /// Name given to the thread while it runs the work.
        /// </summary>
        public string name;

        /// <summary>
        /// The thread running DoWork, or null when none has started. It is a thread of its own (not a pool thread),
        /// so it ends with the work: callers join it and abort it.
        /// </summary>
        public Thread workerThread;

        /// <summary>
        /// Runs the work on a thread of its own and waits for it; an abort ends the work as cancelled,
        /// another exception is passed on to the BackgroundWorker.
        /// </summary>
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            ExceptionDispatchInfo thrown = null;
            var thread = new Thread(() =>
            {
                try
                {
                    base.OnDoWork(e);
                }
                catch (ThreadAbortException)
                {
                    e.Cancel = true;
                    Thread.ResetAbort();
                }
                catch (Exception exception)
                {
                    thrown = ExceptionDispatchInfo.Capture(exception);
                }
            });
            thread.IsBackground = true;
            thread.Name = this.name;
            this.workerThread = thread;
            thread.Start();
            thread.Join();
            if (thrown != null)
            {
                thrown.Throw();
            }
        }

        /// <summary>
        /// Aborts the thread running the work.
        /// </summary>
        public void Abort()
        {
            if (this.workerThread != null)
            {
                this.workerThread.Abort();
            }
        }
    }

    /// <summary>
    /// An ObservableCollection filled from a worker thread that raises its events on the context that created it.
    /// </summary>
    public class WorkerThreadObservableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext creatorContext = SynchronizationContext.Current;

        /// <summary>
        /// Raises CollectionChanged on the creating context.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            this.RaiseOnCreatorContext(() => base.OnCollectionChanged(e));
        }

        /// <summary>
        /// Raises PropertyChanged on the creating context.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            this.RaiseOnCreatorContext(() => base.OnPropertyChanged(e));
        }

        private void RaiseOnCreatorContext(Action raise)
        {
            if (this.creatorContext == null || this.creatorContext == SynchronizationContext.Current)
            {
                raise();
            }
            else
            {
                this.creatorContext.Send(state => raise(), null);
            }
        }
    }
}

/// <summary>
/// Extension methods of the utility library.
/// </summary>
public static class ValnovanUtilExtensions
{
    /// <summary>
    /// Sets a field and raises PropertyChanged for the calling property when the value changed.
    /// </summary>
    public static bool ChangePropertyFieldAndNotifyObject<T>(this object sender, PropertyChangedEventHandler handler, ref T field, T value, [CallerMemberName] string propertyName = null) where T : class
    {
        if (object.Equals(field, value))
        {
            return false;
        }
        field = value;
        sender.NotifyPropertyChanged(handler, propertyName);
        return true;
    }

    /// <summary>
    /// Sets a string field and raises PropertyChanged for the calling property when the value changed.
    /// </summary>
    public static bool ChangePropertyFieldAndNotifyString(this object sender, PropertyChangedEventHandler handler, ref string field, string value, [CallerMemberName] string propertyName = null)
    {
        return sender.ChangePropertyFieldAndNotifyObject<string>(handler, ref field, value, propertyName);
    }

    /// <summary>
    /// Raises PropertyChanged for the property whose setter calls this.
    /// </summary>
    public static void NotifyPropertyChangedFromSetter(this object sender, PropertyChangedEventHandler handler, [CallerMemberName] string propertyName = null)
    {
        sender.NotifyPropertyChanged(handler, propertyName);
    }

    /// <summary>
    /// Raises PropertyChanged for the named property.
    /// </summary>
    public static void NotifyPropertyChanged(this object sender, PropertyChangedEventHandler handler, string propertyName)
    {
        if (handler != null)
        {
            handler(sender, new PropertyChangedEventArgs(propertyName));
        }
    }
}
