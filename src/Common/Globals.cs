/*
 * Shared logging entry point that defaults to ServiceEventSource.Log and can be reassigned.
 */
using RennoVan.Logging;

namespace RennoVan.Common
{
    public static class Globals
    {
        public static ServiceEventSource Log { get; set; } = ServiceEventSource.Log;
    }
}
