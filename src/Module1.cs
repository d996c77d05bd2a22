/*
 * Connects native callers to a managed web-service client and supplies the runtime support that
 * native-style code needs. PafStatus, UploadData, DownloadData, ProcessData and CancelNCOAJob take
 * null-terminated byte strings and fixed-layout native records, turn them into managed strings and
 * objects, and call WSBridgeNET.WSBridge. Each of them catches any Exception, shows its message in
 * a message box and returns 0, so native callers only ever receive an int. Underneath are
 * raw-memory helpers for a small-buffer string layout (a 16-byte inline buffer or a heap pointer
 * at offset 0, the size at 16, the capacity at 20), for error-code records and for converting ANSI
 * text to wide text. The rest handles module load and unload: a failure message held in a
 * GCHandle, a domain count, a reference-counted lock, and growable lists of exit function pointers
 * that are stored encoded and that _atexit_helper appends to under that lock.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using CrtImplementationDetails;
using www.jalteria.com.webservices.MuvUpdate;

internal partial class Module1
{
    /// <summary>
    /// DomainUnload sets this to 1 with Interlocked.Exchange, and only the call that sees the old
    /// value 0 runs the teardown. FixedAddressValueType keeps this field, and each field below that
    /// carries it, at one address for its whole lifetime.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitialized;

    /// <summary>
    /// Progress marker that ResetVtableState returns to NotStarted. The other Progress.State fields
    /// below work the same way, each with its own Reset method.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State vtableState;

    /// <summary>
    /// ResetDefaultDomainFlag clears this flag.
    /// </summary>
    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    /// <summary>
    /// ResetNativeState returns this marker to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State nativeState;

    /// <summary>
    /// DomainUnload does nothing while this is 0. ResetInitialized sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int initialized;

    /// <summary>
    /// ResetProcessState returns this marker to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State processState;

    /// <summary>
    /// ResetAppDomainState returns this marker to NotStarted.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress.State appDomainState;

    /// <summary>
    /// Capacity of the app-domain exit list counted in 4-byte entries, not bytes.
    /// _initatexit_app_domain starts it at 32 to match a 128-byte block.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Start of the app-domain exit list, kept only in EncodePointer form. Readers must pass it
    /// through DecodePointer before dereferencing it.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Position one past the last registered entry, also encoded. It equals the start while the
    /// list is empty.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Raw GCHandle value for the lock object, or null when no lock exists. GetLockHandle turns it
    /// back into a GCHandle.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* lockHandle;

    /// <summary>
    /// Counts InitializeLock calls that have not yet been matched by TerminateLock, and the lock
    /// handle is freed when it drops to 0. It is changed with plain arithmetic, so calls that
    /// change it must not overlap.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockRefCount;

    /// <summary>
    /// Paired with EncodePointer below. Every exit-list bound is stored encoded and has to come
    /// back through this call before it is used as an address.
    /// </summary>
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = false, EntryPoint = "DecodePointer", PreserveSig = true, SetLastError = false)]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe extern void* DecodePointer(void* Ptr);

    /// <summary>
    /// _atexit_helper and both _initatexit methods write list bounds only in the form this call
    /// returns.
    /// </summary>
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = false, EntryPoint = "EncodePointer", PreserveSig = true, SetLastError = false)]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe extern void* EncodePointer(void* Ptr);

    /// <summary>
    /// Uses ThisCall, so the first argument is the object being built. CopyException and
    /// DestroyException below follow the same convention.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe std.locale.id* ConstructLocaleId(std.locale.id* p0, uint p1);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern void ThrowBadAlloc();

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe void ThrowLengthError(sbyte* p0);

    /// <summary>
    /// The copy behind the CopyField methods. The second argument is the full destination size in
    /// bytes, including the terminator.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe int strcpy_s(sbyte* p0, uint p1, sbyte* p2);

    /// <summary>
    /// GetWideSize and ConvertToWide both call this with code page 3 and flags 0, so the length one
    /// measures matches what the other writes. Passing a null output buffer and a size of 0 asks
    /// only for the required length.
    /// </summary>
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe int MultiByteToWideChar(uint p0, uint p1, sbyte* p2, int p3, char* p4, int p5);

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe void ThrowOutOfRange(sbyte* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe sbyte* GetSystemErrorText(int p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe sbyte* GetWindowsErrorText(int p0);

    /// <summary>
    /// Single-argument allocation used by AllocateBytes, AllocateChars and AllocateRaw. When it
    /// returns null, they call ThrowBadAlloc.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* @new(uint p0);

    /// <summary>
    /// Allocation behind the wide and char conversion buffers, released through FreeMemory.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* AllocateMemory(uint p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe int __CxxDetectRethrow(void* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// Uses ThisCall: p0 is the exception being constructed and p1 is the source.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe std.exception* CopyException(std.exception* p0, std.exception* p1);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe void FreeMemory(void* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe void* memmove(void* p0, void* p1, uint p2);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe void __ExceptionPtrCopy(void* p0, void* p1);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe void delete(void* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.ThisCall, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe void DestroyException(std.exception* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern double _hypot(double p0, double p1);

    /// <summary>
    /// Passes both arguments straight to the native _hypot and returns its result unchanged.
    /// </summary>
    internal static double hypot(double x, double y)
    {
        return _hypot(x, y);
    }

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* _getFiberPtrId();

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern void _amsg_exit(int p0);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern void Sleep(uint p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern void _cexit();

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, ExactSpelling = false, PreserveSig = true, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig)]
    internal static extern void terminate();

    /// <summary>
    /// Copies other into self through __ExceptionPtrCopy, then returns self so that assignments can
    /// be chained.
    /// </summary>
    [SpecialName]
    internal static unsafe std.exception_ptr* AssignExceptionPtr(std.exception_ptr* self, std.exception_ptr* other)
    {
        __ExceptionPtrCopy(self, other);
        return self;
    }

    /// <summary>
    /// Placement form: it allocates nothing, ignores size and returns where unchanged.
    /// </summary>
    internal static unsafe void* @new(uint size, void* where)
    {
        return where;
    }

    /// <summary>
    /// The matching placement delete does nothing. ConstructBytePointer and its siblings call it
    /// only when their copy throws.
    /// </summary>
    internal static unsafe void delete(void* pointer, void* place)
    {
    }

    /// <summary>
    /// Counts the bytes before the first zero byte, so first must point at a terminated string. An
    /// empty string returns 0 without entering the loop. Example: for "abc", end advances three
    /// times and the result is 3.
    /// </summary>
    internal static unsafe uint StringLength(sbyte* first)
    {
        sbyte* end;
        uint length;
        if (*first == 0)
        {
            length = 0u;
        }
        else
        {
            end = first;
            do
            {
                end += 1;
            }
            while (*end != 0);
            length = (uint)(end - first);
        }
        return length;
    }

    /// <summary>
    /// A zero count returns first1 without calling memmove. Otherwise memmove, which tolerates
    /// overlapping ranges, does the copy and its return value is passed back.
    /// </summary>
    internal static unsafe sbyte* MoveChars(sbyte* first1, sbyte* first2, uint count)
    {
        sbyte* result;
        if (count == 0u)
        {
            result = first1;
        }
        else
        {
            result = (sbyte*)memmove(first1, first2, count);
        }
        return result;
    }

    internal static unsafe void AssignChar(sbyte* left, sbyte* right)
    {
        *left = *right;
    }

    /// <summary>
    /// Copies the first 4 bytes of parent into self. A null parent leaves self as it was.
    /// </summary>
    internal static unsafe void AdoptContainer(std._Iterator_base12* self, std._Container_base12* parent)
    {
        if (parent != null)
        {
            *(int*)self = *(int*)parent;
        }
    }

    [SpecialName]
    internal static unsafe std.bt* AssignBt(std.bt* self, std.bt* other)
    {
        return self;
    }

    /// <summary>
    /// Tears the object down as its std.exception base through DestroyException. The three Destroy
    /// methods for system and I/O errors below do the same.
    /// </summary>
    internal static unsafe void DestroyRuntimeError(std.runtime_error* self)
    {
        DestroyException((std.exception*)self);
    }

    /// <summary>
    /// Compares categories by address, so two distinct category objects are never equal, however
    /// alike their contents.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CategoryEquals(std.error_category* self, std.error_category* other)
    {
        return self == other;
    }

    internal static unsafe int CodeValue(std.error_code* self)
    {
        // An error_code holds its int value at offset 0 and its category pointer at offset 4.
        // CodeCategory and the error_condition helpers read the same layout.
        return *(int*)self;
    }

    internal static unsafe std.error_category* CodeCategory(std.error_code* self)
    {
        return *(std.error_category**)((byte*)self + 4);
    }

    /// <summary>
    /// Writes the value and the category in place and returns self. No other bytes of the record
    /// change.
    /// </summary>
    internal static unsafe std.error_condition* InitCondition(std.error_condition* self, int value, std.error_category* category)
    {
        *(int*)self = value;
        *(std.error_category**)((byte*)self + 4) = category;
        return self;
    }

    internal static unsafe int ConditionValue(std.error_condition* self)
    {
        return *(int*)self;
    }

    internal static unsafe std.error_category* ConditionCategory(std.error_condition* self)
    {
        return *(std.error_category**)((byte*)self + 4);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ConditionEquals(std.error_condition* self, std.error_condition* other)
    {
        // Compares the category slot at offset 4 as a 4-byte int, that is by address, and then the
        // value. Both must match.
        return *(int*)((byte*)self + 4) == *(int*)((byte*)other + 4) && *(int*)self == *(int*)other;
    }

    /// <summary>
    /// Builds the default condition for an error value by pairing errorValue with this category.
    /// The result is written into result, which is also returned.
    /// </summary>
    internal static unsafe std.error_condition* DefaultErrorCondition(std.error_category* self, std.error_condition* result, int errorValue)
    {
        *(int*)result = errorValue;
        *(std.error_category**)((byte*)result + 4) = self;
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CategoryEquivalent(std.error_category* self, std.error_code* code, int errorValue)
    {
        // True only when code belongs to exactly this category and its value equals errorValue.
        // Example: code {5, self} with errorValue 5 gives true, and {5, other} gives false.
        return self == *(std.error_category**)((byte*)code + 4) && *(int*)code == errorValue;
    }

    internal static unsafe void DestroySystemErrorBase(std._System_error* self)
    {
        DestroyException((std.exception*)self);
    }

    internal static unsafe void DestroySystemError(std.system_error* self)
    {
        DestroyException((std.exception*)self);
    }

    internal static unsafe void DestroyIosFailure(std.ios_base.failure* self)
    {
        DestroyException((std.exception*)self);
    }

    /// <summary>
    /// Returns the number of wide characters that count bytes decode to, plus one slot for the
    /// terminator. Example: 3 bytes decoding to 3 characters give 4. Counts above int.MaxValue are
    /// rejected because the API takes int lengths.
    /// </summary>
    internal static unsafe uint GetWideSize(sbyte* str, uint count)
    {
        if (count > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        uint needed = (uint)MultiByteToWideChar(3u, 0u, str, (int)count, null, 0);
        // A zero result is an error only when there was input, so count 0 returns 1, room for the
        // terminator alone.
        if (needed == 0u && count != 0u)
        {
            throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }
        return needed + 1u;
    }

    /// <summary>
    /// Converts into dest and terminates the result. size must leave room for the terminator, as
    /// the value from GetWideSize does.
    /// </summary>
    internal static unsafe void ConvertToWide(char* dest, uint size, sbyte* source, uint count)
    {
        if (size > int.MaxValue || count > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        }
        uint converted = (uint)MultiByteToWideChar(3u, 0u, source, (int)count, dest, (int)size);
        // A result equal to size would leave no slot for the terminator, so it is rejected. A
        // result of 0 is accepted only when size is 1, where the buffer holds nothing but the
        // terminator.
        if (converted >= size || (converted == 0u && size != 1u))
        {
            throw new ArgumentException("Conversion from MultiByte to WideChar failed.  Please check the content of the string and/or locale settings.");
        }
        // Example: with size 4 and three characters converted, dest[3] receives the terminator.
        dest[converted] = '\0';
    }

    /// <summary>
    /// Reads eight null-terminated strings at fixed byte offsets, so this layout must match
    /// NCOACustomer exactly. The gaps give each field's span: for example, 80 bytes from
    /// ListProcessorLastLine at 100 to ListProcessorPhone at 180, and 50 bytes from 180 to
    /// MailerName at 230.
    /// </summary>
    internal static unsafe CustomerInfo ToCustomerInfo(NCOACustomer* from)
    {
        byte* fields = (byte*)from;
        return new CustomerInfo
        {
            ListProcessorName = ToManagedString((sbyte*)fields),
            ListProcessorStreet = ToManagedString((sbyte*)(fields + 50)),
            ListProcessorLastLine = ToManagedString((sbyte*)(fields + 100)),
            ListProcessorPhone = ToManagedString((sbyte*)(fields + 180)),
            MailerName = ToManagedString((sbyte*)(fields + 230)),
            MailerStreet = ToManagedString((sbyte*)(fields + 280)),
            MailerLastLine = ToManagedString((sbyte*)(fields + 360)),
            MailerPhone = ToManagedString((sbyte*)(fields + 410))
        };
    }

    internal static unsafe CustomerProcessingSettingsWeb ToProcessingSettings(NCOALkupSettings* from)
    {
        // Reads eleven consecutive ints. A flag counts as true only when it is exactly 1, so 2 or
        // -1 both map to false.
        int* flags = (int*)from;
        CustomerProcessingSettingsWeb settings = new CustomerProcessingSettingsWeb();
        // Flags 0 to 8 are written through lookup. Flags 9 and 10 are set directly on settings,
        // which is the object returned.
        NcoaLookupSettings lookup = settings;
        lookup.AccumailBeforeNcoa = flags[0] == 1;
        lookup.ReturnAllRecords = flags[1] == 1;
        lookup.StdStreets = flags[2] == 1;
        lookup.UseMixedCase = flags[3] == 1;
        lookup.UseAlias = flags[4] == 1;
        lookup.CombineSuite = flags[5] == 1;
        lookup.EnableDpv = flags[6] == 1;
        lookup.EnableRdi = flags[7] == 1;
        lookup.ReturnCodeOnlyProcessing = flags[8] == 1;
        settings.EnableNcoa = flags[9] == 1;
        settings.EnableAccumail = flags[10] == 1;
        return settings;
    }

    /// <summary>
    /// Returns 1, and writes *enabled as 0 or 1, only when the bridge reports success. On a false
    /// result *enabled is left as the caller set it and 0 is returned. forceEnabled counts as set
    /// only when it equals 1.
    /// </summary>
    internal static unsafe int PafStatus(sbyte* pafId, int* enabled, int forceEnabled)
    {
        bool isEnabled = false;
        try
        {
            if (WSBridgeNET.WSBridge.PafStatus(ToManagedString(pafId), ref isEnabled, forceEnabled == 1))
            {
                *enabled = isEnabled ? 1 : 0;
                return 1;
            }
        }
        catch (Exception ex)
        {
            // The error is shown to the user rather than rethrown, so the native caller sees
            // nothing but the 0.
            global::System.Windows.MessageBox.Show(ex.Message, "PafStatus");
        }
        return 0;
    }

    /// <summary>
    /// Each argument goes through ToManagedString, so a null pointer arrives as a null string.
    /// Returns 1 unless the bridge throws.
    /// </summary>
    internal static unsafe int UploadData(sbyte* address, sbyte* userName, sbyte* passWord, sbyte* pathName, sbyte* zipPathName)
    {
        try
        {
            WSBridgeNET.WSBridge.UploadData(ToManagedString(userName), ToManagedString(passWord), ToManagedString(pathName), ToManagedString(zipPathName));
            return 1;
        }
        catch (Exception ex)
        {
            global::System.Windows.MessageBox.Show(ex.Message, "Upload");
        }
        return 0;
    }

    /// <summary>
    /// Uses the same rule as UploadData: 1 when WSBridge.DownloadData returns without throwing,
    /// otherwise the message is shown and 0 is returned.
    /// </summary>
    internal static unsafe int DownloadData(sbyte* address, sbyte* userName, sbyte* passWord, sbyte* remoteFile, sbyte* zipPathName, sbyte* extractPath)
    {
        try
        {
            WSBridgeNET.WSBridge.DownloadData(ToManagedString(userName), ToManagedString(passWord), ToManagedString(zipPathName), ToManagedString(extractPath));
            return 1;
        }
        catch (Exception ex)
        {
            global::System.Windows.MessageBox.Show(ex.Message, "Download");
        }
        return 0;
    }

    internal static unsafe int ProcessData(sbyte* pathName, sbyte* licenseKey, sbyte* toolkitKey, sbyte* pafId, sbyte* userName, NCOACustomer* custInfo, NCOALkupSettings* settings)
    {
        try
        {
            // Both native records are converted inside the try, so a fault while reading either
            // one is shown under the Process:Start caption and returns 0. On success, the bridge's
            // own int is returned unchanged.
            CustomerProcessingSettingsWeb processingSettings = ToProcessingSettings(settings);
            CustomerInfo customerInfo = ToCustomerInfo(custInfo);
            return WSBridgeNET.WSBridge.ProcessData(ToManagedString(pathName), ToManagedString(licenseKey), ToManagedString(toolkitKey), ToManagedString(pafId), ToManagedString(userName), customerInfo, processingSettings);
        }
        catch (Exception ex)
        {
            global::System.Windows.MessageBox.Show(ex.Message, "Process:Start");
        }
        return 0;
    }

    internal static unsafe int CancelNCOAJob(int jobId, sbyte* licenseKey, sbyte* userName)
    {
        try
        {
            // Maps the bridge's bool to 1 or 0. An exception also gives 0.
            return WSBridgeNET.WSBridge.CancelNCOAJob(jobId, ToManagedString(licenseKey), ToManagedString(userName)) ? 1 : 0;
        }
        catch (Exception ex)
        {
            global::System.Windows.MessageBox.Show(ex.Message, "Cancel");
        }
        return 0;
    }

    /// <summary>
    /// Size (offset 16) and capacity (offset 20) are zeroed before ResetString runs, so it never
    /// sees stale values.
    /// </summary>
    [SpecialName]
    internal static unsafe std.basic_string* ConstructString(std.basic_string* self, std.basic_string* other)
    {
        *(int*)((byte*)self + 16) = 0;
        *(int*)((byte*)self + 20) = 0;
        ResetString(self, false, 0u);
        // Copies from position 0 with a count of uint.MaxValue, the largest count possible, so
        // that all of other is requested.
        AssignString(self, other, 0u, uint.MaxValue);
        return self;
    }

    internal static unsafe std.basic_string* ConstructString(std.basic_string* self)
    {
        *(int*)((byte*)self + 16) = 0;
        *(int*)((byte*)self + 20) = 0;
        ResetString(self, false, 0u);
        return self;
    }

    internal static unsafe std.basic_string* ConstructString(std.basic_string* self, sbyte* text)
    {
        *(int*)((byte*)self + 16) = 0;
        *(int*)((byte*)self + 20) = 0;
        ResetString(self, false, 0u);
        sbyte* end;
        uint length;
        // An empty text skips the loop and assigns zero characters. Otherwise the measured length
        // is passed to AssignString along with the text.
        if (*text == 0)
        {
            length = 0u;
        }
        else
        {
            end = text;
            do
            {
                end += 1;
            }
            while (*end != 0);
            length = (uint)(end - text);
        }
        AssignString(self, text, length);
        return self;
    }

    /// <summary>
    /// Starts self as an empty string, then moves other's contents in through TakeContents, which
    /// resets other afterwards.
    /// </summary>
    internal static unsafe std.basic_string* MoveConstructString(std.basic_string* self, std.basic_string* other)
    {
        *(int*)((byte*)self + 16) = 0;
        *(int*)((byte*)self + 20) = 0;
        ResetString(self, false, 0u);
        TakeContents(self, other);
        return self;
    }

    internal static unsafe void DestroyString(std.basic_string* self)
    {
        // Passes true to ResetString, where every constructor here passes false.
        ResetString(self, true, 0u);
    }

    /// <summary>
    /// size counts wide characters, so the byte request is size times 2. Above int.MaxValue that
    /// doubling would overflow uint, so the request is held at uint.MaxValue instead. Example: size
    /// 10 asks for 20 bytes.
    /// </summary>
    internal static unsafe msclr.interop.details.wchar_buffer* AllocWideBuffer(msclr.interop.details.wchar_buffer* self, uint size)
    {
        uint bytes;
        if (size <= int.MaxValue)
        {
            bytes = size << 1;
        }
        else
        {
            bytes = uint.MaxValue;
        }
        *(void**)self = AllocateMemory(bytes);
        return self;
    }

    internal static unsafe void FreeWideBuffer(msclr.interop.details.wchar_buffer* self)
    {
        FreeMemory(*(void**)self);
    }

    internal static unsafe char* WideBufferPointer(msclr.interop.details.wchar_buffer* self)
    {
        return *(char**)self;
    }

    /// <summary>
    /// Stores the allocated pointer in the buffer's first slot, where CharBufferPointer reads it
    /// and FreeCharBuffer releases it.
    /// </summary>
    internal static unsafe msclr.interop.details.char_buffer* AllocCharBuffer(msclr.interop.details.char_buffer* self, uint size)
    {
        *(void**)self = AllocateMemory(size);
        return self;
    }

    internal static unsafe void FreeCharBuffer(msclr.interop.details.char_buffer* self)
    {
        FreeMemory(*(void**)self);
    }

    internal static unsafe sbyte* CharBufferPointer(msclr.interop.details.char_buffer* self)
    {
        return *(sbyte**)self;
    }

    /// <summary>
    /// Hands the pointer to the caller and nulls the slot, so the buffer no longer points at memory
    /// the caller now owns.
    /// </summary>
    internal static unsafe sbyte* ReleaseCharBuffer(msclr.interop.details.char_buffer* self)
    {
        sbyte* buffer = *(sbyte**)self;
        *(sbyte**)self = null;
        return buffer;
    }

    /// <summary>
    /// Moves other into self by layout. A capacity below 16 means the text lives inline at offset
    /// 0, so size+1 bytes (the text and its terminator) are copied. A larger capacity means only
    /// the heap pointer moves, and other's pointer slot is cleared.
    /// </summary>
    internal static unsafe void TakeContents(std.basic_string* self, std.basic_string* other)
    {
        if ((uint)(*(int*)((byte*)other + 20)) < 16u)
        {
            // Example: other holds "hi" inline with size 2, so 3 bytes are moved.
            uint size = (uint)(*(int*)((byte*)other + 16) + 1);
            if (size != 0u)
            {
                memmove(self, other, size);
            }
        }
        else
        {
            sbyte** target = (sbyte**)self;
            // The flag makes the finally block call the placement delete only when the pointer
            // copy throws. A null self skips the write.
            bool constructed = false;
            try
            {
                if (self != null)
                {
                    *(void**)self = *(void**)other;
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    delete(target, self);
                }
            }
            *(int*)other = 0;
        }
        *(int*)((byte*)self + 16) = *(int*)((byte*)other + 16);
        *(int*)((byte*)self + 20) = *(int*)((byte*)other + 20);
        // other is reset only after its size and capacity have been copied into self, so self
        // keeps the original values.
        ResetString(other, false, 0u);
    }

    /// <summary>
    /// Measures text up to its terminator and assigns that many bytes. An empty text assigns 0
    /// bytes.
    /// </summary>
    internal static unsafe std.basic_string* AssignCString(std.basic_string* self, sbyte* text)
    {
        sbyte* end;
        uint length;
        if (*text == 0)
        {
            length = 0u;
        }
        else
        {
            end = text;
            do
            {
                end += 1;
            }
            while (*end != 0);
            length = (uint)(end - text);
        }
        return AssignString(self, text, length);
    }

    internal static unsafe uint StringSize(std.basic_string* self)
    {
        // The size is the int at offset 16, read back as uint.
        return (uint)(*(int*)((byte*)self + 16));
    }

    internal static unsafe std.char_allocator* InitAllocator(std.char_allocator* self)
    {
        return self;
    }

    /// <summary>
    /// Zeroes only the size and capacity. The 16-byte buffer area keeps whatever it held.
    /// </summary>
    internal static unsafe std.string_value* InitStringValue(std.string_value* self, std.char_allocator* allocator)
    {
        *(int*)((byte*)self + 16) = 0;
        *(int*)((byte*)self + 20) = 0;
        return self;
    }

    internal static unsafe std.byte_allocator* StringAllocator(std.string_value* self, std.byte_allocator* result)
    {
        return result;
    }

    internal static unsafe std.byte_allocator* SelectAllocator(std.byte_allocator* self, std.byte_allocator* result)
    {
        return result;
    }

    /// <summary>
    /// True when ptr points into the current text, that is data &lt;= ptr &lt; data + size. A null
    /// ptr is never inside. Example: with inline data at self and size 5, self+4 is inside and
    /// self+5 is not.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsInside(std.basic_string* self, sbyte* ptr)
    {
        if (ptr != null)
        {
            uint capacity = (uint)(*(int*)((byte*)self + 20));
            sbyte* start;
            // A capacity of 16 or more means offset 0 holds a heap pointer. Below that, the
            // characters start at self.
            if (16u <= capacity)
            {
                start = *(sbyte**)self;
            }
            else
            {
                start = (sbyte*)self;
            }
            if (ptr >= start)
            {
                sbyte* data;
                if (16u <= capacity)
                {
                    data = *(sbyte**)self;
                }
                else
                {
                    data = (sbyte*)self;
                }
                if (data + *(int*)((byte*)self + 16) > ptr)
                {
                    return true;
                }
            }
        }
        return false;
    }

    internal static unsafe std.byte_allocator* InitByteAllocator(std.byte_allocator* self)
    {
        return self;
    }

    internal static unsafe std.byte_allocator* InitByteAllocator(std.byte_allocator* self, std.char_allocator* other)
    {
        return self;
    }

    /// <summary>
    /// count is ignored and the whole block is released with delete.
    /// </summary>
    internal static unsafe void DeallocateBytes(std.byte_allocator* self, sbyte* ptr, uint count)
    {
        delete(ptr);
    }

    internal static unsafe std.char_allocator* RebindAllocator(std.char_allocator* self, std.char_allocator* allocator)
    {
        return self;
    }

    internal static unsafe std.string_storage* InitStringStorage(std.string_storage* self)
    {
        *(int*)((byte*)self + 16) = 0;
        *(int*)((byte*)self + 20) = 0;
        return self;
    }

    internal static unsafe uint MaxStringSize(std.basic_string* self)
    {
        // One less than uint.MaxValue. self is not read.
        return 4294967294u;
    }

    internal static unsafe std.char_allocator* SelectCharAllocator(std.char_allocator* self, std.char_allocator* result)
    {
        return result;
    }

    [SpecialName]
    internal static unsafe std.char_allocator* CopyAllocator(std.char_allocator* self, std.char_allocator* other)
    {
        return self;
    }

    internal static unsafe void DeallocateChars(std.char_allocator* self, sbyte* ptr, uint count)
    {
        delete(ptr);
    }

    [SpecialName]
    internal static unsafe std.dq* AssignDq(std.dq* self, std.dq* other)
    {
        return self;
    }

    internal static unsafe sbyte* AllocateBytes(std.byte_allocator* self, uint count)
    {
        void* memory = null;
        if (count != 0u)
        {
            if (uint.MaxValue < count || (memory = @new(count)) == null)
            {
                ThrowBadAlloc();
                return null;
            }
        }
        return (sbyte*)memory;
    }

    internal static unsafe uint MaxByteCount(std.byte_allocator* self)
    {
        return uint.MaxValue;
    }

    /// <summary>
    /// Follows the same zero-count and ThrowBadAlloc rules as AllocateBytes.
    /// </summary>
    internal static unsafe sbyte* AllocateChars(std.char_allocator* self, uint count)
    {
        void* memory = null;
        if (count != 0u)
        {
            if (uint.MaxValue < count || (memory = @new(count)) == null)
            {
                ThrowBadAlloc();
                return null;
            }
        }
        return (sbyte*)memory;
    }

    internal static unsafe uint AllocatorMaxSize(std.char_allocator* allocator)
    {
        return uint.MaxValue;
    }

    internal static unsafe uint MaxCharCount(std.char_allocator* self)
    {
        return uint.MaxValue;
    }

    /// <summary>
    /// Copies into a 32-byte field. The limit includes the terminator, so at most 31 characters
    /// fit. The strcpy_s result is returned to the caller.
    /// </summary>
    internal static unsafe int CopyField32(CharArrays.Chars32* destination, sbyte* source)
    {
        return strcpy_s((sbyte*)destination, 32u, source);
    }

    /// <summary>
    /// A null pointer yields null, not an empty string. Otherwise bytes are counted up to the
    /// terminator and the count goes to AnsiToString. Example: "abc" gives length 3, and "" gives
    /// 0.
    /// </summary>
    internal static unsafe string ToManagedString(sbyte* text)
    {
        string result;
        if (text == null)
        {
            result = null;
        }
        else
        {
            sbyte* end = text;
            if (*text != 0)
            {
                do
                {
                    end += 1;
                }
                while (*end != 0);
            }
            int length = (int)(end - text);
            result = AnsiToString(text, (uint)length);
        }
        return result;
    }

    /// <summary>
    /// A 50-byte field holds up to 49 characters plus the terminator.
    /// </summary>
    internal static unsafe int CopyField50(CharArrays.Chars50* destination, sbyte* source)
    {
        return strcpy_s((sbyte*)destination, 50u, source);
    }

    /// <summary>
    /// A 2-byte field holds a single character plus the terminator.
    /// </summary>
    internal static unsafe int CopyField2(CharArrays.Chars2* destination, sbyte* source)
    {
        return strcpy_s((sbyte*)destination, 2u, source);
    }

    /// <summary>
    /// A 3-byte field holds two characters plus the terminator. The 6-, 5- and 256-byte versions
    /// below follow the same rule.
    /// </summary>
    internal static unsafe int CopyField3(CharArrays.Chars3* destination, sbyte* source)
    {
        return strcpy_s((sbyte*)destination, 3u, source);
    }

    internal static unsafe int CopyField6(CharArrays.Chars6* destination, sbyte* source)
    {
        return strcpy_s((sbyte*)destination, 6u, source);
    }

    internal static unsafe int CopyField5(CharArrays.Chars5* destination, sbyte* source)
    {
        return strcpy_s((sbyte*)destination, 5u, source);
    }

    internal static unsafe int CopyField256(CharArrays.Chars256* destination, sbyte* source)
    {
        return strcpy_s((sbyte*)destination, 256u, source);
    }

    internal static unsafe std.basic_string* ForwardString(std.basic_string* value)
    {
        return value;
    }

    /// <summary>
    /// Copies the pointer value into the slot at ptr, and a null ptr skips the write. The
    /// constructed flag makes the finally block call the placement delete only when the copy threw
    /// before finishing.
    /// </summary>
    internal static unsafe void ConstructBytePointer(std.byte_allocator* self, sbyte** ptr, sbyte** value)
    {
        sbyte** target = ptr;
        bool constructed = false;
        try
        {
            if (ptr != null)
            {
                *(void**)ptr = *(void**)value;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(target, ptr);
            }
        }
    }

    /// <summary>
    /// A raw pointer slot needs no teardown, so this does nothing.
    /// </summary>
    internal static unsafe void DestroyBytePointer(std.byte_allocator* self, sbyte** ptr)
    {
    }

    internal static unsafe sbyte* ForwardChars(sbyte* value)
    {
        return value;
    }

    /// <summary>
    /// Follows the same zero-count and ThrowBadAlloc rules as AllocateBytes.
    /// </summary>
    internal static unsafe sbyte* AllocateRaw(uint count, sbyte* hint)
    {
        void* memory = null;
        if (count != 0u)
        {
            if (uint.MaxValue < count || (memory = @new(count)) == null)
            {
                ThrowBadAlloc();
                return null;
            }
        }
        return (sbyte*)memory;
    }

    internal static unsafe sbyte** ForwardPointer(sbyte** value)
    {
        return value;
    }

    /// <summary>
    /// Works like ConstructBytePointer but is reached through a char allocator.
    /// </summary>
    internal static unsafe void ConstructCharPointer(std.char_allocator* allocator, sbyte** ptr, sbyte** value)
    {
        sbyte** target = ptr;
        bool constructed = false;
        try
        {
            if (ptr != null)
            {
                *(void**)ptr = *(void**)value;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(target, ptr);
            }
        }
    }

    internal static unsafe void DestroyCharPointer(std.char_allocator* allocator, sbyte** ptr)
    {
    }

    /// <summary>
    /// Works like ConstructBytePointer. The allocator argument is not read.
    /// </summary>
    internal static unsafe void ConstructPointer(std.char_allocator* self, sbyte** ptr, sbyte** value)
    {
        sbyte** target = ptr;
        bool constructed = false;
        try
        {
            if (ptr != null)
            {
                *(void**)ptr = *(void**)value;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(target, ptr);
            }
        }
    }

    internal static unsafe void DestroyPointer(std.char_allocator* self, sbyte** ptr)
    {
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasDllMainReason()
    {
        // The value uint.MaxValue marks that no loader reason has been recorded.
        return __native_dllmain_reason != uint.MaxValue;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsProcessAttach()
    {
        return __native_dllmain_reason == 1u;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsProcessDetach()
    {
        return __native_dllmain_reason == 0u;
    }

    /// <summary>
    /// Safe when no reason is recorded, or when the reason is neither 1 nor 0, the two values that
    /// IsProcessAttach and IsProcessDetach test for.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeLoaderState()
    {
        if (__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }
        return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
    }

    internal static void ThrowNestedLoadException(Exception innerException, Exception nestedException)
    {
        // Carries both the failure that started cleanup and the one raised during it.
        // nestedException may be null for a throw that was not an Exception.
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void ThrowLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterUnloadHandler(EventHandler handler)
    {
        // Hands the handler to ModuleUninitializer. RegisterUnloadEvents registers DomainUnload
        // through this method.
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    [SecuritySafeCritical]
    internal static unsafe Guid ToGuid(_GUID* guid)
    {
        byte* bytes = (byte*)guid;
        // Reads the 16-byte native GUID field by field: a 4-byte value, two 2-byte values and
        // eight single bytes, all in machine byte order.
        return new Guid(*(uint*)bytes, *(ushort*)(bytes + 4), *(ushort*)(bytes + 6), bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]);
    }

    [SecuritySafeCritical]
    internal static unsafe int KeepAliveCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        // Ignores cookie and always returns 0.
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitializationPending()
    {
        // Pending when per-process setup exists but has not run, or when native setup exists, has
        // not run, and the native startup state is still uninitialized.
        return HasPerProcess() && !initializedPerProcess || HasNative() && !initializedNative && __native_startup_state == __enative_startup_state.uninitialized;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetDomainInitFlag()
    {
        return defaultDomainEntered;
    }

    /// <summary>
    /// Each Reset method here returns one flag or state to its starting value and leaves the others
    /// alone.
    /// </summary>
    internal static void ResetInitialized()
    {
        initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        uninitialized = 0;
    }

    internal static void ResetDefaultDomainFlag()
    {
        isDefaultDomain = false;
    }

    internal static void ResetProcessState()
    {
        processState = Progress.State.NotStarted;
    }

    internal static void ResetNativeState()
    {
        nativeState = Progress.State.NotStarted;
    }

    internal static void ResetAppDomainState()
    {
        appDomainState = Progress.State.NotStarted;
    }

    internal static void ResetVtableState()
    {
        vtableState = Progress.State.NotStarted;
    }

    [SecurityCritical]
    internal static unsafe void InitializeDefaultDomain(LanguageSupport* support)
    {
        // The message is set before the call, so if the call fails Initialize reports this text.
        SetMessage((MessageHandle*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        DoCallBackInDefaultDomain();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void RegisterUnloadEvents(LanguageSupport* support)
    {
        // The message is replaced first, so a failure while registering the handler is reported
        // with this text.
        SetMessage((MessageHandle*)support, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUnloadHandler(new EventHandler(DomainUnload));
    }

    [SecurityCritical]
    internal static void InvokeAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Resets the startup flags so a later load starts from a clean state. _cexit runs only when
    /// initializedNativeFromStart was set.
    /// </summary>
    [SecurityCritical]
    internal static unsafe int DomainExitCallback(void* cookie)
    {
        _exit_callback();
        initializedPerProcess = false;
        if (initializedNativeFromStart)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.uninitialized;
            initializedNativeFromStart = false;
        }
        // initializedNative is cleared in every case, even when native startup was not begun here.
        initializedNative = false;
        return 0;
    }

    [SecurityCritical]
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        // Runs only after initialization, and only once: Interlocked.Exchange returns the old
        // value, so a second unload sees 1 and stops. The app exit callback always runs before the
        // default domain is uninitialized.
        if (initialized != 0 && Interlocked.Exchange(ref uninitialized, 1) == 0)
        {
            // The domain that brings domainCount to 0 is the one that tears down the default
            // domain.
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            InvokeAppExitCallback();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal static unsafe void Cleanup(LanguageSupport* support, Exception innerException)
    {
        try
        {
            // Undoes the domainCount increment made in Initialize. Any failure here is rethrown as
            // a nested load exception that carries both the original failure and this one. The
            // second catch covers throws that are not Exception objects.
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            InvokeAppExitCallback();
            if (lastDomain)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception ex)
        {
            ThrowNestedLoadException(innerException, ex);
        }
        catch
        {
            ThrowNestedLoadException(innerException, null);
        }
    }

    [SecurityCritical]
    internal static unsafe LanguageSupport* ConstructLanguageSupport(LanguageSupport* self)
    {
        // Allocates the GCHandle that holds the load-failure message. DestroyLanguageSupport must
        // be called to free it.
        AllocHandle((MessageHandle*)self);
        return self;
    }

    [SecurityCritical]
    internal static unsafe void DestroyLanguageSupport(LanguageSupport* self)
    {
        // Frees the message handle. GetMessage and SetMessage must not be used on self after this.
        FreeHandle((MessageHandle*)self);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void Initialize(LanguageSupport* support)
    {
        // Records whether domainCount was incremented, so Cleanup runs only when there is an
        // increment to undo.
        bool entered = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetMessage((MessageHandle*)support, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                // Placing the increment in the finally block of a constrained region keeps the
                // increment and entered = true together even if the thread is aborted.
                Interlocked.Increment(ref domainCount);
                entered = true;
            }
            RunInitializationPhases(support);
        }
        catch (Exception ex)
        {
            if (entered)
            {
                Cleanup(support, ex);
            }
            // Reports the message most recently stored by SetMessage, for example by
            // InitializeDefaultDomain or RegisterUnloadEvents, with the caught exception as the
            // inner one.
            ThrowLoadException(GetMessage((MessageHandle*)support), ex);
        }
        catch
        {
            if (entered)
            {
                Cleanup(support, null);
            }
            ThrowLoadException(GetMessage((MessageHandle*)support), null);
        }
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe MessageHandle* AllocHandle(MessageHandle* self)
    {
        // A normal GCHandle with no target yet. Its IntPtr goes into the first pointer-sized slot
        // of self, where SetMessage and GetMessage read it back.
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(void**)self = handle.ToPointer();
        return self;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeHandle(MessageHandle* self)
    {
        // Frees the handle and then zeroes the first 4 bytes of the slot.
        IntPtr pointer = new IntPtr(*(void**)self);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)self = 0;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe MessageHandle* SetMessage(MessageHandle* self, string message)
    {
        IntPtr pointer = new IntPtr(*(void**)self);
        GCHandle handle = (GCHandle)pointer;
        // Pointing the handle at the string keeps the string alive without pinning it.
        handle.Target = message;
        return self;
    }

    [SecuritySafeCritical]
    internal static unsafe string GetMessage(MessageHandle* self)
    {
        IntPtr pointer = new IntPtr(*(void**)self);
        GCHandle handle = (GCHandle)pointer;
        // The cast requires that the target was last set to a string.
        return (string)handle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ValueType GetLockHandle()
    {
        // Returns the GCHandle boxed as a ValueType, or null when no lock handle is stored.
        if (lockHandle != null)
        {
            IntPtr value = new IntPtr(lockHandle);
            return GCHandle.FromIntPtr(value);
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void SetLockObject(object value)
    {
        // Clears the old value before AllocLockHandle stores the new one.
        lockHandle = null;
        AllocLockHandle(value);
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        return GetLockObject() != null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void AddLockReference()
    {
        // The first reference creates the lock object and resets the count to 0, then every call
        // adds 1. Example: two InitializeLock calls on a fresh module leave lockRefCount at 2.
        if (!IsLockInitialized())
        {
            SetLockObject(new object());
            lockRefCount = 0;
        }
        lockRefCount = lockRefCount + 1;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ReleaseLockReference()
    {
        // Releases must match adds, because the handle is freed only when the count reaches
        // exactly 0.
        lockRefCount = lockRefCount - 1;
        if (lockRefCount == 0)
        {
            FreeLockHandle();
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void EnterLock()
    {
        // Expects GetLockObject to return a lock object. TryEnterLock checks for one before
        // calling this.
        Monitor.Enter(GetLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        // Returns false without blocking when no lock object exists, and callers treat that as
        // failure.
        bool result = false;
        if (IsLockInitialized())
        {
            EnterLock();
            result = true;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitLock()
    {
        // Mirrors TryEnterLock: with no lock object, nothing is exited and false is returned.
        bool result = false;
        if (IsLockInitialized())
        {
            ExitLock();
            result = true;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeLock()
    {
        // Adds the reference first, so the result is true whenever a lock object exists
        // afterwards.
        AddLockReference();
        return IsLockInitialized();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void TerminateLock()
    {
        ReleaseLockReference();
    }

    /// <summary>
    /// Appends func to an exit list whose bounds are stored encoded. Returns 0 on success, and -1
    /// for a null func, for no lock, or when memory runs out. Each entry is 4 bytes, so byte counts
    /// are divided by 4.
    /// </summary>
    [SecurityCritical]
    internal static unsafe int _atexit_helper(delegate*<void> func, uint* __pexit_list_size, delegate*<void>** __ponexitend_e, delegate*<void>** __ponexitbegin_e)
    {
        delegate*<void> registered = null;
        if (func == null)
        {
            return -1;
        }
        if (TryEnterLock())
        {
            try
            {
                try
                {
                    delegate*<void>* begin = (delegate*<void>*)DecodePointer(*(void**)__ponexitbegin_e);
                    delegate*<void>* end = (delegate*<void>*)DecodePointer(*(void**)__ponexitend_e);
                    // used is a byte distance, and used >> 2 is the number of entries registered
                    // so far.
                    int used = (int)((byte*)end - (byte*)begin);
                    // Grows when the list is full, that is when entries > size - 1. Example: size
                    // 32 with 32 entries gives 31 < 32, so the list grows.
                    if (*__pexit_list_size - 1u < (uint)used >> 2)
                    {
                        try
                        {
                            // Doubles the block, adding at most 2048 bytes. Example: size 32 is
                            // 128 bytes, so grow is 128, the block becomes 256 bytes and the size
                            // becomes 32 + 32 = 64.
                            uint bytes = *__pexit_list_size * 4u;
                            uint grow;
                            if (bytes < 2048u)
                            {
                                grow = bytes;
                            }
                            else
                            {
                                grow = 2048u;
                            }
                            IntPtr block = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(bytes + grow)));
                            // end is rebuilt from the saved byte offset because ReAllocHGlobal may
                            // move the block.
                            end = (delegate*<void>*)((byte*)block.ToPointer() + used);
                            begin = (delegate*<void>*)block.ToPointer();
                            uint count = *__pexit_list_size;
                            uint added;
                            // Growth is capped at 512 entries, which matches the 2048-byte cap at
                            // 4 bytes each.
                            if (512u < count)
                            {
                                added = 512u;
                            }
                            else
                            {
                                added = count;
                            }
                            *__pexit_list_size = count + added;
                        }
                        catch (OutOfMemoryException)
                        {
                            // Fallback after the doubling fails: grow by only 16 bytes, which is
                            // four entries. If this also throws, the outer catch leaves registered
                            // null and -1 is returned.
                            IntPtr block = Marshal.ReAllocHGlobal(new IntPtr(begin), new IntPtr((int)(*__pexit_list_size * 4u + 16u)));
                            end = (delegate*<void>*)((byte*)block.ToPointer() + ((byte*)end - (byte*)begin));
                            begin = (delegate*<void>*)block.ToPointer();
                            *__pexit_list_size = *__pexit_list_size + 4u;
                        }
                    }
                    *end = func;
                    end++;
                    // Marks success. It is checked after the lock has been released.
                    registered = func;
                    *__ponexitbegin_e = (delegate*<void>*)EncodePointer(begin);
                    *__ponexitend_e = (delegate*<void>*)EncodePointer(end);
                }
                catch (OutOfMemoryException)
                {
                }
            }
            finally
            {
                // Released in finally, so the lock is exited even when the list update throws.
                TryExitLock();
            }
            if (registered != null)
            {
                return 0;
            }
        }
        return -1;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (InitializeLock())
        {
            // 128 bytes gives room for 32 four-byte entries. begin and end start equal because the
            // list is empty. When the lock cannot be set up, nothing is allocated and 0 is
            // returned.
            IntPtr block = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (delegate*<void>*)EncodePointer(block.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        // Unlike _initatexit_m, this returns 1 even when InitializeLock fails, and in that case
        // leaves the list fields unchanged.
        if (InitializeLock())
        {
            IntPtr block = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(block.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // Takes the module that contains ThisModule, so method tokens are resolved against this
        // module.
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        ModuleHandle module = GetThisModuleHandle();
        // The argument carries a metadata method token in a function-pointer type. It is cast to
        // int, resolved in this module and replaced by the method's actual entry point.
        RuntimeMethodHandle method = module.ResolveMethodHandle((int)methodToken);
        IntPtr pointer = method.GetFunctionPointer();
        return (delegate*<void*>)pointer.ToPointer();
    }
}
