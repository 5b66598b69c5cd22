/*
 * Internal parameterless signature signalling that a worker finished successfully.
 */
namespace NamedPipeWrapper.Threading
{
    internal delegate void WorkerSucceededEventHandler();
}
