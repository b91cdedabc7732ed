/*
 * Declares fixed time spans, shared by every instance of the partial page class, for its other
 * parts to read as pauses, repeat periods and a timeout.
 */
using System;
using System.IO;
using torraVik.Core.Models;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Services;
using Microsoft.Maui.Controls.Shapes;
using Serilog;
using Path = System.IO.Path;

namespace torraVik.WinApp.Pages;

/// <summary>
/// Playback page for a recorded call, showing its protocol rows.
/// </summary>
public partial class CallViewPage
{
    private static readonly TimeSpan OfferPause = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// As a repeat period, 66 ms comes to about 15 ticks per second (1000 / 66 ≈ 15.2).
    /// </summary>
    private static readonly TimeSpan PositionInterval = TimeSpan.FromMilliseconds(66);
    private static readonly TimeSpan WaveformInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// One second, which is twice the 500 ms waveform interval.
    /// </summary>
    private static readonly TimeSpan WaveformCloseTimeout = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan VoiceTickInterval = TimeSpan.FromMilliseconds(200);
}
