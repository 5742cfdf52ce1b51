// Stand-in for Microsoft.Devices.VibrateController (the phone's vibration motor): the desktop has none.
using System;

namespace Microsoft.Devices
{
    public class VibrateController
    {
        static readonly VibrateController defaultController = new VibrateController();

        public static VibrateController Default { get { return defaultController; } }

        public void Start(TimeSpan duration) { }
    }
}
