using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Common;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo;

namespace SpellBrigadeArcane.Game;

/// <summary>What the game was built to do with one of its methods, from the metadata it ships.</summary>
internal sealed class NativeInfo
{
    public NativeInfo(string label) => Label = label;

    public string Label { get; }
    public IntPtr Code { get; set; }
    public uint Size { get; set; }

    /// <summary>Not null when the game says this method has no code of its own to install.</summary>
    public string? Refusal { get; set; }

    public override string ToString() =>
        Refusal ?? $"native 0x{Code.ToInt64():X}, {Size} bytes";
}

/// <summary>
/// Which part of the game's native code is a given method's, and which part is some other
/// method's. Answered from the metadata the game itself ships, not from running it.
/// </summary>
/// <remarks>
/// A native method's body is not always its own. The compiler merges methods with an
/// identical body, and all of an interface's abstract methods share one body that does
/// nothing. Installing a patch into such code breaks every caller.
///
/// So the general question, asked of any method on any game class: is this one of those?
/// </remarks>
internal static class NativeCode
{
    /// <summary>
    /// Functions shorter than this many bytes are refused as too small to patch.
    /// </summary>
    const uint MinBytes = 16;

    /// <summary>The method's native entry point, ignoring any trampoline the runtime put in.</summary>
    public static unsafe IntPtr Pointer(MethodBase method)
    {
        try
        {
            var field = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method);
            if (field == null) return IntPtr.Zero;
            var info = (IntPtr)field.GetValue(null)!;
            // The first field of the native method info is read as the entry point. Any failure
            // gives zero.
            return info == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(info);
        }
        catch { return IntPtr.Zero; }
    }

    /// <summary>What is known about one of the game's methods.</summary>
    public static NativeInfo Inspect(MethodBase method, string label)
    {
        // The first label passed for a method stays in its cached NativeInfo; later labels don't
        // change it.
        if (Cache.TryGetValue(method, out var cached)) return cached;

        var info = new NativeInfo(label);
        // The result is cached before it is inspected, so refusals and failures are answered from
        // the cache as well.
        Cache[method] = info;

        bool abstractMethod;
        try { info.Code = MethodPointer(method, out abstractMethod); }
        catch (Exception e) { info.Refusal = "native code not found: " + e.GetType().Name + ": " + e.Message; return info; }

        if (info.Code == IntPtr.Zero) { info.Refusal = "no native code"; return info; }

        if (abstractMethod)
        {
            info.Refusal = $"abstract or interface method: 0x{info.Code.ToInt64():X} is a stub " +
                           "shared by all abstract methods with this signature";
            return info;
        }

        // Every label seen at this address is recorded. Abstract methods and methods without code
        // never reach this point, so they never count as owners.
        if (!Owners.TryGetValue(info.Code, out var owners)) Owners[info.Code] = owners = new List<string>();
        if (!owners.Contains(label)) owners.Add(label);

        var code = (ulong)info.Code.ToInt64();
        // This is the x64 unwind lookup. The entry holds the function's begin and end as 32-bit
        // offsets from the image base.
        var entry = RtlLookupFunctionEntry(code, out var picBase, IntPtr.Zero);
        if (entry == IntPtr.Zero)
        {
            // No unwind data at all names a leaf function: one that calls nothing and goes on
            // the caller's stack instead. The compiler shares such code between methods the
            // same way it does with empty ones, so it can't be patched per method either.
            info.Refusal = $"leaf function at 0x{code:X} [{FirstBytes(info.Code)}]: empty or trivial, " +
                           "the compiler shares such code between methods";
            return info;
        }

        var start = picBase + (uint)Marshal.ReadInt32(entry);
        var end = picBase + (uint)Marshal.ReadInt32(entry, 4);
        // For example, base 0x180000000 with offsets 0x1000 and 0x1040 gives 64 bytes.
        info.Size = (uint)(end - start);

        // An address inside some other function is refused even when that function is large.
        if (start != code)
            info.Refusal = $"0x{code:X} is not the start of a function (it starts at 0x{start:X})";
        else if (info.Size < MinBytes)
            info.Refusal = $"tiny function at 0x{code:X} ({info.Size} bytes [{FirstBytes(info.Code)}])";

        return info;
    }

    /// <summary>True when the method's own native code can safely be replaced whole.</summary>
    public static bool CanPatch(MethodBase method, string label, out string why)
    {
        var info = Inspect(method, label);
        // Sharing is judged only from the methods inspected so far. An owner found later makes
        // this false on the next call.
        if (info.Refusal == null && Owners.TryGetValue(info.Code, out var owners) && owners.Count > 1)
        {
            why = $"native code 0x{info.Code.ToInt64():X} is shared with {string.Join(", ", owners.Where(o => o != label))}";
            return false;
        }

        why = info.ToString();
        return info.Refusal == null;
    }

    /// <returns>The method's native code, with <paramref name="isAbstract"/> set for a method with no code of its own.</returns>
    static unsafe IntPtr MethodPointer(MethodBase method, out bool isAbstract)
    {
        isAbstract = false;

        var field = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method);
        if (field == null) throw new InvalidOperationException("not a generated interop method");

        var info = (IntPtr)field.GetValue(null)!;
        if (info == IntPtr.Zero) return IntPtr.Zero;

        // The method's flags carry MethodAttributes.Abstract when it has no body of its own.
        var wrapped = UnityVersionHandler.Wrap((Il2CppMethodInfo*)info);
        isAbstract = ((ushort)wrapped.Flags & (ushort)MethodAttributes.Abstract) != 0;
        return wrapped.MethodPointer;
    }

    static string FirstBytes(IntPtr code)
    {
        try
        {
            var bytes = new byte[8];
            // Eight bytes are read for the log; unreadable memory shows "?".
            Marshal.Copy(code, bytes, 0, bytes.Length);
            return BitConverter.ToString(bytes).Replace('-', ' ');
        }
        catch { return "?"; }
    }

    // The function's start and end, from the runtime's own unwind data for the address given.
    [DllImport("kernel32.dll")]
    static extern IntPtr RtlLookupFunctionEntry(ulong controlPc, out ulong imageBase, IntPtr historyTable);

    static readonly Dictionary<MethodBase, NativeInfo> Cache = new();
    static readonly Dictionary<IntPtr, List<string>> Owners = new();
}
