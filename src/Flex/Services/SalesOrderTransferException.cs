/*
 * Declares a sealed InvalidOperationException subtype built from a message alone.
 */
using System;

namespace Flex.Services;

public sealed class SalesOrderTransferException : InvalidOperationException
{
    public SalesOrderTransferException(string message)
        : base(message)
    {
    }
}
