using System;

namespace Valnovan
{
    /// <summary>
    /// Base class for all method results being returned from a Valnovan method.
    /// <para>
    /// This is an internal class, not written in a way that's ready for publication yet.
    /// </para>
    /// </summary>
    /// <typeparam name="T">The type we're returning from a method as a payload.</typeparam>
    public class Result<T> : Result
    {
        /// <summary>
        /// Type of the payload.
        /// </summary>
        public T result;
    }

    /// <summary>
    /// Base class for all method results being returned from a Valnovan method.
    /// <para>
    /// This is an internal class, not written in a way that's ready for publication yet.
    /// </para>
    /// </summary>
    public class Result
    {

        /// <summary>
        /// True if successful.  False otherwise.
        /// </summary>
        public bool succeeded
        {
            get
            {
                return error == null && (cancelled == false);
            }
        }

        /// <summary>
        /// True if the request was reset.  False otherwise.
        /// <para>
        /// If an exception occurred, this too will be true, since no result exists to be returned.
        /// </para>
        /// </summary>
        public bool cancelled;

        /// <summary>
        /// Non-null if an exception occurred during processing.
        /// </summary>
        public Exception error;
    }
}
