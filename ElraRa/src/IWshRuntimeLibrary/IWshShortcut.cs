/*
 * Declares a COM interface for a Windows shell shortcut. Through it, managed code can read the
 * shortcut's full name, read and set its description, icon location, target path and working
 * directory, and write it out with Save. Every member carries a dispatch id and marshals strings
 * as BSTR. Every accessor and the method are InternalCall, so they have no managed bodies, and the
 * runtime forwards each call to the underlying COM object.
 */
using ElraRa;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// TypeIdentifier, combined with ComImport and the Guid, lets the runtime treat this local
    /// declaration as equivalent to the same interface declared elsewhere with that identity.
    /// DefaultMember makes the read-only FullName the default member.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [System.Reflection.DefaultMemberAttribute("FullName")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    public interface IWshShortcut
    {

        // Propiedades

        [System.Runtime.InteropServices.DispIdAttribute(0)]
        string FullName { [System.Runtime.CompilerServices.MethodImplAttribute(MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.BStr)]
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            get; }

        /// <summary>
        /// The dispatch id 1001 must match the id the COM object expects, so it is repeated on the
        /// property and on each accessor. The setter passes its value in as a BSTR.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1001)]
        string Description { [System.Runtime.CompilerServices.MethodImplAttribute(MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1001)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.BStr)]
            get; [System.Runtime.CompilerServices.MethodImplAttribute(MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1001)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.BStr)]
            set; }

        /// <summary>
        /// Read-write like Description, with dispatch id 1003. These ids have to be copied exactly
        /// from the COM type; renumbering them would make calls reach the wrong member or fail.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1003)]
        string IconLocation { [System.Runtime.CompilerServices.MethodImplAttribute(MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1003)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.BStr)]
            get; [System.Runtime.CompilerServices.MethodImplAttribute(MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1003)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.BStr)]
            set; }

        /// <summary>
        /// The path the shortcut points to. Its setter is marked In, so the string is only
        /// marshaled into the call and nothing is copied back.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1005)]
        string TargetPath { [System.Runtime.CompilerServices.MethodImplAttribute(MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1005)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.BStr)]
            get; [System.Runtime.CompilerServices.MethodImplAttribute(MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1005)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.BStr)]
            set; }

        /// <summary>
        /// The last property, with dispatch id 1007. Save below uses id 2001 and is the interface's
        /// only method.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1007)]
        string WorkingDirectory { [System.Runtime.CompilerServices.MethodImplAttribute(MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1007)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.BStr)]
            get; [System.Runtime.CompilerServices.MethodImplAttribute(MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispIdAttribute(1007)]
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.BStr)]
            set; }


        // Métodos

        [System.Runtime.InteropServices.DispIdAttribute(2001)]
        [System.Runtime.CompilerServices.MethodImplAttribute(MethodImplOptions.InternalCall)]
        void Save();
    }
}
