/*
 * Declares managed views of the COM automation interfaces from the EnvDTE library: project items,
 * projects, windows and the root _DTE object. It also declares delegate types for solution events
 * and two debugger enums. Each interface is a ComImport type whose members carry dispatch ids and
 * marshalling rules, and calls are routed by the runtime to the underlying COM object rather than
 * to managed bodies. The collections expose an indexed Item lookup, and two of them also expose an
 * enumerator that the runtime adapts from COM enumeration.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EnvDTE
{
    /// <summary>
    /// The Guid must equal the COM interface id; with ComImport and TypeIdentifier, the runtime
    /// treats this interface as the same type as any other equivalent declaration carrying this
    /// Guid.
    /// </summary>
    [Guid("0B48100A-473E-433C-AB8F-66B9739AB620")]
    [DefaultMember("Name")]
    [ComImport]
    [TypeIdentifier]
    public interface ProjectItem
    {
        /// <summary>
        /// Dispatch id 0 is the default member, which matches DefaultMember naming Name; the value
        /// crosses to COM as a BSTR in both directions.
        /// </summary>
        [DispId(0)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        [DispId(120)]
        Project SubProject
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(120)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [TypeIdentifier]
    [Guid("8E2F1269-185E-43C7-8899-950AD2769CCF")]
    [DefaultMember("Item")]
    [ComImport]
    public interface ProjectItems : IEnumerable
    {
        /// <summary>
        /// UnmanagedType.Struct sends index as a VARIANT, so the caller may pass any value a
        /// VARIANT can hold, such as an integer position or a string; the result arrives as a COM
        /// interface pointer wrapped as ProjectItem.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0)]
        ProjectItem Item([In] [MarshalAs(UnmanagedType.Struct)] object index);
        /// <summary>
        /// Dispatch id -4 is the standard id for a collection's enumerator; the custom marshaler
        /// turns the returned COM enumerator into an IEnumerator, which is what lets foreach walk
        /// the collection. The new keyword makes this marshalled method replace
        /// IEnumerable.GetEnumerator.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }
    [Guid("E3EC0ADD-31B3-461F-8303-8A5E6931257A")]
    [DefaultMember("Item")]
    [ComImport]
    [TypeIdentifier]
    public interface Projects : IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Project Item([In] [MarshalAs(UnmanagedType.Struct)] object index);
        /// <summary>
        /// An int needs no MarshalAs because it maps directly to a 32-bit COM integer.
        /// </summary>
        [DispId(10)]
        int Count
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(10)]
            get;
        }
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [Guid("0BEAB46B-4C07-4F94-A8D7-1626020E4E53")]
    [ComImport]
    [DefaultMember("Caption")]
    [TypeIdentifier]
    public interface Window
    {
        [DispId(120)]
        int HWnd
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(120)]
            get;
        }

        /// <summary>
        /// Marshalled as IDispatch, so the result is a late-bound COM object that the caller must
        /// cast to the interface it expects.
        /// </summary>
        [DispId(123)]
        object Object
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(123)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }

        [DispId(0)]
        string Caption
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
    [DefaultMember("Item")]
    [Guid("2294311A-B7BC-4789-B365-1C15FF2CD17C")]
    [TypeIdentifier]
    [ComImport]
    public interface Windows : IEnumerable
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Window Item([In] [MarshalAs(UnmanagedType.Struct)] object index);
    }

    [Guid("04A72314-32E9-48E2-9B87-A63603454F3E")]
    [DefaultMember("Name")]
    [TypeIdentifier]
    [ComImport]
    public interface _DTE
    {
        [DispId(0)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }

    /// <summary>
    /// Delegates carry no Guid, so TypeIdentifier takes a scope id and a full type name, and
    /// equivalence is matched on that pair; event arguments are marshalled as an interface pointer
    /// and as BSTR strings.
    /// </summary>
    [TypeIdentifier("80cc9f66-e7d8-4ddd-85b6-d9e6cd0e93e2", "EnvDTE._dispSolutionEvents_ProjectAddedEventHandler")]
    public delegate void _dispSolutionEvents_ProjectAddedEventHandler([In] [MarshalAs(UnmanagedType.Interface)] Project Project);

    [TypeIdentifier("80cc9f66-e7d8-4ddd-85b6-d9e6cd0e93e2", "EnvDTE._dispSolutionEvents_ProjectRemovedEventHandler")]
    public delegate void _dispSolutionEvents_ProjectRemovedEventHandler([In] [MarshalAs(UnmanagedType.Interface)] Project Project);

    [TypeIdentifier("80cc9f66-e7d8-4ddd-85b6-d9e6cd0e93e2", "EnvDTE._dispSolutionEvents_ProjectRenamedEventHandler")]
    public delegate void _dispSolutionEvents_ProjectRenamedEventHandler([In] [MarshalAs(UnmanagedType.Interface)] Project Project, [In] [MarshalAs(UnmanagedType.BStr)] string OldName);

    [TypeIdentifier("80cc9f66-e7d8-4ddd-85b6-d9e6cd0e93e2", "EnvDTE._dispSolutionEvents_OpenedEventHandler")]
    public delegate void _dispSolutionEvents_OpenedEventHandler();

    [TypeIdentifier("80cc9f66-e7d8-4ddd-85b6-d9e6cd0e93e2", "EnvDTE._dispSolutionEvents_AfterClosingEventHandler")]
    public delegate void _dispSolutionEvents_AfterClosingEventHandler();

    [TypeIdentifier("80cc9f66-e7d8-4ddd-85b6-d9e6cd0e93e2", "EnvDTE._dispSolutionEvents_RenamedEventHandler")]
    public delegate void _dispSolutionEvents_RenamedEventHandler([In] [MarshalAs(UnmanagedType.BStr)] string OldName);

    [TypeIdentifier("80cc9f66-e7d8-4ddd-85b6-d9e6cd0e93e2", "EnvDTE.dbgBreakpointConditionType")]
    [Guid("2A594772-C146-11D2-8AD1-00C04F79E479")]
    public enum dbgBreakpointConditionType
    {
        /// <summary>
        /// Values start at 1, so default(dbgBreakpointConditionType), which is 0, matches no named
        /// member.
        /// </summary>
        dbgBreakpointConditionTypeWhenTrue = 1,
        dbgBreakpointConditionTypeWhenChanged = 2,
    }

    [Guid("3A3329CE-C146-11D2-8AD1-00C04F79E479")]
    [TypeIdentifier("80cc9f66-e7d8-4ddd-85b6-d9e6cd0e93e2", "EnvDTE.dbgHitCountType")]
    public enum dbgHitCountType
    {
        /// <summary>
        /// The same applies here: 0, the default value, is not a named member of dbgHitCountType.
        /// </summary>
        dbgHitCountTypeNone = 1,
        dbgHitCountTypeEqual = 2,
        dbgHitCountTypeGreaterOrEqual = 3,
        dbgHitCountTypeMultiple = 4,
    }
}
