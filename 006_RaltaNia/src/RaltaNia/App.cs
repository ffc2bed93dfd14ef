/*
 * Declares this part of the App class: two fixed name strings and fields for a Mutex and an
 * EventWaitHandle.
 */
using System.Threading;

namespace RaltaNia
{
    public partial class App
    {
        private const string UniqueMutexName = "{0AB82344-0103-4DEE-98E6-89A409C3C8DC}";
        private const string UniqueEventName = "{FEAB4AA2-B835-41AA-B819-2DBE5020E9A1}";

        private Mutex mutex;
        private EventWaitHandle eventWaitHandle;
    }
}
