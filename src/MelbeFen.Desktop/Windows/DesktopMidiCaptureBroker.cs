/*
 * Shares one native MIDI input per device name among every subscriber, fanning each received
 * message out to all registered callbacks. Subscribe opens the input for the first subscriber, and
 * disposing the last Subscription closes it and forgets the device. The Gate lock guards the
 * session dictionary and every receiver list. Callbacks run on a snapshot taken under the lock and
 * are invoked after it is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelbeFen.Core;
using MelbeFen.Pro.Features;

namespace MelbeFen.Desktop;

/// <summary>
/// A single native listener per MIDI input, shared by all subscribers for the same device.
/// </summary>
internal static class DesktopMidiCaptureBroker
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, BrokerSession> Sessions =
        new(StringComparer.OrdinalIgnoreCase);

    public static IDisposable Subscribe(string deviceName, Action<MidiMessage> receive)
    {
        lock (Gate)
        {
            // Throws if no device matches; nothing is added, so the dictionary is unchanged.
            if (!Sessions.TryGetValue(deviceName, out var session))
            {
                var device = MidiInput.GetDevices()
                    .FirstOrDefault(candidate =>
                        candidate.Name.Equals(deviceName, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"MIDI device not found: {deviceName}");
                session = new BrokerSession(device.Id);
                // Keyed by the caller's name with a case-insensitive comparer, so "Keys" and
                // "KEYS" share one session.
                Sessions[deviceName] = session;
            }

            // Adding the same delegate twice registers it twice; each Subscription later removes
            // one occurrence.
            session.Receivers.Add(receive);
            return new Subscription(deviceName, receive);
        }
    }

    private static void Unsubscribe(string deviceName, Action<MidiMessage> receive)
    {
        lock (Gate)
        {
            if (!Sessions.TryGetValue(deviceName, out var session))
            {
                return;
            }

            session.Receivers.Remove(receive);
            // When the last receiver leaves, the native input is disposed and the entry removed,
            // so the next Subscribe opens a fresh input.
            if (session.Receivers.Count == 0)
            {
                session.Dispose();
                Sessions.Remove(deviceName);
            }
        }
    }

    private sealed class BrokerSession : IDisposable
    {
        private readonly MidiInput _input = new();

        public List<Action<MidiMessage>> Receivers { get; } = new();

        public BrokerSession(uint deviceId)
        {
            // Attached before Start, so messages arriving right after the input starts are not
            // missed.
            _input.MessageReceived += (_, message) =>
            {
                Action<MidiMessage>[] receivers;
                lock (Gate)
                {
                    // Copies under Gate so receivers run without holding the lock and subscribers
                    // can change while messages are delivered.
                    receivers = Receivers.ToArray();
                }

                foreach (var receive in receivers)
                {
                    receive(message);
                }
            };
            _input.Start(deviceId);
        }

        public void Dispose()
        {
            _input.Dispose();
        }
    }

    private sealed class Subscription : IDisposable
    {
        private readonly string _deviceName;
        private readonly Action<MidiMessage> _receive;
        /// <summary>
        /// Makes repeated Dispose calls no-ops, so one Subscription never removes a second
        /// occurrence of the same delegate.
        /// </summary>
        private bool _disposed;

        public Subscription(string deviceName, Action<MidiMessage> receive)
        {
            _deviceName = deviceName;
            _receive = receive;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Unsubscribe(_deviceName, _receive);
        }
    }
}
