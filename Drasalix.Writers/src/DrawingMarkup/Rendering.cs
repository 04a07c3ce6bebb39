/*
 * Provides the drawing core for metafile players: a live RenderState, a stack of saved states, a
 * table of numbered styles, and helpers that turn shapes, bitmaps and text into SkiaSharp canvas
 * calls. Each drawing helper composes BaseMatrix, the viewport mapping and the state's ExtraMatrix
 * into one matrix. It captures that matrix, together with what it needs from the state, in a small
 * action object and runs the action through RunClipped, which applies the state's device-space
 * clip rectangle. Canvas must be assigned by a subclass before any helper draws. ApplyStyle copies
 * numbered styles into the state's stroke, fill or text slot, and PushState saves a shallow copy,
 * so saved and live states share style objects.
 */
using Drasalix.Core.Engine;
using Drasalix.Core.Ir;
using SkiaSharp;

namespace DrawingMarkup
{
  internal abstract class CanvasRenderer
  {
    protected SkiaSharp.SKCanvas Canvas;

    /// <summary>
    /// Because of the PreConcat order, a point is transformed by ExtraMatrix first, then by the
    /// viewport mapping, then by BaseMatrix.
    /// </summary>
    protected virtual SkiaSharp.SKMatrix ComposeMatrix()
    {
      return BaseMatrix.PreConcat(this.GetViewportMatrix()).PreConcat(State.ExtraMatrix);
    }

    protected SkiaSharp.SKMatrix GetViewportMatrix()
    {
      int orientation = State.Orientation;
      bool scaled;
      if (orientation == 7 || orientation == 8)
      {
        scaled = true;
      }
      else
      {
        scaled = false;
      }

      // For Orientation 7 or 8 with a non-zero page size, a point p maps to ViewOffset +
      // (DeviceSize/PageSize)·(p − ViewOrigin). Example: origin x 100, page width 200 and device
      // width 400 map x 150 to ViewOffset.X + 100. In every other case the mapping is a pure
      // translation with no scaling.
      if (scaled && State.PageSize.Width != 0f && State.PageSize.Height != 0f)
      {
        float scaleX = State.DeviceSize.Width / State.PageSize.Width;
        float scaleY = State.DeviceSize.Height / State.PageSize.Height;
        SkiaSharp.SKMatrix matrix = SkiaSharp.SKMatrix.CreateTranslation(State.ViewOffset.X, State.ViewOffset.Y);
        matrix = matrix.PreConcat(SkiaSharp.SKMatrix.CreateScale(scaleX, scaleY));
        return matrix.PreConcat(SkiaSharp.SKMatrix.CreateTranslation(-State.ViewOrigin.X, -State.ViewOrigin.Y));
      }

      return SkiaSharp.SKMatrix.CreateTranslation(State.ViewOffset.X - State.ViewOrigin.X, State.ViewOffset.Y - State.ViewOrigin.Y);
    }

    /// <summary>
    /// Returns the square root of the absolute determinant, an average linear scale used for stroke
    /// widths. A scale of 2 by 3 gives about 2.45, and mirroring does not make the result negative.
    /// </summary>
    protected float GetDeterminantScale(SkiaSharp.SKMatrix matrix)
    {
      return System.MathF.Sqrt(System.MathF.Abs(matrix.ScaleX * matrix.ScaleY - matrix.SkewX * matrix.SkewY));
    }

    protected void PushState()
    {
      StateStack.Push(State.Clone());
    }

    /// <summary>
    /// A negative count pops that many states; any other count pops exactly one. Popping stops
    /// quietly once the stack is empty. Example: -3 pops three states, and 5 pops one.
    /// </summary>
    protected void PopState(int count)
    {
      for (int times = count < 0 ? -count : 1, i = 0; i < times && StateStack.Count > 0; i++)
      {
        State = StateStack.Pop();
      }
    }

