namespace SnapMark;

/// <summary>A base image together with its annotations.</summary>
/// <param name="Base">The base image.</param>
/// <param name="Annots">The annotations.</param>
internal sealed record Snapshot(Bitmap? Base, List<Annot> Annots);
