/*
 * Supplies the Windows side of the platform services: an audio device catalog, per-user
 * application folders, an encrypted key/value secret store, an Explorer "show in folder" action
 * and a URI launcher. The catalog uses NAudio in two stages. It first lists active render and
 * capture endpoints through Core Audio. It then keeps only those registered ASIO drivers whose
 * name or registry description shares a word with at least one live endpoint in each direction.
 * The secret store turns every key into a hashed file name and encrypts each value for the current
 * Windows user.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelbeFen.Audio.SoundTouch;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace MelbeFen.Platform.Windows;

public sealed class WindowsAudioDeviceCatalog : IAudioDeviceCatalog
{
    /// <summary>
    /// ASIO driver the caller already holds open, or null. GetAsioDriverDetails returns it without
    /// reopening the driver, and EnumerateAsioDrivers puts it at the head of the list.
    /// </summary>
    private readonly AsioDriverDescriptor? _activeAsioDriver;

    public WindowsAudioDeviceCatalog(
        AudioDeviceConfiguration? configuration = null,
        AsioDriverDescriptor? activeAsioDriver = null)
    {
        (configuration ?? new AudioDeviceConfiguration(
            AudioBackendKind.Wasapi,
            null,
            null,
            AudioSourceKind.Microphone,
            RecordingChannelMode.Stereo,
            48_000,
            PcmBitDepth.Bits24,
            100,
            null,
            0,
            0,
            -12d,
            0,
            0,
            0,
            0d)).Validate();
        _activeAsioDriver = activeAsioDriver;
    }

    public AudioDeviceCatalogSnapshot Refresh()
    {
        // One enumerator serves both directions, and the endpoint lists it produces are reused for
        // ASIO matching instead of being scanned again.
        using var devices = new MMDeviceEnumerator();
        var outputs = Enumerate(devices, DataFlow.Render);
        var inputs = Enumerate(devices, DataFlow.Capture);
        return new AudioDeviceCatalogSnapshot(outputs, inputs, EnumerateAsioDrivers(outputs, inputs));
    }

    public string ShowAsioControlPanel(string driverName)
    {
        if (string.IsNullOrWhiteSpace(driverName))
        {
            throw new ArgumentException("Select an ASIO driver.", nameof(driverName));
        }

        // A vendor panel that is found is launched directly only when the driver name contains one
        // of the two checked words. Other drivers first try their own ASIO panel and use the
        // vendor program only if opening the driver throws.
        var vendorPanel = FindVendorControlPanel(driverName);
        if (vendorPanel is not null)
        {
            if (driverName.Contains("presonus", StringComparison.OrdinalIgnoreCase) ||
                driverName.Contains("firestudio", StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(new ProcessStartInfo(vendorPanel) { UseShellExecute = true });
                return $"Opened vendor control panel for {driverName}.";
            }
        }

        try
        {
            using var driver = new AsioOut(driverName);
            driver.ShowControlPanel();
            return $"Opened {driverName} driver settings.";
        }
        catch (Exception exception)
        {
            var fallback = FindVendorControlPanel(driverName);
            if (fallback is not null)
            {
                Process.Start(new ProcessStartInfo(fallback) { UseShellExecute = true });
                return $"Opened vendor control panel for {driverName}.";
            }

            // Neither the driver panel nor any vendor program could be opened, so the driver error
            // is wrapped and passed to the caller.
            throw new InvalidOperationException(
                $"The driver is registered but could not be opened: {exception.Message}", exception);
        }
    }

    private static string? FindVendorControlPanel(string driverName)
    {
        // Candidates are tried in order: every name under the 64-bit Program Files root, then
        // every name under the x86 root. The first file that exists wins, and null means none
        // exists.
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };
        var names = driverName.Contains("presonus", StringComparison.OrdinalIgnoreCase) ||
                    driverName.Contains("firestudio", StringComparison.OrdinalIgnoreCase)
            ? new[] { "PreSonus\\Universal Control\\Universal Control.exe" }
            : new[]
            {
                "ASIO4ALL v2\\asio4all.exe",
                "FlexASIO\\FlexASIO.exe",
                "Focusrite\\Focusrite Control\\Focusrite Control.exe",
                "MOTU\\MOTU Pro Audio\\MOTU Pro Audio.exe",
                "Universal Audio\\UA Connect\\UA Connect.exe"
            };

        return roots
            .SelectMany(root => names.Select(name => Path.Combine(root, name)))
            .FirstOrDefault(File.Exists);
    }

    private static AudioDeviceDescriptor[] Enumerate(MMDeviceEnumerator devices, DataFlow flow)
    {
        try
        {
            // If the endpoint enumeration itself throws a COMException, the result is an empty
            // list for that direction.
            return devices.EnumerateAudioEndPoints(flow, DeviceState.Active)
                .Select(device =>
                {
                    try
                    {
                        return new AudioDeviceDescriptor(
                            device.ID,
                            device.FriendlyName,
                            device.AudioClient.MixFormat.Channels);
                    }
                    catch
                    {
                        // A transiently busy endpoint must not erase the rest of the scan.
                        return new AudioDeviceDescriptor(device.ID, device.FriendlyName, 0);
                    }
                })
                .ToArray();
        }
        catch (COMException)
        {
            return [];
        }
    }

    public AsioDriverDescriptor? GetAsioDriverDetails(string driverName)
    {
        if (string.IsNullOrWhiteSpace(driverName))
        {
            return null;
        }

        // The driver is already open, so it is answered from the cached descriptor, since opening
        // it a second time could fail.
        if (_activeAsioDriver is not null &&
            string.Equals(_activeAsioDriver.Name, driverName, StringComparison.OrdinalIgnoreCase))
        {
            return _activeAsioDriver;
        }

        try
        {
            using var driver = new AsioOut(driverName);
            var supported = CandidateSampleRates.Where(driver.IsSampleRateSupported).ToArray();
            // Prefers 48 kHz, otherwise takes the first supported rate in candidate order. For
            // example, a driver supporting only 44.1 and 96 kHz gets 44,100. If no candidate is
            // supported, selectedRate is 0 and the method returns null.
            var selectedRate = supported.Contains(48_000)
                ? 48_000
                : supported.FirstOrDefault();
            if (selectedRate == 0)
            {
                return null;
            }

            using var devices = new MMDeviceEnumerator();
            var connected = DescribeConnectedAsioDriver(
                driverName, Enumerate(devices, DataFlow.Render), Enumerate(devices, DataFlow.Capture));
            // NAudio's GetDriverCapabilities does not open ASIO4ALL's hidden routing page.
            driver.Init(new SilenceProvider(WaveFormat.CreateIeeeFloatWaveFormat(selectedRate, 2)));
            if (driver.DriverInputChannelCount <= 0 || driver.DriverOutputChannelCount <= 0)
            {
                return null;
            }

            // Channel names and buffer size come from the opened driver. Endpoint ids come from
            // name matching and are empty when matching found no endpoints in both directions.
            return new AsioDriverDescriptor(
                driverName,
                Enumerable.Range(0, driver.DriverInputChannelCount)
                    .Select(index => $"Input {index + 1}").ToArray(),
                Enumerable.Range(0, driver.DriverOutputChannelCount)
                    .Select(index => $"Output {index + 1}").ToArray(),
                supported,
                driver.FramesPerBuffer)
            {
                InputIds = connected?.InputIds ?? [],
                OutputIds = connected?.OutputIds ?? []
            };
        }
        catch (Exception)
        {
            // Any failure to open, initialise or query the driver is reported as "no details".
            return null;
        }
    }

    private AsioDriverDescriptor[] EnumerateAsioDrivers(
        IReadOnlyList<AudioDeviceDescriptor> outputs,
        IReadOnlyList<AudioDeviceDescriptor> inputs)
    {
        string[] names;
        try
        {
            // If the registered names cannot be read, the result has no ASIO rows at all. Blank
            // names and case-insensitive duplicates are dropped below.
            names = AsioOut.GetDriverNames();
        }
        catch (Exception)
        {
            return [];
        }

        var drivers = names
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => DescribeConnectedAsioDriver(name, outputs, inputs))
            // A driver can stay registered even when its hardware is not connected.
            // Do not present that non-working row.
            .Where(static driver => driver is not null)
            .Cast<AsioDriverDescriptor>()
            .ToList();

        // Ordinary device enumeration excludes a driver held exclusively by MelbeFen.
        // Keep only the already-opened driver object as that directional row's proof.
        if (_activeAsioDriver is { InputChannels.Count: > 0, OutputChannels.Count: > 0 })
        {
            drivers.RemoveAll(driver => string.Equals(
                driver.Name,
                _activeAsioDriver.Name,
                StringComparison.OrdinalIgnoreCase));
            drivers.Insert(0, _activeAsioDriver);
        }

        return drivers.ToArray();
    }

    private static AsioDriverDescriptor? DescribeConnectedAsioDriver(
        string driverName,
        IReadOnlyList<AudioDeviceDescriptor> outputs,
        IReadOnlyList<AudioDeviceDescriptor> inputs)
    {
        // Driver registrations are discovery hints, not proof that the hardware is currently
        // usable. Corresponding render and capture endpoints are the public Windows indication
        // that the interface is connected, and their active mix format gives an actual channel
        // count.
        var description = ReadAsioDescription(driverName);
        // Each endpoint is tested on its own name, so one matching output and one matching input
        // are enough to accept the driver.
        var matchingOutputs = outputs
            .Where(device => device.Channels > 0 && NamesIdentifySameHardware(driverName, description, new[] { device.Name }))
            .ToArray();
        var matchingInputs = inputs
            .Where(device => device.Channels > 0 && NamesIdentifySameHardware(driverName, description, new[] { device.Name }))
            .ToArray();
        if (matchingOutputs.Length == 0 || matchingInputs.Length == 0)
        {
            return null;
        }

        // Takes the widest matching endpoint. For example, matching outputs with 2 and 8 channels
        // give eight output rows. Sample rates are the full candidate list and buffer size is 0,
        // because the driver is not opened here.
        var outputChannels = matchingOutputs.Max(static device => device.Channels);
        var inputChannels = matchingInputs.Max(static device => device.Channels);
        // Show the endpoints' channel counts in the row. Those endpoints are the
        // live driver facts visible before ASIO initialisation.
        return new AsioDriverDescriptor(
            driverName,
            Enumerable.Range(0, inputChannels).Select(index => $"Input {index + 1}").ToArray(),
            Enumerable.Range(0, outputChannels).Select(index => $"Output {index + 1}").ToArray(),
            CandidateSampleRates,
            0)
        {
            InputIds = matchingInputs.Select(static device => device.Id).ToArray(),
            OutputIds = matchingOutputs.Select(static device => device.Id).ToArray()
        };
    }

    /// <summary>
    /// Two names count as the same hardware when they share any term. For example, driver "Desk 24
    /// ASIO" gives the terms desk and 24, and endpoint "Line In (Desk 24)" gives line, in, desk and
    /// 24, so they match. With no usable driver terms the answer is false.
    /// </summary>
    internal static bool NamesIdentifySameHardware(
        string driverName,
        string? registryDescription,
        IReadOnlyList<string> activeEndpointNames)
    {
        var driverTerms = Terms(driverName).Concat(Terms(registryDescription))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (driverTerms.Length == 0)
        {
            return false;
        }

        return activeEndpointNames.Any(endpoint =>
            Terms(endpoint).Any(term => driverTerms.Contains(term, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Letter runs and digit runs are separate terms, so "X32" gives "x" and "32". Terms are
    /// lowercased, and single characters and generic words are dropped, which leaves only "32" in
    /// that case.
    /// </summary>
    private static IEnumerable<string> Terms(string? value) =>
        Regex.Matches(value ?? string.Empty, "[A-Za-z]+|[0-9]+")
            .Select(match => match.Value.ToLowerInvariant())
            .Where(term => term.Length >= 2 && !GenericWords.Contains(term, StringComparer.OrdinalIgnoreCase));

    private static string? ReadAsioDescription(string driverName)
    {
        // The 64-bit registry view is checked before the 32-bit one. Errors in one view are
        // ignored so the other is still tried, and null is returned if neither has a non-blank
        // Description.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var subKey = baseKey.OpenSubKey("SOFTWARE\\ASIO\\" + driverName);
                if (subKey?.GetValue("Description") is string description &&
                    !string.IsNullOrWhiteSpace(description))
                {
                    return description;
                }
            }
            catch (Exception)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// The order matters: it is the fallback order when 48 kHz is unsupported.
    /// </summary>
    private static readonly int[] CandidateSampleRates = [44_100, 48_000, 96_000];

    private static readonly string[] GenericWords =
    [
        "asio", "driver", "audio", "device", "recording", "playback", "input", "output", "windows"
    ];
}

public sealed class WindowsPlatformPaths : IPlatformPaths
{
    /// <summary>
    /// Each property read creates its folder if it is missing, so callers can write there without
    /// checking. The temporary folder lives outside the application data folder.
    /// </summary>
    public string ApplicationDataDirectory => Ensure(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelbeFen"));
    public string CacheDirectory => Ensure(Path.Combine(ApplicationDataDirectory, "cache"));
    public string TemporaryDirectory => Ensure(Path.Combine(Path.GetTempPath(), "MelbeFen"));

    private static string Ensure(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}

public sealed class WindowsSecretStore : ISecretStore
{
    private readonly string _directory;

    public WindowsSecretStore(IPlatformPaths paths)
    {
        // The folder is created only on write. Reads and deletes treat a missing file as "no
        // value".
        _directory = Path.Combine(paths.ApplicationDataDirectory, "secrets");
    }

    public async Task<byte[]?> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        var path = GetPath(key);
        if (!File.Exists(path))
        {
            return null;
        }

        // CurrentUser scope means only the same Windows user can decrypt the bytes. Any other
        // user, or a damaged file, makes Unprotect throw rather than return null.
        return ProtectedData.Unprotect(
            await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), null, DataProtectionScope.CurrentUser);
    }

    public async Task WriteAsync(string key, byte[] value, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_directory);
        var protectedBytes = ProtectedData.Protect(value, null, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(GetPath(key), protectedBytes, cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        var path = GetPath(key);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The file name is the 64-character uppercase hex SHA-256 of the UTF-8 key. Any key therefore
    /// maps to a valid file name, and the same key always maps to the same file.
    /// </summary>
    private string GetPath(string key)
    {
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));
        return Path.Combine(_directory, $"{hash}.bin");
    }
}

public sealed class WindowsFileRevealService : IFileRevealService
{
    public bool Reveal(string? path)
    {
        // No openable parent fails explicitly; never fall back to opening the Documents library.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Explorer's /select switch opens the parent folder with the item highlighted. A relative
        // path is resolved against the current directory. The method returns true without checking
        // that the item exists.
        Process.Start(new ProcessStartInfo(
            "explorer.exe",
            $"/select,\"{Path.GetFullPath(path)}\"")
        { UseShellExecute = true });
        return true;
    }
}

public sealed class WindowsPlatformLauncher : IPlatformLauncher
{
    public bool OpenUri(Uri uri)
    {
        // The shell opens the URI with its registered default handler. A relative Uri throws here,
        // because AbsoluteUri is undefined for it.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        return true;
    }
}
