using System;

internal partial class Module1
{
    /// <summary>
    /// Converts length ANSI characters to a string, through a native wide buffer that is freed on
    /// every path.
    /// </summary>
    internal static unsafe string AnsiToString(sbyte* text, uint length)
    {
        uint size = GetWideSize(text, length);
        msclr.interop.details.wchar_buffer buffer;
        AllocWideBuffer(&buffer, size);
        try
        {
            ConvertToWide(WideBufferPointer(&buffer), size, text, length);
            // The converted characters end at the terminator that ConvertToWide wrote.
            return new string(WideBufferPointer(&buffer));
        }
        finally
        {
            FreeWideBuffer(&buffer);
        }
    }

    /// <summary>
    /// The characters of a string: inline below a capacity of 16, else in the heap block at offset 0.
    /// </summary>
    internal static unsafe sbyte* StringData(std.basic_string* self)
    {
        if (16u <= (uint)(*(int*)((byte*)self + 20)))
        {
            return *(sbyte**)self;
        }
        return (sbyte*)self;
    }

    /// <summary>
    /// Returns the string to its inline form. When built and on the heap, the first newSize
    /// characters move inline before the block is freed.
    /// </summary>
    internal static unsafe void ResetString(std.basic_string* self, bool built, uint newSize)
    {
        uint capacity = (uint)(*(int*)((byte*)self + 20));
        if (built && 16u <= capacity)
        {
            sbyte* block = *(sbyte**)self;
            MoveChars((sbyte*)self, block, newSize);
            DeallocateChars(null, block, capacity + 1u);
        }
        *(int*)((byte*)self + 20) = 15;
        *(int*)((byte*)self + 16) = (int)newSize;
        ((sbyte*)self)[newSize] = 0;
    }

    /// <summary>
    /// Assigns count characters of other from pos on; fewer when other ends first.
    /// </summary>
    internal static unsafe std.basic_string* AssignString(std.basic_string* self, std.basic_string* other, uint pos, uint count)
    {
        uint size = StringSize(other);
        if (size < pos)
        {
            fixed (byte* message = "invalid string position"u8)
            {
                ThrowOutOfRange((sbyte*)message);
            }
        }
        return AssignString(self, StringData(other) + pos, Math.Min(count, size - pos));
    }

    /// <summary>
    /// Assigns count characters from text, growing the heap block when they don't fit.
    /// </summary>
    internal static unsafe std.basic_string* AssignString(std.basic_string* self, sbyte* text, uint count)
    {
        sbyte* data = StringData(self);
        if (IsInside(self, text))
        {
            // The characters already lie in self, so they only move to the front, and at most up
            // to the end of the string.
            count = Math.Min(count, StringSize(self) - (uint)(text - data));
        }
        else
        {
            if (MaxStringSize(self) < count)
            {
                fixed (byte* message = "string too long"u8)
                {
                    ThrowLengthError((sbyte*)message);
                }
            }
            uint capacity = (uint)(*(int*)((byte*)self + 20));
            if (capacity < count)
            {
                uint newCapacity = count | 15u;
                sbyte* block = AllocateChars(null, newCapacity + 1u);
                if (16u <= capacity)
                {
                    DeallocateChars(null, data, capacity + 1u);
                }
                *(sbyte**)self = block;
                *(int*)((byte*)self + 20) = (int)newCapacity;
                data = block;
            }
        }
        MoveChars(data, text, count);
        *(int*)((byte*)self + 16) = (int)count;
        data[count] = 0;
        return self;
    }
}
