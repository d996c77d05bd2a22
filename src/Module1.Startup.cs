using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using CrtImplementationDetails;

internal partial class Module1
{
    // uint.MaxValue: no loader reason is recorded, since no DllMain runs here.
    [FixedAddressValueType]
    internal static uint __native_dllmain_reason = uint.MaxValue;

    [FixedAddressValueType]
    internal static __enative_startup_state __native_startup_state;

    // The per-process part is initialised.
    [FixedAddressValueType]
    internal static bool initializedPerProcess;

    // The default domain is entered.
    [FixedAddressValueType]
    internal static bool defaultDomainEntered;

    // The native part is initialised.
    [FixedAddressValueType]
    internal static bool initializedNative;

    // The native part was initialised by this module's start.
    [FixedAddressValueType]
    internal static bool initializedNativeFromStart;

    // The count of domains that have entered the module.
    [FixedAddressValueType]
    internal static int domainCount;

    // The module's exit list: capacity, encoded begin and encoded end.
    [FixedAddressValueType]
    internal static uint __exit_list_size;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_m;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_m;

    /// <summary>
    /// The module's start, as its C++ module constructor had it.
    /// </summary>
    [ModuleInitializer]
    internal static unsafe void StartModule()
    {
        LanguageSupport support;
        ConstructLanguageSupport(&support);
        try
        {
            Initialize(&support);
        }
        finally
        {
            DestroyLanguageSupport(&support);
        }
    }

    // The module has a per-process part.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcess()
    {
        return true;
    }

    // The module has a native part.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNative()
    {
        return true;
    }

    // On .NET the current domain is the default one.
    [SecurityCritical]
    internal static unsafe void DoCallBackInDefaultDomain()
    {
        KeepAliveCallback(null);
    }

    /// <summary>
    /// Runs each phase of the start. Each first sets the message that a failure in it reports.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void RunInitializationPhases(LanguageSupport* support)
    {
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (isDefaultDomain)
        {
            defaultDomainEntered = true;
        }
        SetMessage((MessageHandle*)support, "The C++ module failed to load during vtable initialization.\n");
        vtableState = Progress.State.Started;
        vtableState = Progress.State.Finished;
        if (isDefaultDomain)
        {
            SetMessage((MessageHandle*)support, "The C++ module failed to load during native initialization.\n");
            nativeState = Progress.State.Started;
            initializedNative = true;
            if (!IsSafeLoaderState() || __native_startup_state == __enative_startup_state.initializing)
            {
                _amsg_exit(31);
            }
            if (__native_startup_state == __enative_startup_state.uninitialized)
            {
                __native_startup_state = __enative_startup_state.initializing;
                __native_startup_state = __enative_startup_state.initialized;
                initializedNativeFromStart = true;
            }
            nativeState = Progress.State.Finished;
            SetMessage((MessageHandle*)support, "The C++ module failed to load during process initialization.\n");
            processState = Progress.State.Started;
            _initatexit_m();
            initializedPerProcess = true;
            processState = Progress.State.Finished;
        }
        else if (IsInitializationPending())
        {
            InitializeDefaultDomain(support);
        }
        SetMessage((MessageHandle*)support, "The C++ module failed to load during appdomain initialization.\n");
        appDomainState = Progress.State.Started;
        _initatexit_app_domain();
        appDomainState = Progress.State.Finished;
        initialized = 1;
        RegisterUnloadEvents(support);
    }

    [SecurityCritical]
    internal static unsafe void UninitializeDefaultDomain()
    {
        if (defaultDomainEntered)
        {
            DomainExitCallback(null);
        }
        defaultDomainEntered = false;
    }

    [SecurityCritical]
    internal static unsafe void AllocLockHandle(object value)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    [SecuritySafeCritical]
    internal static object GetLockObject()
    {
        ValueType handle = GetLockHandle();
        if (handle == null)
        {
            return null;
        }
        return ((GCHandle)handle).Target;
    }

    [SecurityCritical]
    internal static unsafe void FreeLockHandle()
    {
        ValueType handle = GetLockHandle();
        if (handle != null)
        {
            ((GCHandle)handle).Free();
            lockHandle = null;
        }
    }

    [SecurityCritical]
    internal static unsafe void _exit_callback()
    {
        RunExitList(__onexitbegin_m, __onexitend_m);
        TerminateLock();
    }

    [SecurityCritical]
    internal static unsafe void _app_exit_callback()
    {
        RunExitList(__onexitbegin_app_domain, __onexitend_app_domain);
        TerminateLock();
    }

    /// <summary>
    /// Calls the entries of an exit list, last first, each stored encoded as the callers of
    /// _atexit_helper store it, then frees the list's block.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void RunExitList(delegate*<void>* encodedBegin, delegate*<void>* encodedEnd)
    {
        delegate*<void>* begin = (delegate*<void>*)DecodePointer(encodedBegin);
        delegate*<void>* end = (delegate*<void>*)DecodePointer(encodedEnd);
        while (--end >= begin)
        {
            ((delegate*<void>)DecodePointer(*end))();
        }
        Marshal.FreeHGlobal(new IntPtr(begin));
    }
}
