/*
 * Supplies a cancellation source that records its own disposal, and an exception type that carries
 * a message and an optional inner exception.
 */
using System;

namespace Xamarin.AndroidPlayer {
    public class CTS : System.Threading.CancellationTokenSource
    {
        bool isDisposed;
        public bool IsDisposed
        {
            get
            {
                return this.isDisposed;
            }
            set
            {
                this.isDisposed = value;
            }
        }

        /// <summary>
        /// Sets the flag before the base disposes, so IsDisposed becomes true on any Dispose call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.IsDisposed = true;
            base.Dispose(disposing);
        }
    }

    public class XAPSystemIOException : Exception {
        public XAPSystemIOException() : base() {
        }
        public XAPSystemIOException(string message) : base(message) {
        }
        public XAPSystemIOException(string message, Exception e) : base(message, e) {
        }
    }
}
