using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Concentus;
using Concentus.Enums;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Velopack;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------------ DTOs

    private sealed record FleetCount(string Ship, int Count);
    public sealed record SizeChoice(ModuleSize Size, string Label)
    {
        /// <summary>
        /// Records otherwise print all their members. This gives just the label wherever a
        /// SizeChoice is turned into text, matching the combo's DisplayMemberPath.
        /// </summary>
        public override string ToString() => Label;
    }

    // ------------------------------------------------------------------ Home page — Notices

    /// One item in the Notices pane. Each carries its own tooltip and open action.
    public sealed class NoticeItem
    {
        /// <summary>
        /// All three are required, so a notice can't be built without its text, tooltip and open
        /// action.
        /// </summary>
        public required string Text { get; init; }
        public required string Tip { get; init; }
        /// <summary>
        /// Called when the notice is opened. The caller can await it.
        /// </summary>
        public required Func<Task> Open { get; init; }
        // Unread marker.
        public bool IsNew { get; set; }
    }

    // ------------------------------------------------------------------ Pictures — the one a context menu is about

    /// One picture thumbnail together with the function that fetches its bytes.
    private sealed record MenuPicture(PictureInfo Info, Func<Task<(byte[]? Bytes, bool Gone)>> Fetch);
}
