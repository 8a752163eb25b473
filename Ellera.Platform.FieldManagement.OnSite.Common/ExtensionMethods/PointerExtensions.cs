using System.Runtime.InteropServices;

namespace Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;

/// <summary>
/// Provides extension methods for converting memory pointers and byte arrays to structs.
/// Includes methods for type-safe conversions with proper memory management.
/// </summary>
public static class PointerExtensions
{
    #region Methods

    /// <summary>
    /// Converts a memory pointer to a struct of type <typeparamref name="T"/>.
    /// Reads the struct from the memory the pointer refers to; that memory stays the caller's to free.
    /// </summary>
    /// <typeparam name="T">The struct type to convert the pointer to.</typeparam>
    /// <param name="pointer">The memory pointer to convert.</param>
    /// <returns>The struct instance created from the pointer.</returns>
    public static T ToStruct<T>(this IntPtr pointer) 
        where T : struct
    {
        return (T?)Marshal.PtrToStructure(pointer, typeof(T)) ?? new T();
    }

    /// <summary>
    /// Converts a byte array to a struct of type <typeparamref name="T"/>.
    /// Allocates unmanaged memory, copies the byte array to unmanaged memory, converts the pointer to the struct, and ensures memory is freed.
    /// </summary>
    /// <typeparam name="T">The struct type to convert the byte array to.</typeparam>
    /// <param name="bytes">The byte array to convert.</param>
    /// <param name="startIndexOffset">The index in the byte array to start copying from.</param>
    /// <returns>The struct instance created from the byte array.</returns>
    public static T BytesToStruct<T>(this byte[] bytes, int startIndexOffset)
        where T : struct
    {
        var size = Marshal.SizeOf<T>();
        IntPtr ptr = IntPtr.Zero;
        try
        {
            // Exactly size bytes are copied, so bytes must hold at least startIndexOffset + size
            // elements. Otherwise Marshal.Copy throws and nothing is returned.
            ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes, startIndexOffset, ptr, size);
            // A null result falls back to default(T).
            return (T?)Marshal.PtrToStructure(ptr, typeof(T)) ?? new T();
        }
        finally
        {
            // The finally frees the buffer even when the copy or conversion throws. The check
            // skips freeing when allocation itself failed.
            if (ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }

    /// <summary>
    /// Converts a byte array to a struct of type <typeparamref name="T"/>, starting at the beginning of the byte array.
    /// </summary>
    /// <typeparam name="T">The struct type to convert the byte array to.</typeparam>
    /// <param name="bytes">The byte array to convert.</param>
    /// <returns>The struct instance created from the byte array.</returns>
    public static T BytesToStruct<T>(this byte[] bytes)
        where T : struct
    {
        return bytes.BytesToStruct<T>(0);
    }

    #endregion
}
