/*
 * Defines the annotation shapes drawn over a screenshot, all sharing one abstract contract for
 * drawing, bounds, hit-testing, moving and handle editing. Each shape paints itself onto a
 * Graphics and is given the underlying bitmap. Lines, freehand strokes, outlined rectangles and
 * step markers paint a translucent offset shadow first and then the real color. Hit tests add half
 * the stroke width to the caller's tolerance, so thin strokes stay easy to pick. Handles exposes
 * editable points and MoveHandle writes one back by index. Clone yields a copy: the freehand
 * stroke copies its point list and the rectangle drops its pixelation cache.
 */
namespace SnapMark
{
    abstract class Annot
    {
        /// <summary>
        /// The shadow is black at alpha 70 of 255, painted ShadowOffset pixels down and to the
        /// right of the shape.
        /// </summary>
        protected static readonly Color ShadowColor = Color.FromArgb(70, 0, 0, 0);
        protected const float ShadowOffset = 2f;

        public Color Color;
        /// <summary>
        /// Width is the stroke width, and it also scales arrowheads, blur block size and step
        /// marker radius.
        /// </summary>
        public float Width;
        public bool Hidden;

        /// <summary>
        /// The base image is passed because the blur kind samples pixels from it; the other shapes
        /// ignore it.
        /// </summary>
        public abstract void Draw(Graphics g, Bitmap baseImage);
        public abstract RectangleF Bounds { get; }
        public abstract bool Hit(PointF p, float tol);
        public abstract void Offset(float dx, float dy);
        /// <summary>
        /// Shapes that keep this empty default (text and step markers) can only be moved as a
        /// whole.
        /// </summary>
        public virtual PointF[] Handles => Array.Empty<PointF>();
        public virtual void MoveHandle(int index, PointF p) { }
        /// <summary>
        /// Only the blur rectangle overrides this to false, since it paints sampled pixels and
        /// never reads Color.
        /// </summary>
        public virtual bool UsesColor => true;
        /// <summary>
        /// MemberwiseClone is shallow, so reference fields stay shared unless a subclass overrides
        /// this.
        /// </summary>
        public virtual Annot Clone() => (Annot)MemberwiseClone();

        public static float Dist(PointF a, PointF b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>
        /// Projects p onto the segment with t clamped to [0,1], so points past an end measure to
        /// that end. Example: a=(0,0), b=(10,0), p=(15,3) gives t=1.5, clamped to 1, and a distance
        /// of sqrt(25+9)≈5.83.
        /// </summary>
        public static float DistToSegment(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float len2 = dx * dx + dy * dy;
            // A near zero-length segment would divide by almost zero, so the distance to a is
            // returned instead.
            if (len2 < 1e-6f) return Dist(p, a);
            float t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0f, 1f);
            return Dist(p, new PointF(a.X + t * dx, a.Y + t * dy));
        }

        /// <summary>
        /// Builds a rectangle from two opposite corners in any order, so a drag in any direction
        /// gives positive width and height.
        /// </summary>
        public static RectangleF Norm(PointF a, PointF b) =>
            RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

        protected static PointF Add(PointF p, float dx, float dy) => new PointF(p.X + dx, p.Y + dy);
    }

    sealed class LineAnnot : Annot
    {
        public PointF A, B;
        public bool Arrow;

        public override void Draw(Graphics g, Bitmap baseImage)
        {
            Paint(g, ShadowColor, ShadowOffset);
            Paint(g, Color, 0f);
        }

        void Paint(Graphics g, Color c, float o)
        {
            PointF a = Add(A, o, o), b = Add(B, o, o);
            float L = Dist(a, b);
            // Lines under half a pixel draw nothing, which also keeps the unit direction below
            // from dividing by zero.
            if (L < 0.5f) return;
            using var pen = new Pen(c, Width)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            };
            if (!Arrow) { g.DrawLine(pen, a, b); return; }
            float nx = (b.X - a.X) / L, ny = (b.Y - a.Y) / L;
            // The head is 3.2 times the width but at least 12, then capped at 60% of the length.
            // Example: Width 5 on a 20 px line gives 16, capped to 12.
            float head = Math.Max(Width * 3.2f, 12f);
            if (head > L * 0.6f) head = L * 0.6f;
            // back is the half-width of the triangle's base.
            float back = head * 0.55f;
            PointF bc = new PointF(b.X - nx * head, b.Y - ny * head);
            // The shaft stops at the neck, 70% of the head length back from the tip, so its end
            // lies under the triangle; the flat cap keeps a round end from bulging out.
            PointF neck = new PointF(b.X - nx * head * 0.7f, b.Y - ny * head * 0.7f);
            pen.EndCap = System.Drawing.Drawing2D.LineCap.Flat;
            g.DrawLine(pen, a, neck);
            using var br = new SolidBrush(c);
            // Triangle of the tip plus two base corners offset along the perpendicular (-ny, nx)
            // by back on either side.
            g.FillPolygon(br, new[]
            {
                b,
                new PointF(bc.X - ny * back, bc.Y + nx * back),
                new PointF(bc.X + ny * back, bc.Y - nx * back)
            });
        }

