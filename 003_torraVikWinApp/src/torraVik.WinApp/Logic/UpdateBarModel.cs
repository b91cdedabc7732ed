using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using torraVik.WinApp.Services;
using torraVik.Core.Update;
using torraVik.Network.Updates;

namespace torraVik.WinApp.Logic
{
    /// <summary>
    /// The decision table for the main-page notice line. XAML binds one instance and writes no code. The
    /// control's state lives in the control.
    /// </summary>
    public sealed record UpdateBarModel(
        UpdateBarMode Mode,
        string Text,
        string SecondLine,
        bool ShowInstall,
        bool ShowLater,
        bool ShowDetails,
        bool ShowCancel,
        bool ShowClose,
        bool ShowPageButtons,
        double? Progress)
    {
        public UpdateBarMode Mode { get; init; } = Mode;

        /// <summary>
        /// First line: a status line, or a notice.
        /// </summary>
        public string Text { get; init; } = Text;

        /// <summary>
        /// Optional second line: the shortage and new EULA lines, the attempts message, the page line.
        /// </summary>
        public string SecondLine { get; init; } = SecondLine;

        public bool ShowInstall { get; init; } = ShowInstall;

        public bool ShowLater { get; init; } = ShowLater;

        public bool ShowDetails { get; init; } = ShowDetails;

        public bool ShowCancel { get; init; } = ShowCancel;

        public bool ShowClose { get; init; } = ShowClose;

        public bool ShowPageButtons { get; init; } = ShowPageButtons;

        /// <summary>
        /// The progress bar, 0..1 against the announced size.
        /// </summary>
        public double? Progress { get; init; } = Progress;

        /// <summary>
        /// The hidden model — the class's initial value and the empty state.
        /// </summary>
        public static UpdateBarModel Hidden { get; } = new(UpdateBarMode.Hidden, string.Empty, null, false, false, false, false, false, false, null);

        /// <summary>
        /// Builds the model from the service's snapshot. Pure: everything the decision needs has already
        /// been snapshotted.
        /// </summary>
        public static UpdateBarModel From(UpdateSnapshot snapshot, CultureInfo culture = null)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            if (snapshot.Target is null) return Hidden;
            if (snapshot.Target == UpdateTarget.Portable)
            {
                var portableOffer = snapshot.Offer;
                if (portableOffer is null) return Hidden;
                return new UpdateBarModel(
                    UpdateBarMode.Portable,
                    UpdateText.PortableText(portableOffer.Version, culture),
                    UpdateText.PageLine(culture),
                    false, false, false, false,
                    ShowClose: true, ShowPageButtons: true, null);
            }
            if (snapshot.Download is { Foreground: true } download && snapshot.Offer is not null)
            {
                var progress = download.TotalBytes <= 0 ? 0
                    : Math.Clamp((double)download.ReceivedBytes / download.TotalBytes, 0, 1);
                return new UpdateBarModel(
                    UpdateBarMode.Progress, UpdateText.DownloadText(snapshot, culture) ?? string.Empty,
                    null, false, false, false,
                    ShowCancel: true, false, false, progress);
            }
            if (snapshot.Notice is { } notice)
            {
                return new UpdateBarModel(
                    UpdateBarMode.Notice, UpdateText.NoticeText(notice, culture),
                    UpdateText.NoticeSecondLine(notice, culture), false, false, false, false,
                    ShowClose: true, ShowPageButtons: notice.Kind is UpdateNoticeKind.NoMoreAttempts, null);
            }
            if (snapshot.BarVisible && snapshot.Offer is { } offer)
            {
                return new UpdateBarModel(
                    UpdateBarMode.Offer, UpdateText.AvailableText(offer, culture), OfferSecondLine(snapshot, offer, culture),
                    true, true, true, false, false, false, null);
            }
            return Hidden;
        }

