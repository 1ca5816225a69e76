/*
 * Turns a signature given as text line segments into a bitmap of the requested size. The
 * constructor parses the string into Points with LoadString. It shifts the strokes so their
 * smallest coordinates become zero, and shrinks them uniformly if they exceed the canvas.
 * LoadBackgroundImage then creates a white bitmap and the Graphics that DrawSignature draws on.
 * The Graphics and pen are disposed at the end of the constructor, so image is the only usable
 * result afterwards.
 */
namespace sysaNor
{
    using System;
    using System.Collections;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    
    public class SignatureControl
    {
        /// <summary>
        /// Holds the 24-bit RGB bitmap the constructor produces, width by height pixels.
        /// </summary>
        public Bitmap image;

        /// <summary>
        /// One straight segment of a stroke. It is stored in source coordinates, then shifted and
        /// possibly scaled in place.
        /// </summary>
        private struct LineToDraw
        {
            public int StartX;
            public int StartY;
            public int EndX;
            public int EndY;
        }

        private Graphics GraphicsHandle;

        /// <summary>
        /// Points holds the current segments. NewPoints is a scratch list that each transform fills
        /// before it is copied into a new Points list.
        /// </summary>
        private ArrayList Points = new ArrayList();
        private ArrayList NewPoints = new ArrayList();
        /// <summary>
        /// Disposed at the end of the constructor together with GraphicsHandle.
        /// </summary>
        private Pen SignaturePen = new Pen(Color.Black, 3);
        /// <summary>
        /// Separates the four numbers of one segment; segments themselves are separated by ';'.
        /// </summary>
        private string Delimiter = ",";
        private int width = 0;
        private int height = 0;

        /// <summary>
        /// The minima start above any coordinate, so the strokes' own minimum is found even when
        /// they lie wholly beyond the canvas.
        /// </summary>
        public SignatureControl(int width, int height, string signature)
        {
            // Per-axis shrink factors. Each stays 1 when that axis already fits the canvas, so
            // drawings are never enlarged.
            decimal newWidth = 1;
            decimal newHeight = 1;
            int oldWidth = 0;
            int oldMaxHeight = 0;
            int oldMinWidth = int.MaxValue;
            int oldMinHeight = int.MaxValue;

            this.width = width;
            this.height = height;
            this.LoadString(signature);

            SignatureControl.LineToDraw newLine;

            // Finds the bounding box over every endpoint. The maxima start at 0, so they never
            // come out negative.
            if (this.Points.Count > 0)
            {
                for (int i = 0; i < this.Points.Count; i++)
                {
                    newLine = (SignatureControl.LineToDraw)this.Points[i];

                    if (newLine.StartX > oldWidth)
                    {
                        oldWidth = newLine.StartX;
                    }
                    if (newLine.EndX > oldWidth)
                    {
                        oldWidth = newLine.EndX;
                    }
                    if (newLine.StartY > oldMaxHeight)
                    {
                        oldMaxHeight = newLine.StartY;
                    }
                    if (newLine.EndY > oldMaxHeight)
                    {
                        oldMaxHeight = newLine.EndY;
                    }
                    if (newLine.StartX < oldMinWidth)
                    {
                        oldMinWidth = newLine.StartX;
                    }
                    if (newLine.EndX < oldMinWidth)
                    {
                        oldMinWidth = newLine.EndX;
                    }
                    if (newLine.StartY < oldMinHeight)
                    {
                        oldMinHeight = newLine.StartY;
                    }
                    if (newLine.EndY < oldMinHeight)
                    {
                        oldMinHeight = newLine.EndY;
                    }
                }
            }

            this.NewPoints.Clear();

            // Moves the minimum corner to (0,0). For example, the single segment 10,20,50,40 has
            // minima 10 and 20 and becomes 0,0,40,20. With no points this loop adds nothing.
            for (int i = 0; i < this.Points.Count; i++)
            {
                newLine = (SignatureControl.LineToDraw)this.Points[i];
                newLine.StartX = System.Convert.ToInt32(newLine.StartX - oldMinWidth);
                newLine.EndX = System.Convert.ToInt32(newLine.EndX - oldMinWidth);
                newLine.StartY = System.Convert.ToInt32(newLine.StartY - oldMinHeight);
                newLine.EndY = System.Convert.ToInt32(newLine.EndY - oldMinHeight);
                this.NewPoints.Add(newLine);
            }

            this.Points = new ArrayList(this.NewPoints);

            // This pass measures the shifted points again, so the extent is the shifted span.
            oldWidth = 0;
            oldMaxHeight = 0;
            for (int i = 0; i < this.Points.Count; i++)
            {
                newLine = (SignatureControl.LineToDraw)this.Points[i];

                if (newLine.StartX > oldWidth)
                {
                    oldWidth = newLine.StartX;
                }
                if (newLine.EndX > oldWidth)
                {
                    oldWidth = newLine.EndX;
                }
                if (newLine.StartY > oldMaxHeight)
                {
                    oldMaxHeight = newLine.StartY;
                }
                if (newLine.EndY > oldMaxHeight)
                {
                    oldMaxHeight = newLine.EndY;
                }
                if (newLine.StartX < oldMinWidth)
                {
                    oldMinWidth = newLine.StartX;
                }
                if (newLine.EndX < oldMinWidth)
                {
                    oldMinWidth = newLine.EndX;
                }
                if (newLine.StartY < oldMinHeight)
                {
                    oldMinHeight = newLine.StartY;
                }
                if (newLine.EndY < oldMinHeight)
                {
                    oldMinHeight = newLine.EndY;
                }
            }

            // A factor is set only when the span exceeds the canvas. For example, a span of 400 on
            // a canvas 200 wide gives newWidth 0.5.
            if ((oldWidth - oldMinWidth) > this.width)
            {
                newWidth = System.Convert.ToDecimal(this.width) / System.Convert.ToDecimal(oldWidth - oldMinWidth);
            }

            if ((oldMaxHeight - oldMinHeight) > this.height)
            {
                newHeight = System.Convert.ToDecimal(this.height) / System.Convert.ToDecimal(oldMaxHeight - oldMinHeight);
            }

            // The smaller factor is applied to both axes so the aspect ratio is kept. For example,
            // newWidth 0.5 and newHeight 0.8 give scale 0.5. When no scaling is needed, the
            // drawing stays at the top-left without centering.
            if ((newWidth < 1) || (newHeight < 1))
            {
                decimal scale = 1;

                if (newWidth < newHeight)
                {
                    scale = newWidth;
                }
                else
                {
                    scale = newHeight;
                }

                int rescaleWidth = System.Convert.ToInt32(System.Convert.ToDecimal(oldWidth - oldMinWidth) * scale);
                // Centers the scaled drawing horizontally. For example, a canvas 300 wide holding
                // a span of 200 at scale 0.5 gives (300 - 100) / 2 = 100.
                int rescaleOffsetX = System.Convert.ToInt32((this.width - (oldWidth - oldMinWidth) * scale) / 2);

                this.NewPoints.Clear();

                for (int i = 0; i < this.Points.Count; i++)
                {
                    newLine = (SignatureControl.LineToDraw)this.Points[i];
                    // Convert.ToInt32 on a decimal rounds to the nearest integer, with ties going
                    // to even.
                    newLine.StartX = System.Convert.ToInt32(newLine.StartX * scale) + rescaleOffsetX;
                    newLine.EndX = System.Convert.ToInt32(newLine.EndX * scale) + rescaleOffsetX;
                    // Y gets no offset, so a shrunk drawing sits against the top edge.
                    newLine.StartY = System.Convert.ToInt32(newLine.StartY * scale);
                    newLine.EndY = System.Convert.ToInt32(newLine.EndY * scale);
                    this.NewPoints.Add(newLine);
                }

                this.Points = new ArrayList(this.NewPoints);
            }

            // Must run after the transforms and before DrawSignature, because it creates the
            // GraphicsHandle that DrawSignature uses.
            this.LoadBackgroundImage(); 
            this.DrawSignature();                        
            // After this disposal, DrawSignature cannot be called again on this instance.
            this.GraphicsHandle.Dispose();
            this.SignaturePen.Dispose();
        }

