/*
 * Defines a serializable enumeration of four record operations: add, edit, delete and select.
 */
using System;

namespace Ax.DB
{
    [Serializable]
    public enum HandleType
    {
        Add,
        Edit,
        Delete,
        Select,
    }
}
