/*
 * Mirror layouts for model downloads; Files is zero and so is the default value.
 */
namespace torraVik.Network.Models;

public enum ModelMirrorKind
{
    Files = 0,
    File = 1,
    TarBz2 = 2,
}
