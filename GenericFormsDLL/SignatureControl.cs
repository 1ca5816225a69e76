/*
 * Turns a signature string into a bitmap of the given size. The constructor creates a transparent
 * canvas, parses the string into line segments held in Points, draws each one with a 3-pixel black
 * pen, and then disposes the Graphics and Pen. The image field stays usable afterwards.
 */
using System;
using System.Drawing;

namespace GenericFormsDLL
{
    /// <summary>
    /// Builds the bitmap and draws every segment during construction, so image is complete once the
    /// constructor returns; GraphicsHandle and SignaturePen are disposed once it is drawn.
    /// </summary>
    public class SignatureControl
    {        
        // <summary>
        // Information about a Line
        // </summary>
        private struct LineToDraw
        {
            /// <summary>
            /// Pixel coordinates on the bitmap; each value is parsed from one comma-separated piece
            /// of the signature string.
            /// </summary>
            public int StartX;
            public int StartY;
            public int EndX;
            public int EndY;
        }

        // the image the signature is drawn on
        public Bitmap image;
        private Graphics GraphicsHandle;
        /// <summary>
        /// Holds boxed LineToDraw values. LoadString fills it and DrawSignature reads it back in
        /// the same order.
        /// </summary>
        private System.Collections.ArrayList Points = new System.Collections.ArrayList();
        private Pen SignaturePen = new Pen(Color.Black, 3);
        /// <summary>
        /// Separates the four coordinates within one segment; segments themselves are split on ';'.
        /// </summary>
        private string Delimiter = ",";

        private int width = 0;
        private int height = 0;

        public SignatureControl(int width, int height,string signature)
        {
            this.width = width;
            this.height = height;
                
            // This runs outside the try, so if creating the bitmap throws, the finally never tries
            // to dispose a GraphicsHandle that was never set.
            LoadBackgroundImage();
            try
            {
                LoadString(signature);

                // This must come after LoadString, because it only draws what Points already
                // holds.
                DrawSignature();
            }
            finally
            {
                // Only the drawing tools are released here; image keeps the finished strokes.
                GraphicsHandle.Dispose();
                SignaturePen.Dispose();
            }
        }

        private void DrawSignature()
        {
            try
            {                
                LineToDraw objLine;
                if (Points.Count >= 1)
                {
                    for (int i = 0; i < Points.Count; i++)
                    {
                        // Each element comes back as object and is unboxed to the struct.
                        objLine = (LineToDraw)Points[i];
                        GraphicsHandle.DrawLine(SignaturePen, objLine.StartX, objLine.StartY, objLine.EndX, objLine.EndY);
                    }
                }
            }
            catch (System.Exception)
            {
                // something wrong!
                throw;
            }
        }

        private void LoadString(string sig)
        {
            try
            {
                if(sig != string.Empty)
                {
                    // For example, "0,0,10,5;10,5,20,0" gives two segments. A trailing ';' leaves
                    // an empty piece that fails the length check and is skipped.
                    string[] lines = sig.Split(';');
                    foreach(string line in lines)
                    {
                        LineToDraw objLine = new LineToDraw();
                        string[] points = line.Split(Delimiter.ToCharArray());
                        // Pieces without exactly four values are silently ignored. A non-numeric
                        // value makes int.Parse throw, which ends construction.
                        if (points.Length == 4)
                        {
                            objLine.StartX = int.Parse(points[0].ToString());
                            objLine.StartY = int.Parse(points[1].ToString());
                            objLine.EndX = int.Parse(points[2].ToString());
                            objLine.EndY = int.Parse(points[3].ToString());
                            Points.Add(objLine);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // something wrong!
                throw;
            }
        }

        private void LoadBackgroundImage()
        {
            try
            {
                // initalize graphics canvas
                image = new Bitmap(width, height);
                GraphicsHandle = Graphics.FromImage(image);
                // clear all
                GraphicsHandle.Clear(Color.FromArgb(0, 255, 255, 255));
            }
            catch (System.Exception)
            {
                // something wrong!
                throw;
            }
        }
    }
}
