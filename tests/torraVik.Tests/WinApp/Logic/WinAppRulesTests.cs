/*
 * Checks the rules that pages show, with no store or UI involved. The retranscribe dialog offers
 * only channels that have audio, falls back to an external file, and validates and routes that
 * file. The update bar picks one mode by priority. The first-run gate decides between the full
 * wizard, a licence-only step, the models step or the call list. UiText, TimeText and LegalTexts
 * provide texts in both languages, with Russian plural forms and an English fallback for other
 * cultures. Small helpers build the positional records so each case varies only the inputs that
 * matter.
 */
using System.Globalization;
using torraVik.Core.Settings;
using torraVik.Core.Storage;
using torraVik.Core.Transcription.Retranscription;
using torraVik.Core.Update;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;

namespace torraVik.Tests.WinApp.Logic;

// Правила, которые показывают страницы: диалог повторной расшифровки, полоса обновления, мастер первого
// запуска и тексты интерфейса на двух языках.
public sealed class WinAppRulesTests
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Session id 1, with no extra paths and zero durations; only the three availability flags
    /// change.
    /// </summary>
    private static SessionAudioAvailability Audio(bool stored, bool loopback, bool microphone) =>
        new(1, stored, loopback, microphone, null, null, TimeSpan.Zero, TimeSpan.Zero);

    [Fact]
    public void RetranscribeOffersOnlyChannelsWithAudioAndAsksForAFileWithoutThem()
    {
        var loopbackOnly = Audio(stored: true, loopback: true, microphone: false);
        var view = RetranscribeDialogLogic.CreateView(loopbackOnly, Ru);
        // With only loopback audio stored, neither "both" nor the microphone can be picked, so
        // loopback is the default.
        Assert.Equal((false, true, false), (view.CanSelectBoth, view.CanSelectLoopback, view.CanSelectMicrophone));
        Assert.Equal(RetranscriptionTargetChannel.Loopback, view.DefaultTargetChannel);
        Assert.True(RetranscribeDialogLogic.CanConfirm(loopbackOnly, RetranscriptionTargetChannel.Loopback, null));
        // Confirming "both" is refused when the microphone channel has no audio.
        Assert.False(RetranscribeDialogLogic.CanConfirm(loopbackOnly, RetranscriptionTargetChannel.Both, null));

        var none = Audio(stored: false, loopback: false, microphone: false);
        // With nothing stored, the dialog asks for an external audio file.
        Assert.True(RetranscribeDialogLogic.CreateView(none, Ru).IsExternalAudioMode);
        // The external file is accepted by extension regardless of case: .txt is refused and .WAV
        // is accepted.
        Assert.False(RetranscribeDialogLogic.CanConfirm(none, RetranscriptionTargetChannel.Both, "call.txt"));
        Assert.True(RetranscribeDialogLogic.CanConfirm(none, RetranscriptionTargetChannel.Both, "call.WAV"));
        // In external mode the chosen file goes into the loopback audio path.
        Assert.Equal("call.wav", RetranscribeDialogLogic.BuildOptions(none, RetranscriptionTargetChannel.Both, true, "call.wav").CustomLoopbackAudioPath);
        // When audio is stored, a supplied file path is dropped.
        Assert.Null(RetranscribeDialogLogic.BuildOptions(loopbackOnly, RetranscriptionTargetChannel.Loopback, true, "call.wav").CustomLoopbackAudioPath);
    }

    /// <summary>
    /// The remaining positional fields are fixed; only target, offer, download, notice and bar
    /// visibility differ between cases.
    /// </summary>
    private static UpdateSnapshot Snapshot(UpdateTarget? target, UpdateOfferView? offer = null,
        UpdateDownloadView? download = null, UpdateNotice? notice = null, bool barVisible = false) =>
        new(target, false, null, null, offer, download, null, null, notice, barVisible, true, true, false, []);

    [Fact]
    public void UpdateBarShowsProgressOverNoticeOverOfferAndHidesWithoutTarget()
    {
        var version = new ProductVersion(1, 2, 3);
        // The offer size is 10 MiB, shown below as "10 MB", and NewEula asks for a second line
        // about the licence.
        var offer = new UpdateOfferView(version, 10 * 1024 * 1024, null, NewEula: true, Downloaded: false);
        var notice = new UpdateNotice(UpdateNoticeKind.Updated, version, null, new ProductVersion(1, 2, 2), false);

        // Without an update target the bar stays hidden even when it is asked to be visible.
        Assert.Equal(UpdateBarMode.Hidden, UpdateBarModel.From(Snapshot(null, offer, barVisible: true), Ru).Mode);
        // A portable target gets its own mode even though the bar is not asked to be visible.
        Assert.Equal(UpdateBarMode.Portable, UpdateBarModel.From(Snapshot(UpdateTarget.Portable, offer), Ru).Mode);

        // Progress wins over both the notice and the offer; 5 of 10 MiB gives 0.5, shown as 50%.
        var progress = UpdateBarModel.From(Snapshot(UpdateTarget.Msi, offer,
            new UpdateDownloadView(UpdateDownloadPhase.Running, true, 5 * 1024 * 1024, 10 * 1024 * 1024), notice, true), Ru);
        Assert.Equal((UpdateBarMode.Progress, 0.5), (progress.Mode, progress.Progress));
        Assert.Equal("Загрузка версии 1.2.3: 50% (5 МБ из 10 МБ)", progress.Text);

        // Without a download, a notice wins over the offer.
        Assert.Equal("Программа обновлена до версии 1.2.3.", UpdateBarModel.From(Snapshot(UpdateTarget.Msi, offer, notice: notice, barVisible: true), Ru).Text);

        // Only an offer with a visible bar shows the install button, and the changed licence gets
        // a second line.
        var bar = UpdateBarModel.From(Snapshot(UpdateTarget.Msi, offer, barVisible: true), En);
        Assert.Equal((UpdateBarMode.Offer, true), (bar.Mode, bar.ShowInstall));
        Assert.Equal(("Version 1.2.3 is available (10 MB).", "The license agreement has changed."), (bar.Text, bar.SecondLine));
        // The same offer with the bar not visible stays hidden.
        Assert.Equal(UpdateBarMode.Hidden, UpdateBarModel.From(Snapshot(UpdateTarget.Msi, offer), Ru).Mode);
    }

    [Fact]
    public void FirstRunIsRequiredUntilDoneAndTheLicenseWhenItsVersionChanged()
    {
        const string eula = LegalTexts.EulaVersion;
        var fresh = new AppSettings();
        // Completed first run with the current licence version accepted.
        var done = fresh with { FirstRun = new FirstRunSettings { Completed = true }, License = new LicenseSettings { AcceptedEula = eula } };
        // The same settings, but with an older accepted licence version.
        var oldLicense = done with { License = new LicenseSettings { AcceptedEula = "2025.01" } };

        // New settings get the full wizard, finished ones go to the call list, and an outdated
        // licence gets only the licence step.
        Assert.Equal(StartupScreen.FirstRunFull, FirstRunGate.Decide(fresh, eula, skipFirstRun: false));
        Assert.Equal(StartupScreen.Calls, FirstRunGate.Decide(done, eula, skipFirstRun: false));
        Assert.Equal(StartupScreen.FirstRunLicense, FirstRunGate.Decide(oldLicense, eula, skipFirstRun: false));
        // Пропуск мастера для разработки не отменяет принятие соглашения.
        Assert.Equal(FirstRunMode.LicenseOnly, FirstRunGate.RequiredBeforeRecording(fresh, eula, skipFirstRun: true));
        // Nothing is required before recording once first run is done and the current licence is
        // accepted.
        Assert.Null(FirstRunGate.RequiredBeforeRecording(done, eula, skipFirstRun: false));

        // The models step opens only after first run is done, with models missing, and only if it
        // was not shown before.
        Assert.True(FirstRunGate.ShouldOpenModelsStep(done, ModelsStatus.Missing, skipFirstRun: false, alreadyShown: false));
        Assert.False(FirstRunGate.ShouldOpenModelsStep(done, ModelsStatus.Missing, skipFirstRun: false, alreadyShown: true));
        Assert.False(FirstRunGate.ShouldOpenModelsStep(fresh, ModelsStatus.Missing, skipFirstRun: false, alreadyShown: false));
        Assert.False(FirstRunGate.ShouldOpenModelsStep(done, ModelsStatus.Ready, skipFirstRun: false, alreadyShown: false));
    }

    /// <summary>
    /// Russian takes the "one" form for 1 and 21, "few" for 3 and 104, and "many" for 5 and for 12,
    /// a teen despite ending in 2; English has only singular and plural.
    /// </summary>
    [Theory]
    [InlineData("ru-RU", 1, "1 разговор")]
    [InlineData("ru-RU", 3, "3 разговора")]
    [InlineData("ru-RU", 5, "5 разговоров")]
    [InlineData("ru-RU", 12, "12 разговоров")]
    [InlineData("ru-RU", 21, "21 разговор")]
    [InlineData("ru-RU", 104, "104 разговора")]
    [InlineData("en-US", 1, "1 call")]
    [InlineData("en-US", 3, "3 calls")]
    public void TextsTakeTheNumberFormOfTheLanguage(string culture, long count, string expected) =>
        Assert.Equal(expected, UiText.Plural(count, "Calls_Count_One", "Calls_Count_Few", "Calls_Count_Many",
            CultureInfo.GetCultureInfo(culture)));

    [Fact]
    public void TextsAndLegalDocumentsComeInBothLanguages()
    {
        // The argument is put into each language's template, each with its own quotation marks.
        Assert.Equal("По запросу «x» ничего не найдено.", UiText.Format("Calls_SearchNothingFound", Ru, "x"));
        Assert.Equal("Nothing found for \"x\".", UiText.Format("Calls_SearchNothingFound", En, "x"));
        // 65 minutes become an hour with zero-padded minutes.
        Assert.Equal("1 ч 05 мин", TimeText.Duration(TimeSpan.FromMinutes(65), Ru));
        // An unknown key throws rather than falling back to some text.
        Assert.Throws<KeyNotFoundException>(() => UiText.Get("No_Such_Key", Ru));

        var eula = LegalTexts.Eula(Ru);
        // The licence opens with a heading, and some body block names its current version.
        Assert.True(eula.Blocks[0].IsHeading);
        Assert.Contains(eula.Blocks, block => !block.IsHeading && block.Text.Contains(LegalTexts.EulaVersion, StringComparison.Ordinal));
        // A culture with no texts of its own, German here, falls back to the English privacy
        // policy.
        Assert.Equal("torraVik Privacy Policy", LegalTexts.Privacy(CultureInfo.GetCultureInfo("de-DE")).Blocks[0].Text);
    }
}
