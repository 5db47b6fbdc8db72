/*
 * Declares the COM IObjectSafety interface so a .NET class can report, for each interface ID,
 * which option flags it supports and which are enabled. Results come back as raw HRESULT codes.
 */
using System;
using System.Runtime.InteropServices;

namespace BraraTra
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    public interface IObjectSafety
    {
        /// <summary>
        /// PreserveSig returns the HRESULT value as-is, without the runtime turning failure codes
        /// into exceptions.
        /// </summary>
        [PreserveSig]
        IObjectSafetyRetVals GetInterfaceSafetyOptions(ref Guid riid, out IObjectSafetyOpts supportedOpts, out IObjectSafetyOpts enabledOpts);
        [PreserveSig]
        IObjectSafetyRetVals SetInterfaceSafetyOptions(ref Guid riid, IObjectSafetyOpts optsMask, IObjectSafetyOpts enabledOpts);
    }

    /// <summary>
    /// Bit flags that combine, so caller plus data is 0x1 | 0x2 = 0x3.
    /// </summary>
    [Flags]
    public enum IObjectSafetyOpts
    {
        INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001,
        INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002,
        INTERFACE_USES_DISPEX = 0x00000004,
        INTERFACE_USES_SECURITY_MANAGER = 0x00000008
    }

    /// <summary>
    /// The underlying type is uint because 0x80004002 does not fit in a signed int.
    /// </summary>
    public enum IObjectSafetyRetVals : uint
    {
        S_OK = 0,
        E_NOINTERFACE = 0x80004002
    }
}
