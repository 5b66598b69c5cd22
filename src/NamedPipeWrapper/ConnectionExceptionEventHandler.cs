/*
 * Signature for handlers receiving a pipe connection and the exception it raised.
 */
using System;

namespace NamedPipeWrapper
{
    public delegate void ConnectionExceptionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, Exception exception)
        where TRead : class
        where TWrite : class;
}
