/*
 * Keeps a process-wide stack of EventHandler callbacks and runs them when the AppDomain unloads or
 * the process exits. The static constructor creates the lock and then the single instance, whose
 * constructor hooks both events to SingletonDomainUnload. AddHandler pushes under the lock, and
 * SingletonDomainUnload walks the stack under the same lock, so handlers run newest first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace ShutdownHooks
{
    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Shared by AddHandler and SingletonDomainUnload, so a push never overlaps the walk.
        /// </summary>
        private static object @lock;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // The ref lockTaken form lets the finally block release the lock only if it was
                // actually acquired.
                Monitor.Enter(@lock, ref lockTaken);
                // Prepares the handler ahead of time so it can run inside the constrained unload
                // path.
                RuntimeHelpers.PrepareDelegate(handler);
                base.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            @lock = new object();
            // The lock is created first, so it exists before any handler can be added or run.
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = SingletonDomainUnload;
            // Both events share one handler and the stack is never emptied, so if both fire, every
            // handler runs twice.
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [PrePrepareMethod, SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                IEnumerator enumerator = base.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        EventHandler handler = (EventHandler)enumerator.Current;
                        // Handlers run while the lock is held. One that throws ends the walk, but
                        // the finally blocks still dispose the enumerator and release the lock.
                        handler(source, arguments);
                    }
                }
                finally
                {
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        /// <summary>
        /// Supports deserialization by passing the serialized state to the base Exception.
        /// </summary>
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) 
            : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
}
