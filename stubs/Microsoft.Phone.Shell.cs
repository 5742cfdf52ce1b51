// Stand-in for Microsoft.Phone.Shell.PhoneApplicationService (Windows Phone app lifecycle): State is a plain
// in-memory dictionary that lives as long as the process.
using System.Collections.Generic;

namespace Microsoft.Phone.Shell
{
    public class PhoneApplicationService
    {
        static readonly PhoneApplicationService current = new PhoneApplicationService();
        readonly Dictionary<string, object> state = new Dictionary<string, object>();

        public static PhoneApplicationService Current { get { return current; } }

        /// <summary>
        /// The phone keeps State when a tombstoned app is reactivated; this dictionary is lost with
        /// the process.
        /// </summary>
        public IDictionary<string, object> State { get { return state; } }
    }
}