        /// <summary>
        /// Padding of twice the width plus 4 covers round caps, the arrowhead and the shadow.
        /// </summary>
        public override RectangleF Bounds { get { var r = Norm(A, B); r.Inflate(Width * 2 + 4, Width * 2 + 4); return r; } }
        /// <summary>
        /// Arrows get an extra Width of tolerance for the wider head.
        /// </summary>
        public override bool Hit(PointF p, float tol) => DistToSegment(p, A, B) <= tol + Width / 2 + (Arrow ? Width : 0);
        public override void Offset(float dx, float dy) { A = Add(A, dx, dy); B = Add(B, dx, dy); }
        public override PointF[] Handles => new[] { A, B };
        /// <summary>
        /// Any index other than 0 moves B.
        /// </summary>
        public override void MoveHandle(int i, PointF p) { if (i == 0) A = p; else B = p; }
    }

    sealed class RectAnnot : Annot
    {
        public RectangleF R;
        public RectKind Kind;

        /// <summary>
        /// The pixelated bitmap plus the base image, clipped rectangle and block size it was built
        /// from; a change in any of them triggers a rebuild.
        /// </summary>
        Bitmap _cache;
        Bitmap _cacheBase;
        Rectangle _cacheRect;
        int _cacheBlock;

        public override bool UsesColor => Kind != RectKind.Blur;

        public override void Draw(Graphics g, Bitmap baseImage)
        {
            switch (Kind)
            {
                case RectKind.Box:
                case RectKind.Ellipse:
                    Outline(g, ShadowColor, ShadowOffset);
                    Outline(g, Color, 0f);
                    break;
                case RectKind.Highlight:
                    // The highlight fills at alpha 105 so the content below shows through, and it
                    // has no shadow.
                    using (var br = new SolidBrush(Color.FromArgb(105, Color)))
                        g.FillRectangle(br, R);
                    break;
                case RectKind.Blur:
                    Pixelate(g, baseImage);
                    break;
            }
        }

        void Outline(Graphics g, Color c, float o)
        {
            using var pen = new Pen(c, Width) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            var r = new RectangleF(R.X + o, R.Y + o, R.Width, R.Height);
            if (Kind == RectKind.Ellipse) g.DrawEllipse(pen, r);
            else
            {
                // The corner radius equals Width, capped at 6.
                using var path = Gfx.RoundRect(r, Math.Min(Width, 6f));
                g.DrawPath(pen, path);
            }
        }

        void Pixelate(Graphics g, Bitmap baseImage)
        {
            // Clipped to the image; a rectangle fully outside it or with zero area draws nothing.
            var r = Rectangle.Intersect(Rectangle.Round(R), new Rectangle(0, 0, baseImage.Width, baseImage.Height));
            if (r.Width < 1 || r.Height < 1) return;
            // Example: Width 3 gives 7.5, rounded to 8; Width 1 gives 2.5, rounded to 2, then
            // raised to the minimum of 4.
            int block = Math.Max(4, (int)MathF.Round(Width * 2.5f));
            if (_cache == null || _cacheRect != r || _cacheBlock != block || _cacheBase != baseImage)
            {
                // Ceiling division gives one cell per block: width 100 with block 8 yields 13
                // cells.
                int sw = Math.Max(1, (r.Width + block - 1) / block);
                int sh = Math.Max(1, (r.Height + block - 1) / block);
                using var small = new Bitmap(sw, sh, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var gs = Graphics.FromImage(small))
                using (var attrs = new System.Drawing.Imaging.ImageAttributes())
                {
                    // Mirrored wrapping makes bicubic sampling at the region's border read
                    // mirrored pixels instead of empty space.
                    attrs.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    gs.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    gs.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    // Downscaling averages each block of the region into one pixel.
                    gs.DrawImage(baseImage, new Rectangle(0, 0, sw, sh),
                                 r.X, r.Y, r.Width, r.Height, GraphicsUnit.Pixel, attrs);
                }
                var cache = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var gb = Graphics.FromImage(cache))
                {
                    gb.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    gb.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    // Nearest-neighbor upscaling makes hard-edged blocks; sw*block can exceed the
                    // cache width, so the last row and column of blocks are cut off.
                    gb.DrawImage(small, new Rectangle(0, 0, sw * block, sh * block), 0, 0, sw, sh, GraphicsUnit.Pixel);
                }
                // The old cache is disposed only after its replacement exists.
                _cache?.Dispose();
                _cache = cache;
                _cacheRect = r;
                _cacheBlock = block;
                // The base image is compared by reference, so a different Bitmap object forces a
                // rebuild.
                _cacheBase = baseImage;
            }
            // The caller's interpolation mode is restored so later drawing is unaffected.
            var prev = g.InterpolationMode;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.DrawImage(_cache, r, new Rectangle(0, 0, r.Width, r.Height), GraphicsUnit.Pixel);
            g.InterpolationMode = prev;
        }

        public override RectangleF Bounds { get { var r = R; r.Inflate(Width + 3, Width + 3); return r; } }

        /// <summary>
        /// Highlight and blur are hit anywhere inside the padded rectangle, the ellipse only near
        /// its outline, and the box only near its edges.
        /// </summary>
        public override bool Hit(PointF p, float tol)
        {
            var ext = R;
            ext.Inflate(tol + Width / 2, tol + Width / 2);
            if (!ext.Contains(p)) return false;
            if (Kind is RectKind.Highlight or RectKind.Blur) return true;
            if (Kind == RectKind.Ellipse)
            {
                using var path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddEllipse(R);
                // A pen of Width plus twice tol makes the outline hit band reach tol plus Width/2
                // on each side.
                using var pen = new Pen(Color.Black, Width + tol * 2);
                return path.IsOutlineVisible(p, pen);
            }
            var inner = R;
            inner.Inflate(-(tol + Width / 2), -(tol + Width / 2));
            // A box is hit only outside the shrunk inner rectangle; if shrinking collapses it, the
            // whole area counts.
            return inner.Width <= 0 || inner.Height <= 0 || !inner.Contains(p);
        }

        public override void Offset(float dx, float dy) => R.Offset(dx, dy);

        public override PointF[] Handles => new[]
        {
            new PointF(R.Left, R.Top), new PointF(R.Right, R.Top),
            new PointF(R.Right, R.Bottom), new PointF(R.Left, R.Bottom)
        };

        public override void MoveHandle(int i, PointF p)
        {
            var hs = Handles;
            // Handles run TL, TR, BR, BL, so (i+2)%4 is the opposite corner and stays fixed.
            // Example: dragging handle 0 keeps BR, and Norm allows dragging past it.
            R = Norm(hs[(i + 2) % 4], p);
        }

        public override Annot Clone()
        {
            var c = (RectAnnot)MemberwiseClone();
            // The copy must not share and later dispose the same bitmap; it rebuilds its cache on
            // first draw.
            c._cache = null;
            c._cacheBase = null;
            return c;
        }
    }

    sealed class PenAnnot : Annot
    {
        public List<PointF> Points = new List<PointF>();

        public override void Draw(Graphics g, Bitmap baseImage)
        {
            Paint(g, ShadowColor, ShadowOffset);
            Paint(g, Color, 0f);
        }

        void Paint(Graphics g, Color c, float o)
        {
            if (Points.Count == 0) return;
            // A single point is drawn as a dot with diameter Width.
            if (Points.Count == 1)
            {
                using var br = new SolidBrush(c);
                var p = Points[0];
                g.FillEllipse(br, p.X + o - Width / 2, p.Y + o - Width / 2, Width, Width);
                return;
            }
            using var pen = new Pen(c, Width)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            };
            g.DrawLines(pen, Points.Select(p => Add(p, o, o)).ToArray());
        }

        public override RectangleF Bounds
        {
            get
            {
                if (Points.Count == 0) return RectangleF.Empty;
                var r = RectangleF.FromLTRB(Points.Min(p => p.X), Points.Min(p => p.Y),
                                            Points.Max(p => p.X), Points.Max(p => p.Y));
                r.Inflate(Width + 3, Width + 3);
                return r;
            }
        }

        public override bool Hit(PointF p, float tol)
        {
            // A single point accepts tol plus the full Width; an empty list skips the loop and
            // returns false.
            if (Points.Count == 1) return Dist(p, Points[0]) <= tol + Width;
            for (int i = 1; i < Points.Count; i++)
                if (DistToSegment(p, Points[i - 1], Points[i]) <= tol + Width / 2) return true;
            return false;
        }

        public override void Offset(float dx, float dy)
        {
            for (int i = 0; i < Points.Count; i++) Points[i] = Add(Points[i], dx, dy);
        }

        public override Annot Clone()
        {
            var c = (PenAnnot)MemberwiseClone();
            // A separate list keeps edits to the copy's points off the original.
            c.Points = new List<PointF>(Points);
            return c;
        }
    }

    sealed class TextAnnot : Annot
    {
        public PointF Pos;
        public string Text = "";
        public float Size = 26f;
        public static readonly FontFamily Family = new FontFamily("Segoe UI");
        /// <summary>
        /// Maps stroke width to font size: Width 4 gives 12+14=26, the default Size.
        /// </summary>
        public static float SizeForWidth(float width) => 12f + width * 3.5f;

        System.Drawing.Drawing2D.GraphicsPath BuildPath()
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            // Typographic format drops the default padding so glyphs sit tightly at Pos.
            using var sf = new StringFormat(StringFormat.GenericTypographic);
            // Text becomes a bold outline path so it can be stroked with a halo and then filled.
            path.AddString(Text, Family, (int)FontStyle.Bold, Size, Pos, sf);
            return path;
        }

        public override void Draw(Graphics g, Bitmap baseImage)
        {
            if (string.IsNullOrEmpty(Text)) return;
            using var path = BuildPath();
            // The halo is dark gray around light colors and white otherwise, Size/6.5 thick with a
            // minimum of 2.5 (Size 26 gives 4).
            using var halo = new Pen(Gfx.IsLight(Color) ? Color.FromArgb(40, 40, 40) : Color.White,
                                     Math.Max(2.5f, Size / 6.5f)) { LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            using var br = new SolidBrush(Color);
            g.DrawPath(halo, path);
            g.FillPath(br, path);
        }

        public override RectangleF Bounds
        {
            get
            {
                // Empty text still gets a Size by Size square at Pos, so it keeps an area to hit.
                if (string.IsNullOrEmpty(Text)) return new RectangleF(Pos, new SizeF(Size, Size));
                using var path = BuildPath();
                var r = path.GetBounds();
                // Padding of Size/5+3 covers the halo stroke around the glyph path.
                r.Inflate(Size / 5 + 3, Size / 5 + 3);
                return r;
            }
        }

        public override bool Hit(PointF p, float tol)
        {
            // The hit area is the whole padded box plus tol, not the glyph shapes.
            var r = Bounds;
            r.Inflate(tol, tol);
            return r.Contains(p);
        }

        public override void Offset(float dx, float dy) => Pos = Add(Pos, dx, dy);
    }

    sealed class StepAnnot : Annot
    {
        public PointF C;
        public int Number;

        /// <summary>
        /// Example: Width 4 gives a radius of 20.
        /// </summary>
        public float Radius => 10f + Width * 2.5f;

        public override void Draw(Graphics g, Bitmap baseImage)
        {
            float r = Radius;
            using (var sh = new SolidBrush(ShadowColor))
                g.FillEllipse(sh, C.X - r + ShadowOffset, C.Y - r + ShadowOffset, r * 2, r * 2);
            using (var br = new SolidBrush(Color))
                g.FillEllipse(br, C.X - r, C.Y - r, r * 2, r * 2);
            // The white ring is r/8 wide, at least 2.
            using (var ring = new Pen(Color.White, Math.Max(2f, r / 8)))
                g.DrawEllipse(ring, C.X - r, C.Y - r, r * 2, r * 2);
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                string s = Number.ToString();
                // Multi-digit numbers use a smaller em so they fit: with r 20, "12" gets 19 and
                // "7" gets 23.
                float em = r * (s.Length > 1 ? 0.95f : 1.15f);
                // The layout box is shifted down by 4% of r before the digits are centered in it.
                path.AddString(s, TextAnnot.Family, (int)FontStyle.Bold, em, new RectangleF(C.X - r, C.Y - r + r * 0.04f, r * 2, r * 2), sf);
            }
            // The digits are dark on a light fill and white otherwise.
            using var tb = new SolidBrush(Gfx.IsLight(Color) ? Color.FromArgb(30, 30, 30) : Color.White);
            g.FillPath(tb, path);
        }

        /// <summary>
        /// Padding of 4 beyond the radius covers the shadow offset of 2.
        /// </summary>
        public override RectangleF Bounds { get { float r = Radius + 4; return new RectangleF(C.X - r, C.Y - r, r * 2, r * 2); } }
        /// <summary>
        /// A hit lands anywhere inside the circle, widened by tol.
        /// </summary>
        public override bool Hit(PointF p, float tol) => Dist(p, C) <= Radius + tol;
        public override void Offset(float dx, float dy) => C = Add(C, dx, dy);
    }
}
