/*
 * Renders the label described by a JSON file into pages through DrawingLabel.LabelRender and saves
 * each page as page-1.png, page-2.png and so on in the output folder, printing each path; exit
 * code 2 means no file was named, 0 means success.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using Newtonsoft.Json.Linq;
using SoldaTro;

namespace SoldaTro.Example
{
    public static class Program
    {
        // Usage: SoldaTro.Example.exe <label.json> [output folder]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SoldaTro.Example.exe <label.json> [output folder]");
                return 2;
            }
            string outDir = args.Length > 1 ? args[1] : ".";
            // An existing folder is no error here.
            Directory.CreateDirectory(outDir);

            var label = JObject.Parse(File.ReadAllText(args[0]));
            var pages = DrawingLabel.LabelRender(label);
            for (int i = 0; i < pages.Count; i++)
            {
                string file = Path.Combine(outDir, "page-" + (i + 1) + ".png");
                pages[i].Save(file, ImageFormat.Png);
                Console.WriteLine(file);
            }
            return 0;
        }
    }
}
