/*
 * Internal signature for reporting an exception raised by a worker.
 */
using System;

namespace NamedPipeWrapper.Threading
{
    internal delegate void WorkerExceptionEventHandler(Exception exception);
}