    /// <summary>
    /// With an index, stores or replaces the style in that slot. Without one, it takes the lowest
    /// non-negative key not in use; for example, keys 0, 1 and 3 give 2.
    /// </summary>
    protected void AddStyle(StyleBase style, int? index = null)
    {
      int slot;
      if (index.HasValue)
      {
        slot = index.GetValueOrDefault();
        StyleMap[slot] = style;
        return;
      }

      int free = 0;
      for (; StyleMap.ContainsKey(free); free++)
      {
      }

      StyleMap[free] = style;
    }

    /// <summary>
    /// Replaces the state's stroke, fill or text style by reference, according to the style's
    /// runtime type. Unknown indices and other style types, such as EmptyStyle, leave the state
    /// unchanged.
    /// </summary>
    protected void ApplyStyle(int index)
    {
      StyleBase style;
      if (!StyleMap.TryGetValue(index, out style))
      {
        return;
      }

      global::Styles.StrokeStyle stroke = style as global::Styles.StrokeStyle;
      if (stroke != null)
      {
        State.StrokeStyle = stroke;
        return;
      }

      global::Styles.FillStyle fill = style as global::Styles.FillStyle;
      if (fill != null)
      {
        State.FillStyle = fill;
        return;
      }

      global::Styles.TextStyle text = style as global::Styles.TextStyle;
      if (text == null)
      {
        return;
      }

      State.TextStyle = text;
    }

    /// <summary>
    /// Works on a copy of the path transformed into device coordinates, so the caller's path is not
    /// modified. The copy takes the state's fill type and is disposed after drawing. The matrix is
    /// kept so that StrokePath can scale the width by it.
    /// </summary>
    protected void PaintPath(SkiaSharp.SKPath path, bool fill = true, bool stroke = true)
    {
      CanvasRenderer.StrokeAction action = new CanvasRenderer.StrokeAction();
      action.Fill = fill;
      action.Owner = this;
      action.Stroke = stroke;
      action.Matrix = this.ComposeMatrix();
      action.Path = new SkiaSharp.SKPath(path);
      try
      {
        action.Path.Transform(ref action.Matrix);
        action.Path.FillType = State.FillType;
        this.RunClipped(new System.Action(action.Execute));
      }
      finally
      {
        if (action.Path != null)
        {
          action.Path.Dispose();
        }
      }
    }

    /// <summary>
    /// Draws an already device-space path in the fill colour. A texture tiles in both directions in
    /// device space, because the shader uses the identity matrix.
    /// </summary>
    protected void FillPath(SkiaSharp.SKPath path)
    {
      SkiaSharp.SKPaint fillPaint = new SkiaSharp.SKPaint();
      fillPaint.IsAntialias = true;
      fillPaint.Style = SkiaSharp.SKPaintStyle.Fill;
      fillPaint.Color = State.FillStyle.Color;
      using (SkiaSharp.SKPaint paint = fillPaint)
      {
        SkiaSharp.SKBitmap texture = State.FillStyle.Texture;
        if (texture != null)
        {
          paint.Shader = texture.ToShader(SkiaSharp.SKShaderTileMode.Repeat, SkiaSharp.SKShaderTileMode.Repeat, SkiaSharp.SKSamplingOptions.Default, SkiaSharp.SKMatrix.Identity);
        }

        Canvas.DrawPath(path, paint);
      }
    }

