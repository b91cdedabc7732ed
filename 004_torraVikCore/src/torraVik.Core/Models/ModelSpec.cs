/*
 * Immutable record describing a model's directory, expected files, download address and license.
 */
using System;
using System.Collections.Generic;

namespace torraVik.Core.Models;

/// <summary>
/// Each Files entry carries a relative path, size and SHA-256 sum.
/// </summary>
public sealed record ModelSpec(
    string Id,
    string DisplayName,
    string RelativeDirectory,
    IReadOnlyList<ModelFileSpec> Files,
    Uri DownloadUrl,
    string License);