        /// <summary>
        /// The not-fitting line and the new EULA line folded into one second line.
        /// </summary>
        private static string OfferSecondLine(UpdateSnapshot snapshot, UpdateOfferView offer, CultureInfo culture)
        {
            var lines = new List<string>(2);
            if (snapshot.NoSpace is { } shortage) lines.Add(UpdateText.NoSpaceText(shortage, culture));
            if (offer.NewEula) lines.Add(UiText.Get("Update_NewEula", culture));
            return lines.Count == 0 ? null : string.Join(" ", lines);
        }
    }

    /// <summary>
    /// The text decisions of the updates UI as pure helpers. Nothing here touches the services: a test
    /// builds a snapshot, passes a culture, and reads the string.
    /// </summary>
    public static class UpdateText
    {
        /// <summary>
        /// The dash shown when there is no exit code.
        /// </summary>
        private const string NoCode = "—";

        /// <summary>
        /// The single status line under the buttons.
        /// The button states keep their sentence until the next check.
        /// </summary>
        /// <param name="snapshot">The service's snapshot (must not be null).</param>
        /// <param name="culture">The language call site (<see langword="null"/> is the UI language).</param>
        public static string Status(UpdateSnapshot snapshot, CultureInfo culture = null)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            var cultureCall = culture ?? CultureInfo.CurrentUICulture;
            if (snapshot.Target is null) return UiText.Get("Settings_Update_DevDisabled", cultureCall);
            if (snapshot.Checking) return UiText.Get("Update_Checking", cultureCall);
            if (DownloadText(snapshot, cultureCall) is { } download) return download;
            if (snapshot.Notice is { } notice)
            {
                var noticeSentence = NoticeText(notice, cultureCall);
                var second = NoticeSecondLine(notice, cultureCall);
                return second is null ? noticeSentence : noticeSentence + " " + second;
            }
            if (snapshot.NoSpace is { } shortage) return NoSpaceText(shortage, cultureCall);
            if (snapshot.Offer is { } offer) return OfferText(snapshot, offer, cultureCall);
            return snapshot.ButtonResult switch
            {
                UpdateButtonResult.Latest => UiText.Get("Update_Latest", cultureCall),
                UpdateButtonResult.Offline => UiText.Get("Update_Offline", cultureCall),
                UpdateButtonResult.Unavailable => UiText.Get("Update_Unavailable", cultureCall),
                UpdateButtonResult.NotConfirmed => UiText.Get("Update_NotConfirmed", cultureCall),
                _ => null
            };
        }

        /// <summary>
        /// The wizard's short busy or space note, shown while an offer exists but cannot be installed now.
        /// </summary>
        public static string InstallNote(UpdateSnapshot snapshot, CultureInfo culture = null)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            if (snapshot.Offer is null || !snapshot.InstallSupported || snapshot.CanInstallNow) return null;
            var cultureCall = culture ?? CultureInfo.CurrentUICulture;
            var key = snapshot.Busy switch
            {
                ActivityKind.Recording => "Update_Busy_Recording",
                ActivityKind.Diarization => "Update_Busy_Diarization",
                ActivityKind.Export => "Update_Busy_Export",
                ActivityKind.Deletion => "Update_Busy_Deletion",
                ActivityKind.Models => "Update_Busy_Models",
                ActivityKind.Overlaps => "Update_Busy_Overlaps",
                ActivityKind.FirstRun => "Update_Busy_FirstRun",
                _ => null
            };
            if (key is not null) return UiText.Get(key, cultureCall);
            return snapshot.NoSpace is { } shortage ? NoSpaceText(shortage, cultureCall) : null;
        }

        /// <summary>
        /// Last-check time: local, short date and time.
        /// </summary>
        public static string LastCheck(DateTimeOffset time, CultureInfo culture = null)
        {
            var cultureCall = culture ?? CultureInfo.CurrentUICulture;
            return UiText.Format("Settings_Update_LastCheck", cultureCall, time.ToLocalTime().ToString("g", cultureCall));
        }

        /// <summary>
        /// The Advanced form's sources note, one comma-joined host line; empty when there are no hosts,
        /// so no blank line shows.
        /// </summary>
        public static string Sources(IReadOnlyList<string> hosts, CultureInfo culture = null)
        {
            ArgumentNullException.ThrowIfNull(hosts);
            if (hosts.Count == 0) return string.Empty;
            return UiText.Format("Settings_Update_Sources", culture, string.Join(", ", hosts));
        }

        /// <summary>
        /// A byte count rendered for the UI. Thin delegation to the one shared size rendering.
        /// </summary>
        public static string Size(long bytes, CultureInfo culture = null)
            => ModelStepText.SizeText(bytes, culture ?? CultureInfo.CurrentUICulture);

        /// <summary>
        /// The top line of a notice.
        /// </summary>
        public static string NoticeText(UpdateNotice notice, CultureInfo culture = null)
        {
            ArgumentNullException.ThrowIfNull(notice);
            return notice.Kind switch
            {
                UpdateNoticeKind.Updated => UiText.Format("Update_Updated", culture, notice.Version),
                UpdateNoticeKind.Failed => UiText.Format("Update_InstallFailed",
                    culture, notice.Version, notice.MsiExitCode?.ToString(CultureInfo.InvariantCulture) ?? NoCode, notice.RunningVersion),
                UpdateNoticeKind.Interrupted => UiText.Format("Update_InstallInterrupted", culture, notice.Version, notice.RunningVersion),
                UpdateNoticeKind.RebootRequired => UiText.Format("Update_RebootRequired", culture, notice.Version),
                UpdateNoticeKind.Corrupted => UiText.Get("Update_Corrupted", culture),
                // Kinds without a dedicated line show the failed line rather than nothing.
                _ => UiText.Format("Update_InstallFailed",
                    culture, notice.Version, notice.MsiExitCode?.ToString(CultureInfo.InvariantCulture) ?? NoCode, notice.RunningVersion)
            };
        }

        /// <summary>
        /// The second line of a notice: the retry hint on a failed install, the attempt-limit message on
        /// the last attempt.
        /// </summary>
        public static string NoticeSecondLine(UpdateNotice notice, CultureInfo culture = null)
        {
            ArgumentNullException.ThrowIfNull(notice);
            return notice.Kind switch
            {
                UpdateNoticeKind.Failed or UpdateNoticeKind.Interrupted when notice.RetryAtClose
                    => UiText.Get("Update_RetryAtClose", culture),
                UpdateNoticeKind.NoMoreAttempts => UiText.Get("Update_NoMoreAttempts", culture),
                _ => null
            };
        }

        /// <summary>
        /// Portable-package offer line (never an installer line in a portable package).
        /// </summary>
        public static string PortableText(ProductVersion version, CultureInfo culture = null)
            => UiText.Format("Update_Portable", culture, version);

        /// <summary>
        /// Available line: version and size.
        /// </summary>
        public static string AvailableText(UpdateOfferView offer, CultureInfo culture = null)
        {
            ArgumentNullException.ThrowIfNull(offer);
            return UiText.Format("Update_Available", culture, offer.Version, Size(offer.Size, culture));
        }

        /// <summary>
        /// The one rendering of the offer notes: header line plus the manifest's own text below it,
        /// trimmed. <see langword="null"/> when there is nothing to show.
        /// </summary>
        public static string NotesText(UpdateOfferView offer, CultureInfo culture = null)
        {
            ArgumentNullException.ThrowIfNull(offer);
            if (string.IsNullOrWhiteSpace(offer.Notes)) return null;
            return UiText.Format("Update_Notes", culture, offer.Version) + Environment.NewLine + offer.Notes.Trim();
        }

        /// <summary>
        /// Page address line: the download page.
        /// </summary>
        public static string PageLine(CultureInfo culture = null)
            => UiText.Format("Update_Page", culture, UpdateSources.DownloadPage.AbsoluteUri);

        /// <summary>
        /// Whether the buttons offer the page: a portable offer, exhausted attempts, the attempts notice,
        /// or an unavailable result — one rule for both buttons.
        /// </summary>
        public static bool ShowDownloadPage(UpdateSnapshot snapshot)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            if (snapshot.Target is null) return false;
            return (snapshot.Target == UpdateTarget.Portable && snapshot.Offer is not null)
                || snapshot.AttemptsExhausted
                || snapshot.Notice is { Kind: UpdateNoticeKind.NoMoreAttempts }
                || snapshot.ButtonResult == UpdateButtonResult.Unavailable;
        }

        /// <summary>
        /// The one cancellation hint line.
        /// </summary>
        public static string CancelledHint(CultureInfo culture = null) => UiText.Get("Update_CancelledHint", culture);

        /// <summary>
        /// The not-fitting line: the required megabytes rounded up and the volume's free space rounded
        /// down, so both roundings hand out real room only.
        /// </summary>
        internal static string NoSpaceText(UpdateSpaceShortage shortage, CultureInfo culture)
        {
            var required = (long)Math.Ceiling(shortage.RequiredBytes / 1_000_000.0);
            var free = (long)Math.Floor(Math.Max(shortage.FreeBytes, 0) / 1_000_000.0);
            return UiText.Format("Update_NoSpace", culture, required, free);
        }

        /// <summary>
        /// The subordinate download line: in-progress (whole percent), paused, failed.
        /// <see langword="null"/> in every other service state — the caller prints its own.
        /// </summary>
        internal static string DownloadText(UpdateSnapshot snapshot, CultureInfo culture)
        {
            if (snapshot.Download is not { } download || snapshot.Offer is not { } offer) return null;
            return download.Phase switch
            {
                UpdateDownloadPhase.PausedRecording => UiText.Format("Update_PausedRecording", culture, offer.Version),
                UpdateDownloadPhase.PausedOffline => UiText.Format("Update_PausedOffline", culture, offer.Version),
                UpdateDownloadPhase.Failed => UiText.Get("Update_DownloadFailed", culture),
                _ when download.Foreground => UiText.Format("Update_Downloading", culture, offer.Version,
                    Percent(download), Size(download.ReceivedBytes, culture), Size(download.TotalBytes, culture)),
                _ => null
            };
        }

        /// <summary>
        /// Whole percent of the announced size; <c>0 %</c> while the total is still 0.
        /// </summary>
        internal static int Percent(UpdateDownloadView download)
            => download.TotalBytes <= 0 ? 0 : (int)Math.Clamp(download.ReceivedBytes * 100 / download.TotalBytes, 0, 100);

        /// <summary>
        /// The subordinate offer line inside the window: available (or portable offer) versus downloaded.
        /// </summary>
        private static string OfferText(UpdateSnapshot snapshot, UpdateOfferView offer, CultureInfo culture)
        {
            if (snapshot.Target == UpdateTarget.Portable) return PortableText(offer.Version, culture);
            return offer.Downloaded ? UiText.Format("Update_Downloaded", culture, offer.Version) : AvailableText(offer, culture);
        }
    }
}
