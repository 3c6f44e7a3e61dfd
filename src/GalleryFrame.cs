/*
 * Shows one image at a time, scaled to fit and centered, and crossfades to it from the prior
 * image. SelectImage swaps the images and, when menu animation is on and high contrast is off,
 * starts a stopwatch and a roughly 60 Hz timer. Each tick repaints until 180 ms pass, then drops
 * the old image. OnPaint draws the old image opaque with the new one fading in over it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PelneNor.Distribution
{
    sealed class GalleryFrame : Control
    {
        Image previous, current;
        readonly Timer animation = new Timer { Interval=16 };
        readonly Stopwatch transition = new Stopwatch();
        public GalleryFrame()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(11,18,24);
            TabStop = false;
            animation.Tick += delegate {
                // Clearing previous makes the next paint draw only the current image at full
                // opacity.
                if (transition.ElapsedMilliseconds >= 180) { animation.Stop(); previous = null; }
                Invalidate();
            };
        }
        public void SelectImage(Image image)
        {
            // Reselecting the same image does not restart the fade.
            if (ReferenceEquals(current, image)) return;
            previous = current; current = image;
            if (previous != null && SystemInformation.IsMenuAnimationEnabled && !SystemInformation.HighContrast)
            { transition.Restart(); animation.Start(); }
            else previous = null;
            Invalidate();
        }
        void DrawImage(Graphics graphics, Image image, float opacity)
        {
            // For example, a 400x300 control and an 800x400 image give scale min(0.5, 0.75) = 0.5,
            // so the image is drawn 400x200 at (0, 50).
            float scale = Math.Min((float)Width/image.Width,(float)Height/image.Height);
            int w = Math.Max(1,(int)Math.Round(image.Width*scale)), h=Math.Max(1,(int)Math.Round(image.Height*scale));
            Rectangle bounds=new Rectangle((Width-w)/2,(Height-h)/2,w,h);
            if (opacity>=1f) { graphics.DrawImage(image,bounds); return; }
            using (ImageAttributes attributes=new ImageAttributes()){
                // Matrix33 scales the alpha channel, so the image is drawn at the given opacity.
                ColorMatrix matrix=new ColorMatrix(); matrix.Matrix33=opacity; attributes.SetColorMatrix(matrix);
                graphics.DrawImage(image,bounds,0,0,image.Width,image.Height,GraphicsUnit.Pixel,attributes);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); if(current==null || Width<1 || Height<1) return;
            e.Graphics.InterpolationMode=InterpolationMode.HighQualityBilinear;
            if (previous!=null) DrawImage(e.Graphics,previous,1f);
            // Halfway through the fade, at 90 ms, the new image is drawn at 0.5 opacity.
            DrawImage(e.Graphics,current,previous==null?1f:Math.Min(1f,transition.ElapsedMilliseconds/180f));
        }
        protected override void Dispose(bool disposing) { if (disposing) animation.Dispose(); base.Dispose(disposing); }
    }
}