    protected void StrokePath(SkiaSharp.SKPath path, SkiaSharp.SKMatrix matrix)
    {
      // Non-positive widths draw one pixel wide. Other widths are scaled by the matrix and kept at
      // least 1; for example, width 2 under a uniform scale of 3 gives 6.
      float width = System.Math.Max(1f, State.StrokeStyle.StrokeWidth <= 0f ? 1f : State.StrokeStyle.StrokeWidth * this.GetDeterminantScale(matrix));
      SkiaSharp.SKPaint paint = new SkiaSharp.SKPaint();
      paint.IsAntialias = true;
      paint.Style = SkiaSharp.SKPaintStyle.Stroke;
      paint.Color = State.StrokeStyle.Color;
      paint.StrokeWidth = width;
      paint.StrokeCap = SkiaSharp.SKStrokeCap.Round;
      paint.StrokeJoin = SkiaSharp.SKStrokeJoin.Round;
      try
      {
        // The low four bits choose the pattern: 1 gives long dashes, 2 gives dots, and 3 and 4
        // give dash-dot, all as multiples of the width. Every other value strokes solid.
        switch (State.StrokeStyle.DashPattern & 15)
        {
          case 1:
            {
              paint.PathEffect = SkiaSharp.SKPathEffect.CreateDash(new float[] { width * 4f, width * 2f }, 0f);
              break;
            }
          case 2:
            {
              paint.PathEffect = SkiaSharp.SKPathEffect.CreateDash(new float[] { width, width * 2f }, 0f);
              break;
            }
          case 3:
          case 4:
            {
              paint.PathEffect = SkiaSharp.SKPathEffect.CreateDash(new float[]
              {
                width * 4f,
                width * 2f,
                width,
                width * 2f
              }, 0f);
              break;
            }
        }

        Canvas.DrawPath(path, paint);
      }
      finally
      {
        if (paint != null)
        {
          paint.Dispose();
        }
      }
    }

    /// <summary>
    /// Normalizes the rectangle, maps it by the current matrix to a device-space bounding box, and
    /// intersects it with any existing clip. Clips therefore only shrink until the state is popped.
    /// </summary>
    protected void ClipToRect(SkiaSharp.SKRect rect)
    {
      SkiaSharp.SKMatrix matrix = this.ComposeMatrix();
      SkiaSharp.SKRect mapped = matrix.MapRect(new SkiaSharp.SKRect(System.Math.Min(rect.Left, rect.Right), System.Math.Min(rect.Top, rect.Bottom), System.Math.Max(rect.Left, rect.Right), System.Math.Max(rect.Top, rect.Bottom)));
      SkiaSharp.SKRect? clip = State.ClipRect;
      if (clip.HasValue)
      {
        SkiaSharp.SKRect current = clip.GetValueOrDefault();
        mapped.Intersect(current);
      }

      State.ClipRect = mapped;
    }

    /// <summary>
    /// Clips without anti-aliasing and restores the canvas afterwards, so the clip affects only
    /// this one action.
    /// </summary>
    protected void RunClipped(System.Action action)
    {
      SkiaSharp.SKRect clipRect;
      SkiaSharp.SKRect? clip = State.ClipRect;
      if (clip.HasValue)
      {
        clipRect = clip.GetValueOrDefault();
        Canvas.Save();
        Canvas.ClipRect(clipRect, SkiaSharp.SKClipOperation.Intersect, false);
        action();
        Canvas.Restore();
        return;
      }

      action();
    }

    protected static SkiaSharp.SKPath CreatePolygonPath(System.ReadOnlySpan<SkiaSharp.SKPoint> points, bool close)
    {
      using (SkiaSharp.SKPathBuilder builder = new SkiaSharp.SKPathBuilder())
      {
        if (points.Length == 0)
        {
          return builder.Detach();
        }

        builder.MoveTo(points[0]);
        for (int i = 1; i < points.Length; i++)
        {
          builder.LineTo(points[i]);
        }

        if (close)
        {
          builder.Close();
        }

        return builder.Detach();
      }
    }

    protected static SkiaSharp.SKPath CreateRectPath(SkiaSharp.SKRect rect)
    {
      using (SkiaSharp.SKPathBuilder builder = new SkiaSharp.SKPathBuilder())
      {
        builder.AddRect(rect, SkiaSharp.SKPathDirection.Clockwise);
        return builder.Detach();
      }
    }

    protected static SkiaSharp.SKPath CreateOvalPath(SkiaSharp.SKRect rect)
    {
      using (SkiaSharp.SKPathBuilder builder = new SkiaSharp.SKPathBuilder())
      {
        builder.AddOval(rect, SkiaSharp.SKPathDirection.Clockwise);
        return builder.Detach();
      }
    }

    protected static SkiaSharp.SKPath CreateRoundRectPath(SkiaSharp.SKRect rect, float radiusX, float radiusY)
    {
      using (SkiaSharp.SKPathBuilder builder = new SkiaSharp.SKPathBuilder())
      {
        builder.AddRoundRect(new SkiaSharp.SKRoundRect(rect, radiusX, radiusY), SkiaSharp.SKPathDirection.Clockwise);
        return builder.Detach();
      }
    }

