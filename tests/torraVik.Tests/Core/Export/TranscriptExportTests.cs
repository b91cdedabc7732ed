/*
 * Builds an ExportDocument from a stored call and writes it as Markdown and as DOCX through
 * ExportFile, then checks the text and the Word paragraph structure. The other tests cover how
 * ExportFile handles an existing target, invalid paths, I/O errors and cancellation. The small
 * Document helper builds a one-line document, so those file-handling tests do not depend on a
 * stored call.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using torraVik.Core.Export;
using torraVik.Core.Transcription;
using torraVik.Tests.Core.Playback;

namespace torraVik.Tests.Core.Export;

public sealed class TranscriptExportTests
{
    [Fact]
    public async Task StoredCall_ExportsToMarkdownAndDocx()
    {
        await using StoredCall call = await StoredCall.CreateAsync();
        ExportDocument document = TranscriptExport.CreateDocument(await call.LoadAsync(), new ExportOptions());
        string folder = Path.Combine(call.Root, "export");

        // SuggestFileName writes the time with a hyphen instead of a colon, as the expected file
        // name shows; FailIfExists succeeds because the folder is new.
        ExportFileResult markdown = await ExportFile.WriteAsync(document, ExportFormat.Markdown,
            Path.Combine(folder, TranscriptExport.SuggestFileName(document, ExportFormat.Markdown)), ExportFileMode.FailIfExists, CancellationToken.None);
        Assert.Equal((Path.Combine(folder, "Созвон 02.03.2026 10-15.md"), 2), (markdown.Path, markdown.Utterances));
        // The asterisks in the spoken text are escaped with backslashes so Markdown shows them
        // literally; the DOCX keeps the same text unescaped.
        Assert.Equal(
            "# Созвон 02.03.2026 10:15\n\n"
            + "Дата: 02.03.2026 10:15 · Длительность: 00:00:03 · Участники: Я, Собеседник · Реплик: Я — 1, Собеседник — 1\n\n"
            + "**[00:00] Я:** Привет, это \\*я\\*\n\n"
            + "**[00:01] Собеседник:** Добрый день\n\n"
            + "---\n\n*" + TranscriptExport.Signature + "*\n",
            File.ReadAllText(markdown.Path));

        ExportFileResult docx = await ExportFile.WriteAsync(document, ExportFormat.Docx,
            Path.Combine(folder, TranscriptExport.SuggestFileName(document, ExportFormat.Docx)), ExportFileMode.FailIfExists, CancellationToken.None);
        using WordprocessingDocument word = WordprocessingDocument.Open(docx.Path, false);
        Assert.Equal("Созвон 02.03.2026 10:15", word.PackageProperties.Title);
        // Each paragraph becomes its style id plus its runs, each run as a pair of bold flag and
        // text.
        var paragraphs = word.MainDocumentPart!.Document!.Body!.Elements<Paragraph>()
            .Select(paragraph => (Style: paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value,
                Runs: paragraph.Elements<Run>().Select(run => (run.RunProperties?.Bold is not null, run.InnerText)).ToArray()))
            .ToList();
        Assert.Equal(("Title", "Созвон 02.03.2026 10:15"), (paragraphs[0].Style, paragraphs[0].Runs.Single().InnerText));
        // Only Normal-style paragraphs are transcript lines; the title and signature use other
        // styles.
        var lines = paragraphs.Where(paragraph => paragraph.Style == "Normal").Select(paragraph => paragraph.Runs).ToList();
        Assert.Equal(2, lines.Count);
        // Each line is split into a bold run for time and speaker, followed by a plain run for the
        // text.
        Assert.Equal([(true, "[00:00] Я: "), (false, "Привет, это *я*")], lines[0]);
        Assert.Equal([(true, "[00:01] Собеседник: "), (false, "Добрый день")], lines[1]);
        Assert.Equal(TranscriptExport.Signature, paragraphs[^1].Runs.Single().InnerText);
    }

    [Fact]
    public async Task ExportFile_FailsKeepsOverwritesOrNumbersAnExistingFile()
    {
        string folder = TempFolder();
        string path = Path.Combine(folder, "Созвон.md");
        File.WriteAllText(path, "старое");

        // FailIfExists throws ExportFileException carrying AlreadyExists and the path, and the old
        // content stays.
        var exists = await Assert.ThrowsAsync<ExportFileException>(
            () => ExportFile.WriteAsync(Document("первый"), ExportFormat.Markdown, path, ExportFileMode.FailIfExists, CancellationToken.None));
        Assert.Equal((ExportFileError.AlreadyExists, path), (exists.Error, exists.Path));
        Assert.Equal("старое", File.ReadAllText(path));

        ExportFileResult second = await ExportFile.WriteAsync(Document("второй"), ExportFormat.Markdown, path, ExportFileMode.UniqueName, CancellationToken.None);
        ExportFileResult third = await ExportFile.WriteAsync(Document("третий"), ExportFormat.Markdown, path, ExportFileMode.UniqueName, CancellationToken.None);
        // UniqueName leaves the taken name alone and numbers from (2) upward, moving to (3) once
        // (2) exists.
        Assert.Equal((Path.Combine(folder, "Созвон (2).md"), Path.Combine(folder, "Созвон (3).md")), (second.Path, third.Path));
        Assert.Contains("второй", File.ReadAllText(second.Path));

        ExportFileResult overwritten = await ExportFile.WriteAsync(Document("новый"), ExportFormat.Markdown, path, ExportFileMode.Overwrite, CancellationToken.None);
        Assert.Equal(path, overwritten.Path);
        Assert.Contains("новый", File.ReadAllText(path));
        // Bytes reports the size actually written.
        Assert.Equal(new FileInfo(path).Length, overwritten.Bytes);
        // Three files remain: the overwritten original, (2) and (3); no temporary file is left
        // over.
        Assert.Equal(3, Directory.GetFiles(folder).Length);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task ExportFile_ReportsItsErrorsAndLeavesNoTemporaryFile()
    {
        string folder = TempFolder();
        string blocker = Path.Combine(folder, "файл");
        File.WriteAllText(blocker, "не каталог");

        // Overwrite mode is used so each failure comes from the path itself, not from an existing
        // file.
        async Task<ExportFileError> FailureOf(string path)
        {
            var error = await Assert.ThrowsAsync<ExportFileException>(
                () => ExportFile.WriteAsync(Document("текст"), ExportFormat.Docx, path, ExportFileMode.Overwrite, CancellationToken.None));
            return error.Error;
        }

        // A trailing separator leaves no file name, and an embedded NUL character is not allowed
        // in a path; both count as InvalidPath.
        Assert.Equal(ExportFileError.InvalidPath, await FailureOf(folder + Path.DirectorySeparatorChar));
        Assert.Equal(ExportFileError.InvalidPath, await FailureOf(Path.Combine(folder, "a\0b.docx")));
        // A file sits where a directory is needed, so the path is well-formed but the write fails
        // with IoError.
        Assert.Equal(ExportFileError.IoError, await FailureOf(Path.Combine(blocker, "Созвон.docx")));

        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A token cancelled beforehand must stop the write; ThrowsAnyAsync also accepts derived
        // exceptions such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => ExportFile.WriteAsync(Document("текст"), ExportFormat.Docx, Path.Combine(folder, "Созвон.docx"), ExportFileMode.Overwrite, cancelled.Token));
        // After all the failures, only the blocker file is left.
        Assert.Equal([blocker], Directory.GetFiles(folder));
        Directory.Delete(folder, recursive: true);
    }

    private static ExportDocument Document(string text) => new(
        "Созвон", new DateTimeOffset(2026, 3, 2, 10, 15, 0, TimeSpan.Zero), TimeSpan.FromSeconds(3), ["Я"], null,
        [new ExportLine(TimeSpan.Zero, "Я", SpeakerRole.Me, text)], TranscriptExport.Signature);

    private static string TempFolder()
    {
        // A Guid makes the folder unique, so parallel tests do not collide.
        string folder = Path.Combine(Path.GetTempPath(), "torravik-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
