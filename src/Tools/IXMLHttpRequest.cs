/*
 * Declares a late-bound COM view of the XMLHttpRequest object. Because it is IDispatch-based, each
 * call goes through Invoke using its DispId, so the DispIds must match the object's while
 * declaration order does not matter. The usual sequence is open, then setRequestHeader, then send,
 * then reading status and the response once readyState reaches 4.
 */
using System;
using System.Runtime.InteropServices;

namespace Ax.Tools
{
    [ComVisible(true), ComImport, Guid("ED8C108D-4349-11D2-91A4-00C04F7969E8"), TypeLibType((short)0x1040), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IXMLHttpRequest
    {
        [DispId(14)]
        object onreadystatechange { set; }
        [DispId(13)]
        int readyState { [DispId(0x0d)] get; }
        [DispId(11)]
        object? responseBody { [DispId(0x0b)] get; }
        [DispId(12)]
        object? responseStream { [DispId(0x0c)] get; }
        [DispId(10)]
        string? responseText { [DispId(10)] get; }
        [DispId(9)]
        object? responseXML { [DispId(9)] get; }
        [DispId(7)]
        int status { [DispId(7)] get; }
        [DispId(8)]
        string? statusText { [DispId(8)] get; }
        [DispId(6)]
        void abort();
        [DispId(4)]
        string getAllResponseHeaders();
        [DispId(3)]
        string getResponseHeader(string bstrHeader);
        /// <summary>
        /// varAsync, bstrUser and bstrPassword travel as VARIANTs. Passing false for varAsync makes
        /// send block until the response arrives.
        /// </summary>
        [DispId(1)]
        void open([In] string bstrMethod, [In] string bstrUrl, [In] object varAsync, [In] object bstrUser, [In] object bstrPassword);
        [DispId(5)]
        void send(object varBody);
        [DispId(2)]
        void setRequestHeader(string bstrHeader, string bstrValue);
    }
}