    /// <summary>
    /// Angles come from the start and end points relative to the rectangle's centre, and the sweep
    /// is always made negative. Start 0° and end 90° give a sweep of −270°, and equal points give a
    /// full −360° ellipse. Kind 0 leaves an open arc, 1 closes it as a chord, and 2 starts at the
    /// centre so that closing forms a pie.
    /// </summary>
    protected static SkiaSharp.SKPath CreateArcPath(SkiaSharp.SKRect rect, SkiaSharp.SKPoint start, SkiaSharp.SKPoint end, int kind)
    {
      float centerX = rect.MidX;
      float centerY = rect.MidY;
      float startAngle = System.MathF.Atan2(start.Y - centerY, start.X - centerX) * 180f / (float)System.Math.PI;
      float sweep = System.MathF.Atan2(end.Y - centerY, end.X - centerX) * 180f / (float)System.Math.PI - startAngle;
      if (sweep >= 0f)
      {
        sweep -= 360f;
      }

      using (SkiaSharp.SKPathBuilder builder = new SkiaSharp.SKPathBuilder())
      {
        if (kind == 2)
        {
          builder.MoveTo(centerX, centerY);
        }

        // forceMoveTo is true except for pies, so only a pie's arc is joined by a line from the
        // centre point.
        builder.ArcTo(rect, startAngle, sweep, kind != 2);
        if (kind != 0)
        {
          builder.Close();
        }

        return builder.Detach();
      }
    }

    /// <summary>
    /// Draws nothing when the raster operation has no blend mode. The default rop shifted right by
    /// 16 is 204, which maps to SrcOver.
    /// </summary>
    protected void DrawBitmap(SkiaSharp.SKBitmap bitmap, SkiaSharp.SKRect dest, SkiaSharp.SKRect? source = null, uint rop = 13369376u)
    {
      CanvasRenderer.ImageAction action = new CanvasRenderer.ImageAction();
      action.Owner = this;
      action.Bitmap = bitmap;
      action.SourceRect = source;
      action.DestRect = dest;
      action.BlendMode = GetBlendMode(rop);
      if (!action.BlendMode.HasValue)
      {
        return;
      }

      action.Matrix = this.ComposeMatrix();
      this.RunClipped(new System.Action(action.Execute));
    }

    protected static SkiaSharp.SKBlendMode? GetBlendMode(uint rop)
    {
      // Only bits 16 and up of the rop are examined. Code 51 and every unlisted code return null,
      // which DrawBitmap treats as "skip".
      switch (rop >> 16)
      {
        case 204u:
          return SkiaSharp.SKBlendMode.SrcOver;
        case 136u:
          return SkiaSharp.SKBlendMode.Multiply;
        case 238u:
          return SkiaSharp.SKBlendMode.Lighten;
        case 102u:
          return SkiaSharp.SKBlendMode.Difference;
        case 192u:
          return SkiaSharp.SKBlendMode.SrcOver;
        case 51u:
          return default(SkiaSharp.SKBlendMode?);
        default:
          return default(SkiaSharp.SKBlendMode?);
      }
    }

    /// <summary>
    /// Code 240 fills with the current fill, 255 with white and 0 with black; other codes do
    /// nothing. The temporary styles have Mode 0, so FillRect does not skip them, and the previous
    /// fill style is put back afterwards.
    /// </summary>
    protected void DrawRectByMode(SkiaSharp.SKRect rect, uint rop)
    {
      uint code = rop >> 16;
      switch (code)
      {
        case 240u:
          this.FillRect(rect);
          break;
        case 255u:
          {
            global::Styles.FillStyle saved = State.FillStyle;
            State.FillStyle = new global::Styles.FillStyle
            {
              Color = SkiaSharp.SKColors.White
            };
            this.FillRect(rect);
            State.FillStyle = saved;
            break;
          }
        case 0u:
          {
            global::Styles.FillStyle saved = State.FillStyle;
            State.FillStyle = new global::Styles.FillStyle
            {
              Color = SkiaSharp.SKColors.Black
            };
            this.FillRect(rect);
            State.FillStyle = saved;
            break;
          }
      }
    }

