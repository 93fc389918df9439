using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MelbeFen.Platform;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeFen.Free;

internal sealed record UpdateManifest(
    string Product,
    string Channel,
    string Version,
    string ReleaseDate,
    string Title,
    string NotesUrl,
    string DownloadRequestUrl,
    [property: JsonNumberHandling(JsonNumberHandling.Strict)]
    int ReleaseRevision = 0);
