/*
 * Shares one CoreMIDI input per device among any number of callbacks. Subscribe finds the device
 * id on first use, starts an input and adds the callback. Disposing the returned handle removes it
 * again, and the last removal stops the input and drops the session. One static lock guards the
 * session map and every receiver list.
 */
using MelbeFen.Core;
using MelbeFen.Platform.Mac;

namespace MelbeFen.Desktop;

internal static class DesktopMidiCaptureBroker
{
    private static readonly object Gate = new();
    /// <summary>
    /// Names that differ only in case share one session.
    /// </summary>
    private static readonly Dictionary<string, BrokerSession> Sessions = new(StringComparer.OrdinalIgnoreCase);

    public static IDisposable Subscribe(string deviceName, Action<MidiMessage> receive)
    {
        lock (Gate)
        {
            if (!Sessions.TryGetValue(deviceName, out BrokerSession? session))
            {
                // An unknown device throws before anything is added, so a later call looks the
                // device up again.
                uint id = (CoreMidiInput.GetDevices().FirstOrDefault(candidate => candidate.Name.Equals(deviceName, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("MIDI device not found: " + deviceName)).Id;
                session = new BrokerSession(id);
                Sessions[deviceName] = session;
            }
            // Subscribing the same delegate twice adds two entries, and each handle removes one.
            session.Receivers.Add(receive);
            return new Subscription(deviceName, receive);
        }
    }

    private static void Unsubscribe(string deviceName, Action<MidiMessage> receive)
    {
        lock (Gate)
        {
            if (!Sessions.TryGetValue(deviceName, out BrokerSession? session)) return;
            session.Receivers.Remove(receive);
            if (session.Receivers.Count > 0) return;
            session.Dispose();
            Sessions.Remove(deviceName);
        }
    }

    private sealed class BrokerSession : IDisposable
    {
        private readonly CoreMidiInput _input = new();
        public List<Action<MidiMessage>> Receivers { get; } = [];

        public BrokerSession(uint deviceId)
        {
            _input.MessageReceived += (_, message) =>
            {
                Action<MidiMessage>[] snapshot;
                // Copies the list under the lock, then calls receivers outside it, so a callback
                // can subscribe or unsubscribe without the list changing mid-loop.
                lock (Gate) snapshot = Receivers.ToArray();
                foreach (Action<MidiMessage> receive in snapshot) receive(message);
            };
            // The handler is attached before Start, so no early message is missed.
            _input.Start(deviceId);
        }

        public void Dispose() => _input.Dispose();
    }

    private sealed class Subscription(string deviceName, Action<MidiMessage> receive) : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            // Repeated Dispose calls do nothing, so one handle removes at most one entry.
            if (_disposed) return;
            _disposed = true;
            Unsubscribe(deviceName, receive);
        }
    }
}