    protected void FillRect(SkiaSharp.SKRect rect)
    {
      // Returns without drawing when IsSolid reports Mode 1. Otherwise it transforms a copy of the
      // rectangle path to device coordinates and fills it through RunClipped.
      if (State.FillStyle.IsSolid())
      {
        return;
      }
      using (SkiaSharp.SKPath rectPath = CreateRectPath(rect))
      {
        SkiaSharp.SKMatrix matrix = this.ComposeMatrix();
        CanvasRenderer.FillAction action = new CanvasRenderer.FillAction();
        action.Owner = this;
        action.Path = new SkiaSharp.SKPath(rectPath);
        try
        {
          action.Path.Transform(ref matrix);
          this.RunClipped(new System.Action(action.Execute));
        }
        finally
        {
          if (action.Path != null)
          {
            action.Path.Dispose();
          }
        }
      }
    }

    protected void DrawText(string text, SkiaSharp.SKPoint origin, float[] dx = null)
    {
      CanvasRenderer.TextAction action = new CanvasRenderer.TextAction();
      action.Owner = this;
      action.Origin = origin;
      action.Advances = dx;
      action.Text = text;
      
      // Null or empty text draws nothing. A size below 0.5 in magnitude falls back to 12.
      if (string.IsNullOrEmpty(action.Text))
      {
        return;
      }
      action.Matrix = this.ComposeMatrix();
      action.Style = State.TextStyle;
      action.FontSize = System.MathF.Abs(action.Style.Size);
      
      if (action.FontSize < 0.5f)
      {
        action.FontSize = 12f;
      }
      SkiaSharp.SKTypeface typeface = Drasalix.Writers.Rendering.FontMap.Resolve(action.Style.FontFamily, action.Style.Weight >= 600, action.Style.Italic);
      action.Font = new SkiaSharp.SKFont(typeface, action.FontSize, 1f, 0f);
      action.Font.Subpixel = true;
      try
      {
        action.Font.GetFontMetrics(out action.Metrics);
        // A positive size is treated as the full cell height, so the font is resized until ascent
        // plus descent equals it: size 20 with a cell of 24 gives 20·20/24 ≈ 16.7. A negative size
        // is used directly, as its magnitude, for the font size.
        if (action.Style.Size > 0f)
        {
          float cellHeight = -action.Metrics.Ascent + action.Metrics.Descent;
          if (cellHeight > 0f)
          {
            action.Font.Size = action.FontSize * action.FontSize / cellHeight;
          }

          action.Font.GetFontMetrics(out action.Metrics);
        }

        // With advances, the width is the sum of at most Text.Length of them; without advances,
        // the font measures the string.
        action.TextWidth = ((action.Advances == null || action.Advances.Length <= 0) ? action.Font.MeasureText(action.Text, (SkiaSharp.SKPaint)null) : System.Linq.Enumerable.Sum(System.Linq.Enumerable.Take<float>(action.Advances, action.Text.Length)));
        int align = State.TextAlign;
        // Bits 1–2 of TextAlign choose horizontal placement: 2 ends the text at the origin, 6
        // centres it, and any other value starts it there. Bits 3–4 choose vertical placement: 8
        // puts the descent line at the origin, 24 the baseline, and any other value the ascent
        // line.
        action.StartX = (((align & 6) == 2) ? (0f - action.TextWidth) : (((align & 6) == 6) ? ((0f - action.TextWidth) / 2f) : 0f));
        action.BaselineY = (((align & 0x18) == 8) ? (0f - action.Metrics.Descent) : (((align & 0x18) == 24) ? 0f : (0f - action.Metrics.Ascent)));
        this.RunClipped(new System.Action(action.Execute));
      }
      finally
      {
        if (action.Font != null)
        {
          action.Font.Dispose();
        }
      }
    }

