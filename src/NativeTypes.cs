using System.Runtime.InteropServices;

// The native types that Module1 handles only through pointers. Each is sized for the offsets that
// the code reads; the rest of its layout belongs to the C++ side.
namespace std
{
    // A string: 16 bytes of inline characters or a heap pointer, then the size and the capacity.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct basic_string
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct string_value
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct string_storage
    {
    }

    internal struct bt
    {
    }

    internal struct char_allocator
    {
    }

    internal struct byte_allocator
    {
    }

    internal struct dq
    {
    }

    internal struct error_category
    {
    }

    // The value at 0 and the category pointer at 4.
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct error_code
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct error_condition
    {
    }

    internal struct exception
    {
    }

    internal struct exception_ptr
    {
    }

    internal struct runtime_error
    {
    }

    internal struct system_error
    {
    }

    internal struct _System_error
    {
    }

    internal static class ios_base
    {
        internal struct failure
        {
        }
    }

    internal static class locale
    {
        internal struct id
        {
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct _Container_base12
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct _Iterator_base12
    {
    }
}

namespace msclr.interop.details
{
    // A wide-character buffer: one pointer.
    internal unsafe struct wchar_buffer
    {
        internal char* buffer;
    }

    // A char buffer: one pointer.
    internal unsafe struct char_buffer
    {
        internal sbyte* buffer;
    }
}

// The fixed character fields that CopyField32 ... CopyField256 fill.
namespace CharArrays
{
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct Chars32
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 50)]
    internal struct Chars50
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 2)]
    internal struct Chars2
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 3)]
    internal struct Chars3
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 6)]
    internal struct Chars6
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 5)]
    internal struct Chars5
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 256)]
    internal struct Chars256
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

internal struct _EXCEPTION_POINTERS
{
}

internal struct _s__ThrowInfo
{
}

// The native customer record: eight NUL-terminated fields, at the offsets that ToCustomerInfo reads.
internal unsafe struct NCOACustomer
{
    internal fixed sbyte ListProcessorName[50];
    internal fixed sbyte ListProcessorStreet[50];
    internal fixed sbyte ListProcessorLastLine[80];
    internal fixed sbyte ListProcessorPhone[50];
    internal fixed sbyte MailerName[50];
    internal fixed sbyte MailerStreet[80];
    internal fixed sbyte MailerLastLine[50];
    internal fixed sbyte MailerPhone[50];
}

// The native lookup flags, in the order that ToProcessingSettings reads them; 1 means on.
internal struct NCOALkupSettings
{
    internal int AccumailBeforeNcoa;
    internal int ReturnAllRecords;
    internal int StdStreets;
    internal int UseMixedCase;
    internal int UseAlias;
    internal int CombineSuite;
    internal int EnableDpv;
    internal int EnableRdi;
    internal int ReturnCodeOnlyProcessing;
    internal int EnableNcoa;
    internal int EnableAccumail;
}
