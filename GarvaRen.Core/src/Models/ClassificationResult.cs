/*
 * Carries the verdict from TypeClassifier.ClassifyText: the kind, an optional code language and a
 * preview text.
 */
namespace GarvaRen.Core.Models;

public sealed class ClassificationResult
{
    public ClipKind Kind { get; init; }
    public string? Language { get; init; }
    public string Preview { get; init; } = string.Empty;
}
