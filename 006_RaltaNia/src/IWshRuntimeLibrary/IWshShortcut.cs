/*
 * Declares the Windows Script Host shortcut COM interface so managed code can set a shortcut's
 * target, window style and working directory, then persist them with Save. Calls bind by vtable
 * slot, so member order and the gap placeholders must match the COM interface exactly, along with
 * the DispIds.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// TypeIdentifier with this Guid lets the runtime treat this embedded declaration as the same
    /// COM interface wherever else it is declared.
    /// </summary>
    [TypeIdentifier, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), ComImport]
    [DefaultMember("FullName")]
    public interface IWshShortcut
    {
        [DispId(0)]
        string FullName
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Reserves nine vtable slots between FullName and TargetPath so the following members bind
        /// at their correct offsets; removing it would send every later call to the wrong COM
        /// method.
        /// </summary>
        [SpecialName]
        void _VtblGap1_9();

        [DispId(0x3ed)]
        string TargetPath
        {
            [DispId(0x3ed)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [DispId(0x3ed)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(0x3ee)]
        int WindowStyle
        {
            [DispId(0x3ee)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [param: In]
            [DispId(0x3ee)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(0x3ef)]
        string WorkingDirectory
        {
            [DispId(0x3ef)]
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            [DispId(0x3ef)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Reserves one slot after WorkingDirectory so that Save lands on its own slot rather than
        /// the one before it.
        /// </summary>
        [SpecialName]
        void _VtblGap2_1();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x7d1)]
        void Save();
    }
}
