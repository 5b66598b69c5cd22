/*
 * Signature for handlers told of an exception without any connection.
 */
using System;

namespace NamedPipeWrapper
{
    public delegate void PipeExceptionEventHandler(Exception exception);
}
