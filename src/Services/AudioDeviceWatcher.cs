using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Mivovo.Services
{
    /// <summary>Tells us when the computer's audio devices change - a device added, removed,
    /// or switched on or off, or the default device changing - so device lists can refresh
    /// the moment it happens.</summary>
    [ComVisible(true)]
    public sealed class AudioDeviceWatcher : IMMNotificationClient
    {
        private readonly Action _changed;
        /// <summary>
        /// A null action throws on the first notification.
        /// </summary>
        public AudioDeviceWatcher(Action changed) => _changed = changed;

        /// <summary>
        /// _changed runs on the thread Windows delivers the notification on, not necessarily the UI
        /// thread.
        /// </summary>
        public void OnDeviceStateChanged(string deviceId, DeviceState newState) => _changed();
        public void OnDeviceAdded(string pwstrDeviceId) => _changed();
        public void OnDeviceRemoved(string deviceId) => _changed();
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            // Only the system's "Default" (eConsole) role.
            if (role == Role.Console) _changed();
        }
        /// <summary>
        /// Property changes such as a renamed device trigger no refresh.
        /// </summary>
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }
}
