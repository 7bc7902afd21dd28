namespace SnapMark;

/// <summary>One clickable, self-painting element on a <see cref="Surface"/>.</summary>
sealed class UiItem
{
    public RectangleF Bounds;
    public Action? Click;
    public Action<MouseEventArgs>? Down;
    public string? Tip;
    public string? TipKey;
    public string? TipDetail;
    /// <summary>
    /// A 0–1 fraction that painters use as a blend and alpha amount.
    /// </summary>
    public float Hover;
    public Action<Graphics, UiItem>? Paint;
    public bool Enabled = true;
    public bool Visible = true;
}
