/*
 * Renders labels through the SoldaTro example program under mono and checks the PNG pages it
 * writes. Render builds label JSON from element snippets plus two data rows, runs the program on
 * it and returns the page files in name order. ReadBarcode decodes a QR code from a page with
 * ZXing, and Pixels flattens a page to RGB bytes for exact comparison.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SkiaSharp;
using Xunit;
using ZXing;
using ZXing.Common;

namespace Renvevio.Tests.SoldaTro
{
    // SoldaTro is net48 (System.Drawing): the tests run its example under mono and read the pages it writes.
    public class LabelRenderTests
    {
        /// <summary>
        /// The "i" values match keys of the "d" data that Render writes; the QR test shows each
        /// page takes the next row of its column.
        /// </summary>
        private const string Text = "{ \"type\": \"text\", \"l\": 4, \"t\": 4, \"a\": 0, \"h\": 10, \"fs\": 16, \"i\": \"name\" }";
        private const string Line = "{ \"type\": \"line\", \"l\": 4, \"t\": 16, \"a\": 0, \"w\": 92, \"s\": 2 }";
        private const string Qr = "{ \"type\": \"barcode\", \"et\": \"qrcode\", \"l\": 4, \"t\": 20, \"a\": 0, \"w\": 36, \"h\": 36, \"i\": \"code\" }";
        /// <summary>
        /// Placed beside the QR element and fed from the same column; the test expects it to change
        /// no pixel.
        /// </summary>
        private const string Unknown = "{ \"type\": \"circle\", \"l\": 50, \"t\": 20, \"a\": 0, \"w\": 30, \"h\": 30, \"i\": \"code\" }";

        [Fact]
        public void TwoDataRowsGiveTwoPagesAndTheQrCodeReadsBack()
        {
            var pages = Render(Text, Line, Qr);

            Assert.Equal(new[] { "page-1.png", "page-2.png" }, pages.Select(Path.GetFileName));
            Assert.Equal("SKU-0001", ReadBarcode(pages[0]));
            Assert.Equal("SKU-0002", ReadBarcode(pages[1]));
        }

        [Fact]
        public void AnElementOfAnUnknownTypeIsSkipped()
        {
            var plain = Render(Text, Line, Qr);
            var withUnknown = Render(Text, Unknown, Line, Qr);

            Assert.Equal(plain.Length, withUnknown.Length);
            for (int i = 0; i < plain.Length; i++)
                Assert.Equal(Pixels(plain[i]), Pixels(withUnknown[i]));
        }

        private static string[] Render(params string[] elements)
        {
            string dir = Path.Combine(Path.GetTempPath(), "soldatro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string label = Path.Combine(dir, "label.json");
            // A 100 by 60 label with "s" 4 and two rows in each data column, which gives two
            // pages.
            File.WriteAllText(label, "{ \"w\": 100, \"h\": 60, \"s\": 4, \"e\": [" + string.Join(",", elements) + "],"
                + " \"d\": { \"name\": [\"Bolt M6x20\", \"Nut M6\"], \"code\": [\"SKU-0001\", \"SKU-0002\"] } }");

            var psi = new ProcessStartInfo("mono")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            psi.ArgumentList.Add(FindExample());
            psi.ArgumentList.Add(label);
            psi.ArgumentList.Add(dir);
            using var process = Process.Start(psi);
            // Stdout is read asynchronously while stderr is drained on this thread, so neither
            // pipe fills up and blocks mono before it exits.
            var stdout = process.StandardOutput.ReadToEndAsync();
            string stderr = process.StandardError.ReadToEnd();
            // WaitForExit returns false if mono is still running after 60 s; the exit-code check
            // carries both streams as its message.
            Assert.True(process.WaitForExit(60000), "mono did not finish");
            Assert.True(process.ExitCode == 0, stdout.Result + stderr);

            return Directory.GetFiles(dir, "page-*.png").OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        // The example is built beside this project (ProjectReference, ReferenceOutputAssembly=false):
        // <out>/bin/SoldaTro.Example/<config>/net48 with ObjRoot, else 009_SoldaTro/Example/bin/<config>/net48.
        private static string FindExample()
        {
            // BaseDirectory ends with a separator; trimming it makes this the target-framework
            // folder itself. For <out>/bin/Renvevio.Tests/Debug/<tfm>, config is Debug and the
            // first candidate is <out>/bin/SoldaTro.Example/Debug/net48/SoldaTro.Example.exe.
            var tfmDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string config = tfmDir.Parent.Name;
            string tail = Path.Combine(config, "net48", "SoldaTro.Example.exe");
            string besideTests = Path.Combine(tfmDir.Parent.Parent.Parent.FullName, "SoldaTro.Example", tail);
            if (File.Exists(besideTests))
                return besideTests;
            // Fallback: each ancestor in turn is tried as the root of the source tree.
            for (var dir = tfmDir; dir != null; dir = dir.Parent)
            {
                string inTree = Path.Combine(dir.FullName, "009_SoldaTro", "Example", "bin", tail);
                if (File.Exists(inTree))
                    return inTree;
            }
            throw new FileNotFoundException("SoldaTro.Example.exe is not built", tail);
        }

        private static byte[] Pixels(string png)
        {
            using var bitmap = SKBitmap.Decode(png);
            // Alpha is left out, so two pages compare equal on their RGB values alone, taken in
            // row order.
            return bitmap.Pixels.SelectMany(c => new[] { c.Red, c.Green, c.Blue }).ToArray();
        }

        private static string ReadBarcode(string png)
        {
            using var bitmap = SKBitmap.Decode(png);
            byte[] rgb = bitmap.Pixels.SelectMany(c => new[] { c.Red, c.Green, c.Blue }).ToArray();
            // RGB24 expects three bytes per pixel in red, green, blue order, the layout built on
            // the line above.
            var source = new RGBLuminanceSource(rgb, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.RGB24);
            // Only QR codes are looked for; when none is found the decode gives null and the
            // method returns null, which fails the equality check.
            var result = new MultiFormatReader().decode(new BinaryBitmap(new HybridBinarizer(source)),
                new System.Collections.Generic.Dictionary<DecodeHintType, object>
                {
                    [DecodeHintType.POSSIBLE_FORMATS] = new[] { BarcodeFormat.QR_CODE }.ToList()
                });
            return result?.Text;
        }
    }
}