    /// <summary>
    /// Takes absolute sizes, raises a side under 1 to 1, and scales so that the longer side becomes
    /// maxPixels. Example: 400 by 300 with 1600 gives scale 4 and a transparent 1600 by 1200
    /// bitmap.
    /// </summary>
    protected static SkiaSharp.SKBitmap CreateScaledBitmap(float width, float height, int maxPixels, out float scale)
    {
      width = System.Math.Abs(width);
      height = System.Math.Abs(height);
      if (width < 1f || height < 1f)
      {
        width = System.Math.Max(width, 1f);
        height = System.Math.Max(height, 1f);
      }

      scale = (float)maxPixels / System.Math.Max(width, height);
      int pixelWidth = System.Math.Clamp((int)System.Math.Round((double)(width * scale)), 1, maxPixels);
      int pixelHeight = System.Math.Clamp((int)System.Math.Round((double)(height * scale)), 1, maxPixels);
      SkiaSharp.SKBitmap bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(pixelWidth, pixelHeight, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
      bitmap.Erase(SkiaSharp.SKColors.Transparent);
      return bitmap;
    }

    /// <summary>
    /// PushState and PopState replace this reference with whole objects, so a reference taken
    /// before a pop no longer points at the live state.
    /// </summary>
    protected RenderState State = new RenderState();

    protected readonly System.Collections.Generic.Stack<RenderState> StateStack = new System.Collections.Generic.Stack<RenderState>();

    protected readonly System.Collections.Generic.Dictionary<int, StyleBase> StyleMap = new System.Collections.Generic.Dictionary<int, StyleBase>();

    /// <summary>
    /// Applied last to points when the drawing matrix is composed.
    /// </summary>
    protected SkiaSharp.SKMatrix BaseMatrix = SkiaSharp.SKMatrix.Identity;

    protected CanvasRenderer()
    {
    }

    /// <summary>
    /// Holds the path and matrix for one PaintPath call. Filling is skipped when the fill style's
    /// Mode is 1, and stroking is skipped for dash pattern 5.
    /// </summary>
    private sealed class StrokeAction
    {
      internal void Execute()
      {
        if (Fill && !Owner.State.FillStyle.IsSolid())
        {
          Owner.FillPath(Path);
        }
        
        if (this.Stroke && !Owner.State.StrokeStyle.IsCustomDash())
        {
          Owner.StrokePath(Path, Matrix);
        }
      }

      public bool Fill;

      public CanvasRenderer Owner;

      public SkiaSharp.SKPath Path;

      public bool Stroke;

      public SkiaSharp.SKMatrix Matrix;
    }

    private sealed class ImageAction
    {
      internal void Execute()
      {
        // Concatenates the captured matrix, then draws the source rectangle (the whole bitmap by
        // default) into the destination with linear filtering and the chosen blend mode.
        Owner.Canvas.Save();
        Owner.Canvas.Concat(ref Matrix);
        using (SkiaSharp.SKImage image = SkiaSharp.SKImage.FromBitmap(Bitmap))
        {
          SkiaSharp.SKPaint blendPaint = new SkiaSharp.SKPaint();
          blendPaint.BlendMode = BlendMode.Value;
          using SkiaSharp.SKPaint paint = blendPaint;
          SkiaSharp.SKRect source = (SourceRect.HasValue ? SourceRect.GetValueOrDefault() : new SkiaSharp.SKRect(0f, 0f, (float)Bitmap.Width, (float)Bitmap.Height));
          SkiaSharp.SKRect dest = DestRect;
          // A negative width or height mirrors the canvas about the destination centre and
          // normalizes the rectangle, so the image is drawn flipped. Example: Left 10 and Right 0
          // scale x by −1 about 5 and draw into 0..10.
          if (dest.Width < 0f || dest.Height < 0f)
          {
            Owner.Canvas.Scale(dest.Width < 0f ? (-1) : 1, dest.Height < 0f ? (-1) : 1, dest.MidX, dest.MidY);
            dest = new SkiaSharp.SKRect(System.Math.Min(dest.Left, dest.Right), System.Math.Min(dest.Top, dest.Bottom), System.Math.Max(dest.Left, dest.Right), System.Math.Max(dest.Top, dest.Bottom));
          }

          Owner.Canvas.DrawImage(image, source, dest, new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.None), paint);
          Owner.Canvas.Restore();
        }
      }

      public CanvasRenderer Owner;

      public SkiaSharp.SKMatrix Matrix;

      public SkiaSharp.SKBitmap Bitmap;

      public SkiaSharp.SKBlendMode? BlendMode;

      public SkiaSharp.SKRect? SourceRect;

      public SkiaSharp.SKRect DestRect;
    }

