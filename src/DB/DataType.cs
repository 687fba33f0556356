/*
 * Defines a serializable enumeration of five data source kinds: SQL, Oracle, OLE, ODBC and Excel.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Ax.DB
{
    [Serializable]
    public enum DataType
    {
        SQL,
        Oracle,
        OLE,
        ODBC,
        Excel,
    }
}
