/*
 * Holds the timing values used by FirmwareUpdateSequence, and each constructor argument left null
 * gets a fixed default. For example, new FirmwareUpdateTiming(updateTimeout:
 * TimeSpan.FromMinutes(15)) keeps the 3-second poll interval and 2-minute reboot timeout.
 */
using System;

namespace Oblerio.FirmwareUpdate.Series750
{
    public class FirmwareUpdateTiming
    {
        private static FirmwareUpdateTiming _defaultTiming;

        public FirmwareUpdateTiming(TimeSpan? minimumPollInterval = null,
            TimeSpan? rebootTimeout = null,
            TimeSpan? activationTimeout = null,
            TimeSpan? updateTimeout = null,
            TimeSpan? confirmTimeout = null,
            TimeSpan? errorTimeout = null,
            TimeSpan? statusTimeout = null)
        {
            MinimumPollInterval = minimumPollInterval ?? TimeSpan.FromSeconds(3);
            RebootTimeout = rebootTimeout ?? TimeSpan.FromMinutes(2);
            ActivationTimeout = activationTimeout ?? TimeSpan.FromMinutes(4);
            UpdateTimeout = updateTimeout ?? TimeSpan.FromMinutes(10);
            ConfirmTimeout = confirmTimeout ?? TimeSpan.FromMinutes(3);
            ErrorTimeout = errorTimeout ?? TimeSpan.FromMinutes(20);
            StatusTimeout = statusTimeout ?? TimeSpan.FromSeconds(30);
        }

        public TimeSpan MinimumPollInterval { get; private set; }
        public TimeSpan RebootTimeout { get; private set; }
        public TimeSpan ActivationTimeout { get; private set; }
        public TimeSpan UpdateTimeout { get; private set; }
        public TimeSpan ConfirmTimeout { get; private set; }
        public TimeSpan StatusTimeout { get; private set; }
        public TimeSpan ErrorTimeout { get; private set; }
        /// <summary>
        /// The only settable value, null by default; while it is null the sequence does not send
        /// SetTimeout to the device.
        /// </summary>
        public TimeSpan? DeviceUploadTimeout { get; set; }

        /// <summary>
        /// Created on first access and then shared by every sequence built without its own timing.
        /// </summary>
        public static FirmwareUpdateTiming Default { get { return _defaultTiming ?? (_defaultTiming = new FirmwareUpdateTiming()); } }
    }
}
