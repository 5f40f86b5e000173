/*
 * Nested helper types for the main form. The preview box fits the image inside its client area,
 * shades everything outside the current crop and frames the crop in teal; with no image it draws a
 * placeholder instead. The crop comes from one of three sources in order: an applied crop, a
 * normalized crop on a processed preview, or the digital zoom and focus settings. The two records
 * carry a phone zoom request and a paused frame with its bitmap, and the colour table maps a
 * desktop palette onto menu rendering.
 */
using System.ComponentModel;

using TeltaRia;


using TeltaRia.Video;



namespace TeltaRia.Desktop;



internal sealed partial class MainForm : Form

{

    private sealed class TeltaRiaPreviewBox : PictureBox

    {

        /// <summary>
        /// Hidden keeps the designer from serializing these runtime values; zoom 1 with focus at
        /// the centre means no crop.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double Zoom { get; set; } = 1;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double FocusX { get; set; } = .5;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double FocusY { get; set; } = .5;



        /// <summary>
        /// ResizeRedraw is needed because ImageBounds depends on ClientSize, so every resize must
        /// repaint the letterbox and the crop frame.
        /// </summary>
        public TeltaRiaPreviewBox() { DoubleBuffered = true; ResizeRedraw = true; }


        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool PreviewDisabled { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool ProcessedPreview { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool CropApplied { get; set; }

        /// <summary>
        /// Read only when ProcessedPreview is set and CropApplied is not. Its values are fractions
        /// of the displayed image: X .25 and Width .5 on a 400-pixel-wide image give an offset of
        /// 100 and a width of 200.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RectangleF? NormalizedCrop { get; set; }

        public RectangleF ImageBounds
        {
            get
            {
                if (Image is null) return RectangleF.Empty;
                // Uniform fit: client 800x600 with image 1920x1080 gives scale min(.417, .556) =
                // .417, so 800x450 centred at top (600-450)/2 = 75.
                var scale = Math.Min((float)ClientSize.Width / Image.Width, (float)ClientSize.Height / Image.Height);
                var width = Image.Width * scale;
                var height = Image.Height * scale;
                return new RectangleF((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
            }
        }

        public RectangleF CropBounds
        {
            get
            {
                var image = ImageBounds;
                // An applied crop means the image is already cropped, so the frame covers the
                // whole displayed image.
                if (CropApplied) return image;
                if (ProcessedPreview && NormalizedCrop is { } crop)
                    return new RectangleF(image.Left + crop.X * image.Width,
                        image.Top + crop.Y * image.Height,
                        crop.Width * image.Width,
                        crop.Height * image.Height);
                // The zoom crop is computed relative to the image's top-left corner, then shifted
                // to client coordinates.
                var boxCrop = DigitalZoom.Crop(image.Width, image.Height, Zoom, FocusX, FocusY);
                boxCrop.Offset(image.Location);
                return boxCrop;
            }
        }

        protected override void OnPaint(PaintEventArgs pe)
        {

            pe.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            base.OnPaint(pe);

            // With a normalized crop, the overlay shows only when it is narrower or shorter than
            // the full image; otherwise it shows only when Zoom exceeds 1.
            var cropDiffers = ProcessedPreview && !CropApplied && NormalizedCrop is { } normalized
                ? normalized.Width < 1f || normalized.Height < 1f
                : Zoom > 1;

            if (Image is not null && cropDiffers)
            {
                var image = ImageBounds;
                var crop = CropBounds;

                if (!CropApplied)
                {
                    // The shaded area is the image minus the crop, so only pixels that the crop
                    // would discard are darkened.
                    using var outside = new Region(image);
                    outside.Exclude(crop);
                    using (var shade = new SolidBrush(Color.FromArgb(145, 0, 0, 0)))
                        pe.Graphics.FillRegion(shade, outside);
                }

                // Two pixels at 96 DPI, so three at 144 DPI.
                using var frame = new Pen(Teal, 2f * this.Dpi / 96f);
                // A stroke is centred on its path, so shrinking by half the pen width keeps the
                // whole frame inside the crop.
                crop.Inflate(-frame.Width / 2, -frame.Width / 2);
                if (crop.Width > 0 && crop.Height > 0)
                    pe.Graphics.DrawRectangle(frame, crop.X, crop.Y, crop.Width, crop.Height);
            }

            // The placeholder is drawn only with no image and a box of at least 200x140; smaller
            // boxes stay blank.
            if (Image is not null || Width < 200 || Height < 140) return;

            var g = pe.Graphics;

            float dpi = this.Dpi / 96f;

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            g.TranslateTransform(Width / 2f, Height / 2f);

            // After centring and scaling, the glyph coordinates below are 96-DPI pixels measured
            // from the middle of the box.
            g.ScaleTransform(dpi, dpi);

            using var linePen = new Pen(Color.FromArgb(70, 92, 98), 1.5f);

            using var teal = new SolidBrush(Teal);

            using var paper = new SolidBrush(Paper);

            using var surface = new SolidBrush(PreviewSurface);

            using var mutedBrush = new SolidBrush(PreviewMuted);

            using (var font = new Font("Segoe UI Variable Display", 16f, FontStyle.Bold, GraphicsUnit.Pixel))

            using (var normal = new Font("Segoe UI Variable Text", 12f, FontStyle.Regular, GraphicsUnit.Pixel))

            using (var centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })

            {

                // The hidden-preview state draws its own glyph and message and returns before the
                // camera glyph.
                if (PreviewDisabled)

                {

                    g.DrawEllipse(linePen, -20, -52, 40, 28);

                    g.DrawLine(linePen, -22, -20, 22, -56);

                    g.DrawString("Preview hidden", font, paper, new RectangleF(-200, -4, 400, 30), centered);

                    g.DrawString("Your camera output continues while connected.", normal, mutedBrush,

                        new RectangleF(-215, 28, 430, 26), centered);

                    return;

                }



                // Camera glyph

                using var cam = new Pen(PreviewMuted, 2f);

                g.DrawRoundedRectangle(cam, new Rectangle(-26, -45, 52, 36), new Size(8, 8));

                g.DrawEllipse(cam, -9, -36, 18, 18);

                g.DrawLine(cam, -13, -46, -8, -53);

                g.DrawLine(cam, -8, -53, 8, -53);

                g.DrawLine(cam, 8, -53, 13, -46);

                g.DrawString("Your preview will appear here", font, paper,

                    new RectangleF(-215, 14, 430, 30), centered);

            }

        }

    }



    private sealed record PhoneZoomTarget(MjpegStreamClient Client, CameraLens Camera, double Value);

    /// <summary>
    /// ManualPause defaults to true; Dispose releases only the bitmap, not Frame.
    /// </summary>
    internal sealed record RecoveryPauseSnapshot(
        DecodedVideoFrame Frame, Bitmap Image, bool ManualPause = true) : IDisposable
    {
        public void Dispose() => Image?.Dispose();
    }

    /// <summary>
    /// Begin, middle and end gradient colours are set to the same value, so selected and pressed
    /// items render flat.
    /// </summary>
    private sealed class MenuColors(DesktopPalette colors) : ProfessionalColorTable

    {

        public override Color ToolStripDropDownBackground => colors.Surface;

        public override Color MenuBorder => colors.Border;

        public override Color MenuItemSelected => colors.Selection;

        public override Color MenuItemSelectedGradientBegin => colors.Selection;

        public override Color MenuItemSelectedGradientEnd => colors.Selection;

        public override Color MenuItemPressedGradientBegin => colors.Selection;

        public override Color MenuItemPressedGradientMiddle => colors.Selection;

        public override Color MenuItemPressedGradientEnd => colors.Selection;

        public override Color MenuItemBorder => colors.Border;

        public override Color CheckBackground => colors.Selection;

        public override Color CheckSelectedBackground => colors.Selection;

        public override Color SeparatorDark => colors.Border;

        public override Color SeparatorLight => colors.Border;

        public override Color ImageMarginGradientBegin => colors.Surface;

        public override Color ImageMarginGradientMiddle => colors.Surface;

        public override Color ImageMarginGradientEnd => colors.Surface;

    }

}
