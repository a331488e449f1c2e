/*
 * Keeps one white bitmap and its Graphics as a drawing surface, and stamps lines, text, images and
 * barcodes onto it. Each draw call sets up a temporary transform that rotates the item about a
 * pivot point. It draws in that local frame, then resets the transform so the next call starts
 * untransformed. Barcodes are rendered to a bitmap by Element.Barcode and then painted like any
 * other image. The surface can be read back or saved, and cleanBoard swaps in a blank bitmap of
 * the same size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using ZXing;

namespace SoldaTro
{
    public class DrawingBoard
    {
        /// <summary>
        /// Drawing context bound to board; it must be recreated whenever board is replaced, as
        /// cleanBoard does.
        /// </summary>
        private Graphics graphics;
        private Bitmap board;

        /// <summary>
        /// Each pen and brush field is created at the start of one draw call and disposed at its
        /// end.
        /// </summary>
        private Pen p;

        private SolidBrush b;

        private TextureBrush tb;

        public DrawingBoard(Size size)
        {
            board = new Bitmap(size.Width, size.Height);
            graphics = Graphics.FromImage(board);
            // Clearing makes the surface opaque white, so undrawn areas export as white rather
            // than transparent.
            graphics.Clear(Color.White);
        }

        public void drawLine(Point startPoint, float width, int strokeWidth, int angle = 0, DashStyle dashStyle = DashStyle.Solid)
        {
            p = new Pen(Color.Black, strokeWidth);
            p.DashStyle = dashStyle;
            // Rotation pivots on the line's horizontal midpoint: with startPoint (10,20), width
            // 100 and angle 90, the origin moves to (60,20) and the line ends up vertical from
            // (60,-30) to (60,70).
            graphics.TranslateTransform(startPoint.X + width / 2, startPoint.Y);
            graphics.RotateTransform(angle);
            graphics.TranslateTransform(-width / 2, 0);
            graphics.DrawLine(p, 0, 0, width, 0);
            // Transforms accumulate on the shared Graphics, so without this reset every later draw
            // would be shifted and rotated.
            graphics.ResetTransform();
            p.Dispose();
        }

        public void drawText(string text, Point location, Size size, Font font, int angle = 0)
        {
            Rectangle textRect = new Rectangle(new Point(0, 0), size);
            b = new SolidBrush(Color.Black);
            // The pivot is the centre of the measured text, but the text is laid out in a box of
            // the given size at the local origin, so it wraps or clips to that box.
            SizeF textSize = graphics.MeasureString(text, font);
            graphics.TranslateTransform(location.X + textSize.Width / 2, location.Y + textSize.Height / 2);
            graphics.RotateTransform(angle);
            graphics.TranslateTransform(-textSize.Width / 2, -textSize.Height / 2);
            graphics.DrawString(text, font, b, textRect);
            graphics.ResetTransform();
            b.Dispose();
        }

        public void drawImage(Image img, Point location, Size size, int angle)
        {
            // A texture fill tiles the image from the local origin and crops it to size rather
            // than scaling it.
            tb = new TextureBrush(img);
            Rectangle destRect = new Rectangle(new Point(0, 0), size);
            graphics.TranslateTransform(location.X + size.Width / 2, location.Y + size.Height / 2);
            graphics.RotateTransform(angle);
            graphics.TranslateTransform(-size.Width / 2, -size.Height / 2);
            graphics.FillRectangle(tb, destRect);
            graphics.ResetTransform();
            tb.Dispose();
        }

        public void drawBarcode(string text, string format, Point location, Size size, int angle = 0)
        {
            // Matching ignores case, and any unrecognised name leaves this QR code default in
            // place.
            BarcodeFormat barcodeFormat = BarcodeFormat.QR_CODE;
            switch (format.ToLower())
            {
                case "code39":
                    barcodeFormat = BarcodeFormat.CODE_39;
                    break;
                case "code128":
                    barcodeFormat = BarcodeFormat.CODE_128;
                    break;
                case "codabar":
                    barcodeFormat = BarcodeFormat.CODABAR;
                    break;
                case "ean13":
                    barcodeFormat = BarcodeFormat.EAN_13;
                    break;
                case "msi":
                    barcodeFormat = BarcodeFormat.MSI;
                    break;
                case "qrcode":
                    barcodeFormat = BarcodeFormat.QR_CODE;
                    break;
                case "pdf417":
                    barcodeFormat = BarcodeFormat.PDF_417;
                    break;
                case "datamatrix":
                    barcodeFormat = BarcodeFormat.DATA_MATRIX;
                    break;
                default:
                    break;
            }

            // The barcode is requested at the same size that drawImage later fills.
            Bitmap bitmap = Element.Barcode.createBarcode(barcodeFormat, text, size);
            drawImage(bitmap, location, size, angle);
        }

        public void exportBitmap()
        {
            // The file name is the current UTC time in whole milliseconds since the Unix epoch,
            // saved in the working directory.
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            board.Save(Convert.ToInt64(ts.TotalMilliseconds).ToString() + ".bmp");
        }

        public Bitmap getBitmap()
        {
            // This is the live bitmap, not a copy; after cleanBoard it no longer refers to the
            // current board.
            return board;
        }

        public void cleanBoard()
        {
            // Bitmap and Graphics are replaced together so later draws go to the blank surface.
            board = new Bitmap(board.Width, board.Height);
            graphics = Graphics.FromImage(board);
            graphics.Clear(Color.White);
        }
    }
}