    private sealed class FillAction
    {
      internal void Execute()
      {
        Owner.FillPath(Path);
      }

      public CanvasRenderer Owner;

      public SkiaSharp.SKPath Path;
    }

    private sealed class TextAction
    {
      internal void Execute()
      {
        Owner.Canvas.Save();
        Owner.Canvas.Concat(ref Matrix);
        Owner.Canvas.Translate(Origin.X, Origin.Y);
        // Rotation is in tenths of a degree and is negated, so 900 turns the text by −90°.
        if (Style.Rotation != 0)
        {
          Owner.Canvas.RotateDegrees((float)(-Style.Rotation) / 10f);
        }

        // Undoes a mirrored matrix so that glyphs are not drawn reversed or upside down, while
        // their origin still follows the matrix.
        bool flipY = Matrix.ScaleY < 0f;
        bool flipX = Matrix.ScaleX < 0f;
        if (flipY || flipX)
        {
          Owner.Canvas.Scale((float)(flipX ? (-1) : 1), (float)(flipY ? (-1) : 1));
        }

        // An opaque background fills the text box from the ascent line to the descent line across
        // TextWidth.
        if (Owner.State.HasBackground)
        {
          SkiaSharp.SKPaint backgroundPaint = new SkiaSharp.SKPaint();
          backgroundPaint.Color = Owner.State.BackgroundColor;
          using SkiaSharp.SKPaint background = backgroundPaint;
          Owner.Canvas.DrawRect(new SkiaSharp.SKRect(StartX, this.BaselineY + Metrics.Ascent, StartX + this.TextWidth, this.BaselineY + Metrics.Descent), background);
        }

        SkiaSharp.SKPaint paint = new SkiaSharp.SKPaint();
        paint.Color = Owner.State.TextColor;
        paint.IsAntialias = true;
        try
        {
          // Per-character placement is used only when there is an advance for every character;
          // each character is drawn at x, and x then moves on by that character's advance.
          if (Advances != null && Advances.Length > 0 && Advances.Length >= Text.Length)
          {
            float x = StartX;
            for (int i = 0; i < Text.Length; i++)
            {
              Owner.Canvas.DrawText(Text[i].ToString(), x, this.BaselineY, SkiaSharp.SKTextAlign.Left, Font, paint);
              x += Advances[i];
            }
          }
          else
          {
            Owner.Canvas.DrawText(Text, StartX, this.BaselineY, SkiaSharp.SKTextAlign.Left, Font, paint);
          }

          if (Style.Underline)
          {
            // The underline is drawn at the font's underline offset from the baseline, or at a
            // tenth of the font size when the metrics give none.
            Owner.Canvas.DrawLine(StartX, this.BaselineY + Metrics.UnderlinePosition.GetValueOrDefault(this.FontSize * 0.1f), StartX + this.TextWidth, this.BaselineY + Metrics.UnderlinePosition.GetValueOrDefault(this.FontSize * 0.1f), paint);
          }

          Owner.Canvas.Restore();
        }
        finally
        {
          if (paint != null)
          {
            paint.Dispose();
          }
        }
      }

      public CanvasRenderer Owner;

      public SkiaSharp.SKMatrix Matrix;

      public SkiaSharp.SKPoint Origin;

      public global::Styles.TextStyle Style;

      public float StartX;

      public float BaselineY;

      public SkiaSharp.SKFontMetrics Metrics;

      public float TextWidth;

      public float[] Advances;

