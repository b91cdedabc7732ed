namespace torraVik.Windows.Audio;

/// <summary>Открывает одну попытку захвата канала.</summary>
internal interface ICaptureOpener
{
    Task<OpenResult> OpenAsync(OpenRequest request, CancellationToken cancellationToken);
}
