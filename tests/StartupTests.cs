/*
 * Tests check that the module is fully started once loaded, that exit callbacks registered on the
 * domain and module lists run in order when the unload handler is called, and that native ANSI
 * text converts to managed strings. Exit callbacks append labels to a shared static list, which
 * the unload test then compares as a whole.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CrtImplementationDetails;
using Xunit;

public class StartupTests
{
    /// <summary>
    /// Holds, in call order, the label of each exit callback that ran.
    /// </summary>
    private static readonly List<string> exits = new List<string>();

    private static void ModuleExit()
    {
        exits.Add("module");
    }

    private static void FirstDomainExit()
    {
        exits.Add("domain first");
    }

    private static void LastDomainExit()
    {
        exits.Add("domain last");
    }

    /// <summary>
    /// Expects a zero result from registering func on the list described by the size, end and begin
    /// pointers, which the caller must keep pinned.
    /// </summary>
    private static unsafe void AddExit(delegate*<void> func, uint* size, delegate*<void>** end, delegate*<void>** begin)
    {
        // The callers of _atexit_helper store each entry encoded.
        Assert.Equal(0, Module1._atexit_helper((delegate*<void>)Module1.EncodePointer(func), size, end, begin));
    }

    [Fact]
    public unsafe void ModuleStartsOnLoadAndShutsDownOnUnload()
    {
        Assert.Equal(1, Module1.initialized);
        Assert.Equal(new[] { Progress.State.Finished, Progress.State.Finished, Progress.State.Finished, Progress.State.Finished }, new[] { Module1.vtableState, Module1.nativeState, Module1.processState, Module1.appDomainState });
        Assert.True(Module1.initializedPerProcess && Module1.defaultDomainEntered && Module1.initializedNative && Module1.initializedNativeFromStart);
        Assert.Equal(__enative_startup_state.initialized, Module1.__native_startup_state);
        Assert.Equal(new[] { 32u, 32u }, new[] { Module1.__exit_list_size, Module1.__exit_list_size_app_domain });
        Assert.NotNull(Module1.GetLockObject());

        // Pinning keeps these static fields' addresses valid while the helper writes through them.
        fixed (uint* size = &Module1.__exit_list_size)
        fixed (delegate*<void>** begin = &Module1.__onexitbegin_m, end = &Module1.__onexitend_m)
        {
            AddExit(&ModuleExit, size, end, begin);
        }
        fixed (uint* size = &Module1.__exit_list_size_app_domain)
        fixed (delegate*<void>** begin = &Module1.__onexitbegin_app_domain, end = &Module1.__onexitend_app_domain)
        {
            AddExit(&FirstDomainExit, size, end, begin);
            AddExit(&LastDomainExit, size, end, begin);
        }
        // Calling the handler directly with a null sender runs the shutdown path inside this test.
        Module1.DomainUnload(null, EventArgs.Empty);

        // The domain's list runs before the module's, each last added first.
        Assert.Equal(new[] { "domain last", "domain first", "module" }, exits);
        Assert.False(Module1.initializedPerProcess || Module1.defaultDomainEntered || Module1.initializedNative || Module1.initializedNativeFromStart);
        Assert.Equal(__enative_startup_state.uninitialized, Module1.__native_startup_state);
        Assert.Null(Module1.GetLockObject());
    }

    [Fact]
    public unsafe void ToManagedStringConvertsNativeText()
    {
        // A null pointer gives null, while an empty native string gives an empty managed string.
        Assert.Null(Module1.ToManagedString(null));
        IntPtr empty = Marshal.StringToHGlobalAnsi("");
        IntPtr text = Marshal.StringToHGlobalAnsi("Jane Doe, 1 Elm St");
        Assert.Equal("", Module1.ToManagedString((sbyte*)empty));
        Assert.Equal("Jane Doe, 1 Elm St", Module1.ToManagedString((sbyte*)text));
        // Both buffers are freed only after the conversions have read them.
        Marshal.FreeHGlobal(empty);
        Marshal.FreeHGlobal(text);
    }
}
