/*
 * Records that carry model verification outcomes: problems for each file roll up into a check
 * result for each model, and those results roll up into one report covering the whole models root.
 */
using System;
using System.Collections.Generic;

namespace torraVik.Core.Models;

public sealed record ModelFileProblem(
    string FullPath,
    ModelFileProblemKind Kind,
    long? ActualSizeBytes = null,
    string? ActualSha256 = null,
    string? Message = null);

public sealed record ModelCheckResult(
    ModelSpec Spec,
    string FullDirectory,
    ModelCheckStatus Status,
    IReadOnlyList<ModelFileProblem> Problems);

public sealed record ModelVerificationReport(
    string ModelsRoot,
    IReadOnlyList<ModelCheckResult> Results,
    VerifiedModelSet? Models,
    TimeSpan Duration)
{
    /// <summary>
    /// Success depends only on whether a verified model set was produced; problems listed in
    /// Results do not change it.
    /// </summary>
    public bool IsOk => Models is not null;

    /// <summary>
    /// The text is built by the shared formatter, so report wording is kept in one place.
    /// </summary>
    public string ToUserMessage() => ModelReportFormatter.Format(this);
}