      public string Text;

      public SkiaSharp.SKFont Font;

      public float FontSize;
    }
  }

  internal abstract class StyleBase
  {
    protected StyleBase()
    {
    }
  }
}

namespace Styles
{
  /// <summary>
  /// The low four bits of DashPattern select the stroke dash; the value 5 counts as a custom dash,
  /// which StrokeAction does not draw.
  /// </summary>
  internal sealed class StrokeStyle : global::DrawingMarkup.StyleBase
  {
    public bool IsCustomDash()
    {
      return (DashPattern & 0xF) == 5;
    }

    public int DashPattern;

    public SkiaSharp.SKColor Color = SkiaSharp.SKColors.Black;

    public float StrokeWidth;
  }

  /// <summary>
  /// IsSolid reports Mode 1, and both PaintPath and FillRect skip filling in that case.
  /// </summary>
  internal sealed class FillStyle : global::DrawingMarkup.StyleBase
  {
    public bool IsSolid()
    {
      return Mode == 1;
    }

    public int Mode;

    public SkiaSharp.SKColor Color = SkiaSharp.SKColors.White;

    public SkiaSharp.SKBitmap Texture;
  }

  internal sealed class TextStyle : global::DrawingMarkup.StyleBase
  {
    public int Weight = 400;

    public string FontFamily = global::Localization.StringTable.GetString327();

    public float Size;

    public bool Italic;

    public bool Underline;

    public bool Strikethrough;

    public int Rotation;
  }

  internal sealed class EmptyStyle : global::DrawingMarkup.StyleBase
  {
  }
}

namespace DrawingMarkup
{
  internal sealed class RenderState
  {
    /// <summary>
    /// MemberwiseClone copies the fields shallowly: value fields and the clip are independent, but
    /// the style objects stay shared with the original.
    /// </summary>
    public RenderState Clone()
    {
      return (RenderState)MemberwiseClone();
    }

    public global::Styles.StrokeStyle StrokeStyle = new global::Styles.StrokeStyle
    {
      Color = SkiaSharp.SKColors.Black
    };

    public global::Styles.FillStyle FillStyle = new global::Styles.FillStyle
    {
      Color = SkiaSharp.SKColors.White
    };

    public global::Styles.TextStyle TextStyle = new global::Styles.TextStyle();

    public SkiaSharp.SKColor TextColor = SkiaSharp.SKColors.Black;

    public bool HasBackground;

    public SkiaSharp.SKColor BackgroundColor = SkiaSharp.SKColors.White;

    public int TextAlign;

    /// <summary>
    /// Copied onto every painted path as its fill rule.
    /// </summary>
    public SkiaSharp.SKPathFillType FillType = SkiaSharp.SKPathFillType.EvenOdd;

    public SkiaSharp.SKPoint ViewOrigin;

    public SkiaSharp.SKRect? ClipRect;

    /// <summary>
    /// The default of 1 selects the translation-only viewport mapping.
    /// </summary>
    public int Orientation = 1;

    public SkiaSharp.SKSize PageSize = new SkiaSharp.SKSize(1f, 1f);

    public SkiaSharp.SKSize DeviceSize = new SkiaSharp.SKSize(1f, 1f);

    public SkiaSharp.SKMatrix ExtraMatrix = SkiaSharp.SKMatrix.Identity;

    public SkiaSharp.SKPoint ViewOffset;

    public SkiaSharp.SKPoint Anchor;

    // Names the WMF player uses for the members above.
    public SkiaSharp.SKPoint WindowOrigin { get => ViewOrigin; set => ViewOrigin = value; }

    public SkiaSharp.SKSize WindowExtent { get => PageSize; set => PageSize = value; }

    public bool OpaqueBackground { get => HasBackground; set => HasBackground = value; }

    public int MapMode { get => Orientation; set => Orientation = value; }

    public SkiaSharp.SKPoint CurrentPosition { get => Anchor; set => Anchor = value; }

    public global::Styles.FillStyle Fill => FillStyle;

    public global::Styles.StrokeStyle Stroke => StrokeStyle;
  }
}
