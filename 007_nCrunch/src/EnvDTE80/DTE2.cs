/*
 * Declares DTE2, a ComImport view of the root automation object that extends _DTE with getters for
 * the window collection, events, main window, solution, documents and debugger. Each getter
 * returns a COM interface pointer wrapped in the matching managed interface, and none of them has
 * a setter.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EnvDTE;

namespace EnvDTE80
{
    [Guid("2EE1E9FA-0AFE-4348-A89F-ED9CB45C99CF")]
    [ComImport]
    [DefaultMember("Name")]
    [TypeIdentifier]
    public interface DTE2 : _DTE
    {
        /// <summary>
        /// Redeclared with new so that DTE2 exposes Name under the same dispatch id 0 as _DTE,
        /// keeping it as the default member.
        /// </summary>
        [DispId(0)]
        new string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Dispatch ids must match those of the COM server, because late-bound callers locate each
        /// getter by its id, not by its name.
        /// </summary>
        [DispId(110)]
        Windows Windows
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(110)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(111)]
        Events Events
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(111)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(204)]
        Window MainWindow
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(204)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(209)]
        Solution Solution
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(209)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(220)]
        Documents Documents
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(220)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        [DispId(244)]
        Debugger Debugger
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(244)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
