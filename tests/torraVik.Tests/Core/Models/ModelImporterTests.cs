/*
 * Checks the statuses ModelVerifier reports for files on disk, and how ModelImporter handles
 * archives and loose files: what it places, what it rejects and what it still reports missing.
 * Spec gives each file the real length and SHA-256 of the test bytes, so verification depends only
 * on file content. Archives are built with ModelDownloadTests.TarBz2 in the nested-folder layout
 * used by k2-fsa.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Models;
using torraVik.Tests.Network.Models;

namespace torraVik.Tests.Core.Models;

// Проверка моделей на диске и импорт архива .tar.bz2 в той форме, в какой их выкладывает k2-fsa.
public sealed class ModelImporterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torraVik-models-").FullName;
    /// <summary>
    /// Random content, so any changed byte changes the hash.
    /// </summary>
    private readonly byte[] _model = RandomNumberGenerator.GetBytes(50_000);
    private readonly byte[] _tokens = Encoding.UTF8.GetBytes("<blk> 0\nа 1\nб 2\n");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string ModelsRoot => Path.Combine(_root, "models");

    /// <summary>
    /// Each spec keeps its files in a directory named "sherpa/" plus its id, with size and hash
    /// computed from the given data.
    /// </summary>
    private static ModelSpec Spec(string id, params (string Name, byte[] Data)[] files) => new(
        id, id, "sherpa/" + id,
        files.Select(file => new ModelFileSpec(file.Name, file.Data.Length, Convert.ToHexStringLower(SHA256.HashData(file.Data)))).ToArray(),
        new Uri("https://example.invalid/" + id + ".tar.bz2"), "MIT");

    [Fact]
    public async Task VerifierReportsOkMissingWrongSizeAndWrongHash()
    {
        ModelSpec[] specs = [Spec("ok", ("a.onnx", _model)), Spec("missing", ("a.onnx", _model)), Spec("size", ("a.onnx", _model)), Spec("hash", ("a.onnx", _model))];
        var store = new ModelFileStore(ModelsRoot);
        // Writes at FinalPath, the same place the verifier looks.
        void Put(ModelSpec spec, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(store.FinalPath(spec, spec.Files[0]))!);
            File.WriteAllBytes(store.FinalPath(spec, spec.Files[0]), data);
        }
        Put(specs[0], _model);
        // One byte short gives SizeMismatch; inverting every byte keeps the length but gives
        // HashMismatch.
        Put(specs[2], _model[..^1]);
        Put(specs[3], _model.Select(b => (byte)~b).ToArray());

        var report = await new ModelVerifier().VerifyAsync(ModelsRoot, specs, CancellationToken.None);

        Assert.False(report.IsOk);
        // Results follow spec order; the size and hash cases share the Corrupted status and differ
        // only by problem kind.
        Assert.Equal(
            [ModelCheckStatus.Ok, ModelCheckStatus.Missing, ModelCheckStatus.Corrupted, ModelCheckStatus.Corrupted],
            report.Results.Select(result => result.Status));
        Assert.Equal(
            [ModelFileProblemKind.NotFound, ModelFileProblemKind.SizeMismatch, ModelFileProblemKind.HashMismatch],
            report.Results.Skip(1).Select(result => result.Problems.Single().Kind));
        // The ok spec passes on its own, so the earlier failure came only from the other three
        // specs.
        Assert.True((await new ModelVerifier().VerifyAsync(ModelsRoot, [specs[0]], CancellationToken.None)).IsOk);
    }

    [Fact]
    public async Task ArchiveImportPlacesVerifiedFilesAndReportsTheRest()
    {
        var spec = Spec("asr", ("model.onnx", _model), ("tokens.txt", _tokens), ("joiner.onnx", _model));
        // Как у k2-fsa: файлы в папке архива и лишнее рядом; joiner в архиве испорчен при том же размере.
        var archive = TarBz2(
            ("sherpa-onnx-asr/model.onnx", _model), ("sherpa-onnx-asr/tokens.txt", _tokens),
            ("sherpa-onnx-asr/joiner.onnx", _model.Reverse().ToArray()), ("sherpa-onnx-asr/README.md", "readme"u8.ToArray()));
        var reports = new List<ModelImportProgress>();

        var result = await new ModelImporter(TimeProvider.System, NullLogger<ModelImporter>.Instance)
            .ImportAsync([archive], [spec], ModelsRoot, new Progress(reports), CancellationToken.None);

        // The README is not in the spec, so it is neither imported nor rejected; the only
        // rejection is the joiner.
        Assert.Equal(["model.onnx", "tokens.txt"], result.Imported.Select(file => file.RelativePath));
        Assert.Equal(new ModelImportRejected("joiner.onnx", ModelImportRejection.Corrupted), Assert.Single(result.Rejected));
        Assert.Equal(new ModelFileRef("asr", "joiner.onnx", _model.Length), Assert.Single(result.StillMissing));
        // The final progress total equals the size of all three spec files: two model-sized files
        // plus tokens.
        Assert.Equal(2 * _model.Length + _tokens.Length, reports[^1].TotalBytes);
        // The partial-download directory is gone after import.
        Assert.False(Directory.Exists(Path.Combine(ModelsRoot, ModelFileStore.PartialDirectoryName)));

        var report = await new ModelVerifier().VerifyAsync(ModelsRoot, [spec], CancellationToken.None);
        // The rejected joiner was never placed, so the verifier finds no file.
        Assert.Equal(ModelFileProblemKind.NotFound, report.Results[0].Problems.Single().Kind);
    }

    [Fact]
    public async Task ChosenForeignFileAndBrokenArchiveAreRejected()
    {
        var spec = Spec("vad", ("silero_vad.onnx", _model));
        var foreign = Path.Combine(_root, "notes.txt");
        File.WriteAllText(foreign, "не модель");
        var broken = Path.Combine(_root, "broken.tar.bz2");
        // A bzip2 header followed by random bytes looks like an archive but cannot be unpacked,
        // giving Unreadable; notes.txt matches no spec file, giving WrongFile.
        File.WriteAllBytes(broken, [.. "BZh9"u8, .. RandomNumberGenerator.GetBytes(200)]);
        var loose = Path.Combine(_root, "silero_vad.onnx");
        File.WriteAllBytes(loose, _model);

        var result = await new ModelImporter(TimeProvider.System, NullLogger<ModelImporter>.Instance)
            .ImportAsync([foreign, broken, loose], [spec], ModelsRoot, null, CancellationToken.None);

        Assert.Equal(
            [new ModelImportRejected("notes.txt", ModelImportRejection.WrongFile), new ModelImportRejected("broken.tar.bz2", ModelImportRejection.Unreadable)],
            result.Rejected);
        // A loose file whose name and hash match the spec is imported directly; rejections keep
        // the input order.
        Assert.Equal("silero_vad.onnx", Assert.Single(result.Imported).RelativePath);
        Assert.Empty(result.StillMissing);
    }

    private string TarBz2(params (string Name, byte[] Data)[] entries)
    {
        // Fixed name, because each test builds at most one archive.
        var path = Path.Combine(_root, "model.tar.bz2");
        File.WriteAllBytes(path, ModelDownloadTests.TarBz2(entries));
        return path;
    }

    /// <summary>
    /// Adds reports synchronously, unlike Progress&lt;T&gt;, which posts to the captured context,
    /// so the list is complete when ImportAsync returns.
    /// </summary>
    private sealed class Progress(List<ModelImportProgress> reports) : IProgress<ModelImportProgress>
    {
        public void Report(ModelImportProgress value) => reports.Add(value);
    }
}
