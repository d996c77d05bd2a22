using System;
using System.Collections.Generic;

// The module's runtime details: its start-up progress, its failure messages and its unload handlers.
namespace CrtImplementationDetails
{
    internal static class Progress
    {
        internal enum State
        {
            NotStarted,
            Started,
            Finished
        }
    }

    // A GCHandle kept as a pointer, as AllocHandle, SetMessage and FreeHandle use it.
    internal unsafe struct MessageHandle
    {
        internal void* handle;
    }

    // The current failure message of the module's start.
    internal struct LanguageSupport
    {
        internal MessageHandle message;
    }

    internal class ModuleLoadException : Exception
    {
        internal ModuleLoadException(string message) : base(message)
        {
        }

        internal ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    // A failure while cleaning up after a failed start: the failure of the start stays the inner
    // exception.
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        internal Exception NestedException { get; }
    }

    // Calls the module's unload handlers, last added first, when the process exits or the domain
    // unloads.
    internal sealed class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += SingletonDomainUnload;
            AppDomain.CurrentDomain.ProcessExit += SingletonDomainUnload;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers)
            {
                handlers.Push(handler);
            }
        }

        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            lock (handlers)
            {
                while (handlers.Count != 0)
                {
                    handlers.Pop()(source, arguments);
                }
            }
        }
    }

    // A type of this module, for GetThisModuleHandle.
    internal static class ThisModule
    {
    }

    internal enum __enative_startup_state
    {
        uninitialized,
        initializing,
        initialized
    }
}
