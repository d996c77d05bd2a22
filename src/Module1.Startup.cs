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
    internal static bool la;

    // The default domain is entered.
    [FixedAddressValueType]
    internal static bool lb;

    // The native part is initialised.
    [FixedAddressValueType]
    internal static bool lc;

    // The native part was initialised by this module's start.
    [FixedAddressValueType]
    internal static bool ll;

    // The count of domains that have entered the module.
    [FixedAddressValueType]
    internal static int ld;

    // The module's exit list: capacity, encoded begin and encoded end.
    [FixedAddressValueType]
    internal static uint lp;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* lq;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* lr;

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
    internal static bool rj()
    {
        return true;
    }

    // The module has a native part.
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool rk()
    {
        return true;
    }

    // On .NET the current domain is the default one.
    [SecurityCritical]
    internal static unsafe void rn()
    {
        KeepAliveCallback(null);
    }

    /// <summary>
    /// Runs each phase of the start. Each first sets the message that a failure in it reports.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void sb(LanguageSupport* support)
    {
        moduleFlag = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (moduleFlag)
        {
            lb = true;
        }
        SetMessage((MessageHandle*)support, "The C++ module failed to load during vtable initialization.\n");
        vtableState = Progress.State.Started;
        vtableState = Progress.State.Finished;
        if (moduleFlag)
        {
            SetMessage((MessageHandle*)support, "The C++ module failed to load during native initialization.\n");
            nativeState = Progress.State.Started;
            lc = true;
            if (!IsSafeLoaderState() || __native_startup_state == __enative_startup_state.initializing)
            {
                _amsg_exit(31);
            }
            if (__native_startup_state == __enative_startup_state.uninitialized)
            {
                __native_startup_state = __enative_startup_state.initializing;
                __native_startup_state = __enative_startup_state.initialized;
                ll = true;
            }
            nativeState = Progress.State.Finished;
            SetMessage((MessageHandle*)support, "The C++ module failed to load during process initialization.\n");
            processState = Progress.State.Started;
            _initatexit_m();
            la = true;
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
    internal static unsafe void se()
    {
        if (lb)
        {
            DomainExitCallback(null);
        }
        lb = false;
    }

    [SecurityCritical]
    internal static unsafe void sr(object value)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    [SecuritySafeCritical]
    internal static object ss()
    {
        ValueType handle = GetLockHandle();
        if (handle == null)
        {
            return null;
        }
        return ((GCHandle)handle).Target;
    }

    [SecurityCritical]
    internal static unsafe void st()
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
        RunExitList(lq, lr);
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