        /// <summary>
        /// Draws each segment as a straight anti-aliased line; parts outside the bitmap are
        /// clipped. With no segments the image stays plain white. The catch rethrows the exception
        /// unchanged.
        /// </summary>
        private void DrawSignature()
        {
            try
            {
                if (this.Points.Count < 1)
                {
                    return;
                }

                SignatureControl.LineToDraw NewLine;

                for (int i = 0; i < this.Points.Count; i++)
                {
                    NewLine = (SignatureControl.LineToDraw)this.Points[i];
                    this.GraphicsHandle.DrawLine(this.SignaturePen, NewLine.StartX, NewLine.StartY, NewLine.EndX, NewLine.EndY);
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Splits on ';' and then on Delimiter. Only pieces with exactly four values become
        /// segments, and others are skipped silently. For example, "0,0,10,10;10,10,20,5;" gives
        /// two segments, and the empty piece after the last ';' is ignored. A non-numeric value
        /// makes int.Parse throw, which propagates out of the constructor. An empty string adds
        /// nothing, and a null string throws when split.
        /// </summary>
        private void LoadString(string sig)
        {
            try
            {
                if (sig != string.Empty)
                {
                    SignatureControl.LineToDraw newLine;
                    string[] lines = sig.Split(';');
                    foreach (string line in lines)
                    {
                        newLine = new SignatureControl.LineToDraw();

                        string[] value = line.Split(this.Delimiter.ToCharArray());

                        if (value.Length == 4)
                        {
                            newLine.StartX = int.Parse(value[0].ToString());
                            newLine.StartY = int.Parse(value[1].ToString());
                            newLine.EndX = int.Parse(value[2].ToString());
                            newLine.EndY = int.Parse(value[3].ToString());
                            this.Points.Add(newLine);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        private void LoadBackgroundImage()
        {
            try
            {
                // Width and height come straight from the constructor; a zero or negative size
                // makes the Bitmap constructor throw.
                this.image = new Bitmap(this.width, this.height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                this.GraphicsHandle = Graphics.FromImage(this.image);
                this.GraphicsHandle.Clear(Color.White);
                // Set before DrawSignature runs so every line is smoothed.
                this.GraphicsHandle.SmoothingMode = SmoothingMode.AntiAlias;
            }
            catch (System.Exception)
            {
                throw;
            }            
        }
    }
}
