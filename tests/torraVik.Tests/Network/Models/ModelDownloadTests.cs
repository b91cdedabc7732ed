/*
 * These tests run ModelDownloader against a local source directory and a fresh models root, both
 * inside one temporary directory that Dispose deletes. Spec builds a model description from
 * in-memory byte arrays, with each file's size and lowercase SHA-256 hash. Put lays files out
 * under the model's relative directory, in both the source and the target. Progress reports are
 * collected synchronously through Inline, and the checks cover the result, the progress sequence,
 * the file contents and ModelVerifier.
 */
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Tar;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Models;
using torraVik.Network;
using torraVik.Network.Models;

namespace torraVik.Tests.Network.Models;

// Загрузка моделей так, как её ведёт приложение: ModelDownloader.DownloadAsync из каталога-источника
// (TALVETEC_DEV_MODEL_SOURCE_DIR → ModelDownloader.FromDirectory) в корень моделей.
public sealed class ModelDownloadTests : IDisposable
{
    /// <summary>
    /// One retry after 10 ms and a 2-second stall timeout keep failures fast. A zero progress
    /// interval lets every progress report through.
    /// </summary>
    private static readonly ModelDownloadOptions Options = new()
    {
        Retries = 1,
        RetryDelays = [TimeSpan.FromMilliseconds(10)],
        StallTimeout = TimeSpan.FromSeconds(2),
        BufferBytes = 4096,
        ProgressInterval = TimeSpan.Zero,
    };

    private readonly string _root = Directory.CreateTempSubdirectory("torravik-models-").FullName;

    private string Source => Path.Combine(_root, "source");
    private string ModelsRoot => Path.Combine(_root, "models");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Download_TwoFilesWithOneAlreadyPresent_FetchesOnlyTheMissingOne()
    {
        // Different seeds give different contents, and so different hashes, for each file.
        byte[] encoder = Bytes(30_000, 1), tokens = Bytes(5_000, 2);
        var model = Spec("test-asr", ("encoder.onnx", encoder), ("tokens.txt", tokens));
        Put(Source, model, "encoder.onnx", encoder);
        Put(Source, model, "tokens.txt", tokens);
        // The encoder already sits in the models root with correct bytes, so only tokens.txt
        // should be fetched.
        Put(ModelsRoot, model, "encoder.onnx", encoder);
        var progress = new List<ModelDownloadProgress>();
        using var downloader = ModelDownloader.FromDirectory(Source, null, Options, TimeProvider.System, NullLoggerFactory.Instance);

        var result = await downloader.DownloadAsync([model], ModelsRoot, new Inline(progress.Add), CancellationToken.None);

        Assert.Equal((ModelDownloadState.Completed, ModelDownloadError.None), (result.State, result.Error));
        Assert.Equal(["test-asr"], result.CompletedModelIds);
        // Received bytes and the final total are both the 5000 bytes of tokens.txt. The encoder
        // that was already present is not counted.
        Assert.Equal((tokens.Length, (long)tokens.Length), (result.ReceivedBytes, progress[^1].TotalBytes));
        Assert.Equal(["tokens.txt"], progress.Where(p => p.CurrentFile is not null).Select(p => p.CurrentFile).Distinct());
        // The target path comes from Spec's relative directory, "test/" plus the model id.
        Assert.Equal(tokens, File.ReadAllBytes(Path.Combine(ModelsRoot, "test", "test-asr", "tokens.txt")));
        Assert.True((await new ModelVerifier().VerifyAsync(ModelsRoot, [model], CancellationToken.None)).IsOk);
    }

