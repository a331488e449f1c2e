/*
 * Turns a ZXing barcode format, text and pixel size into a rendered Bitmap. The switch picks an
 * options object for each format family, passing the requested width and height and a margin of 1.
 * A BarcodeWriter then renders the text with those options. Any format outside the handled cases
 * raises an exception before rendering starts.
 */
using System;
using System.Drawing;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.Datamatrix;
using ZXing.OneD;
using ZXing.PDF417;
using ZXing.Rendering;
using ZXing.Datamatrix.Encoder;

namespace SoldaTro.Element
{
    class Barcode
    {
        public static Bitmap createBarcode(BarcodeFormat format, string text, Size size)
        {
            EncodingOptions barcodeOptions;
            switch (format)
            {
                case BarcodeFormat.CODE_128:
                case BarcodeFormat.CODABAR:
                case BarcodeFormat.CODE_39:
                case BarcodeFormat.EAN_13:
                case BarcodeFormat.MSI:
                    // Linear formats get only generic size and margin settings.
                    barcodeOptions = new EncodingOptions
                    {
                        Width = size.Width,
                        Height = size.Height,
                        Margin = 1
                    };
                    break;
                case BarcodeFormat.QR_CODE:
                    // UTF-8 with ECI disabled encodes the text in that charset without adding an
                    // ECI segment to the symbol.
                    barcodeOptions = new QrCodeEncodingOptions
                    {
                        DisableECI = true,
                        CharacterSet = "UTF-8",
                        Width = size.Width,
                        Height = size.Height,
                        Margin = 1
                    };
                    break;
                case BarcodeFormat.PDF_417:
                    barcodeOptions = new PDF417EncodingOptions
                    {
                        DisableECI = true,
                        CharacterSet = "UTF-8",
                        Width = size.Width,
                        Height = size.Height,
                        Margin = 1,
                    };
                    break;
                case BarcodeFormat.DATA_MATRIX:
                    // Data Matrix has its own options type, though only size and margin are set.
                    barcodeOptions = new DatamatrixEncodingOptions
                    {
                        Width = size.Width,
                        Height = size.Height,
                        Margin = 1
                    };
                    break;
                default:
                    // Not reachable from DrawingBoard.drawBarcode, whose mapping yields only the
                    // eight formats handled above.
                    throw new Exception("unsupported barcode type!");
            }

            BarcodeWriter barcodeWriter = new BarcodeWriter()
            {
                Format = format,
                Options = barcodeOptions
            };
            // Encoding errors, such as text a format cannot represent, reach the caller unchanged
            // because the catch only rethrows.
            try
            {
                return barcodeWriter.Write(text);
            }catch
            {
                throw;
            }
        }
    }
}
