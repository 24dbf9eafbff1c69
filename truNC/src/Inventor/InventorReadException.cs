/*
 * Sealed exception for a failed read, carrying only its message to the base class.
 */
using System;

namespace truNC.Inventor;

public sealed class InventorReadException : Exception
{
    public InventorReadException(string message)
        : base(message)
    {
    }
}