    [Fact]
    public async Task Download_ArchiveMirror_IsImportedAfterDownload()
    {
        byte[] weights = Bytes(40_000, 3), tokens = Bytes(3_000, 5);
        var model = Spec("test-vad", ("model.onnx", weights), ("tokens.txt", tokens));
        // The archive nests the files under a versioned folder and adds a README that the spec
        // does not list.
        var archive = TarBz2(("test-vad-2025/model.onnx", weights), ("test-vad-2025/tokens.txt", tokens),
            ("test-vad-2025/README.md", Bytes(500, 7)));
        Directory.CreateDirectory(Source);
        File.WriteAllBytes(Path.Combine(Source, "test-vad.tar.bz2"), archive);
        // The URI is built on the handler's base address, so the handler serves the file from the
        // source directory. The prefix is the archive folder that is stripped on import, and the
        // size is the exact archive length.
        var mirror = new ModelMirror("github", ModelMirrorKind.TarBz2,
            new Uri(DirectorySourceHandler.BaseAddress, "test-vad.tar.bz2"), "test-vad-2025/", archive.Length);
        var states = new List<ModelDownloadState>();
        using var downloader = new ModelDownloader(Options, TimeProvider.System, NullLoggerFactory.Instance,
            new DirectorySourceHandler(Source, null, TimeProvider.System), [new ModelSource(model, [mirror])]);

        var result = await downloader.DownloadAsync([model], ModelsRoot, new Inline(p => states.Add(p.State)), CancellationToken.None);

        Assert.Equal((ModelDownloadState.Completed, ModelDownloadError.None), (result.State, result.Error));
        Assert.Equal(["test-vad"], result.CompletedModelIds);
        // Distinct keeps first occurrences in order, so the states must appear in exactly this
        // sequence.
        Assert.Equal([ModelDownloadState.Preparing, ModelDownloadState.Downloading, ModelDownloadState.Extracting,
            ModelDownloadState.Verifying, ModelDownloadState.Completed], states.Distinct());
        Assert.Equal(weights, File.ReadAllBytes(Path.Combine(ModelsRoot, "test", "test-vad", "model.onnx")));
        // Files that the spec does not list are left out of the import.
        Assert.False(File.Exists(Path.Combine(ModelsRoot, "test", "test-vad", "README.md")));
        // No partial download files may remain once the download completes.
        Assert.Empty(Directory.GetFiles(ModelsRoot, "*.part", SearchOption.AllDirectories));
    }

    internal static byte[] TarBz2(params (string Name, byte[] Bytes)[] entries)
    {
        using var buffer = new MemoryStream();
        // IsStreamOwner false keeps the memory buffer open when the tar and bzip2 streams are
        // disposed. Disposing them at the end of this block flushes the compressed data before
        // ToArray.
        using (var tar = new TarOutputStream(new BZip2OutputStream(buffer) { IsStreamOwner = false }, Encoding.UTF8))
        {
            foreach (var (name, bytes) in entries)
            {
                var entry = TarEntry.CreateTarEntry(name);
                // The size has to be set before PutNextEntry, because the tar header records it.
                entry.Size = bytes.Length;
                tar.PutNextEntry(entry);
                tar.Write(bytes);
                tar.CloseEntry();
            }
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Each byte is i × seed + i / 97, truncated to a byte. For example, seed 2 and i = 100 give
    /// 200 + 1 = 201.
    /// </summary>
    internal static byte[] Bytes(int length, int seed) => [.. Enumerable.Range(0, length).Select(i => (byte)(i * seed + i / 97))];

    /// <summary>
    /// The id is used as both identifier and name. The URI uses the reserved .invalid domain, so it
    /// never resolves.
    /// </summary>
    internal static ModelSpec Spec(string id, params (string Name, byte[] Bytes)[] files) => new(id, id, "test/" + id,
        [.. files.Select(file => new ModelFileSpec(file.Name, file.Bytes.Length, Convert.ToHexStringLower(SHA256.HashData(file.Bytes))))],
        new Uri("https://model-source.invalid/" + id), "MIT");

    private static void Put(string root, ModelSpec model, string name, byte[] bytes)
    {
        var path = Path.Combine(root, model.RelativeDirectory, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this calls the callback on the reporting thread right away, so the
    /// lists are complete when DownloadAsync returns.
    /// </summary>
    private sealed class Inline(Action<ModelDownloadProgress> report) : IProgress<ModelDownloadProgress>
    {
        public void Report(ModelDownloadProgress value) => report(value);
    }
}
