/*
 * Turns a JSON print job into one Bitmap per label. The job's data object is flattened into a
 * DataTable whose columns are the data keys and whose row count is the longest value array. Each
 * row then gets a fresh DrawingBoard, and every element of the e array is drawn on it, with
 * positions and most sizes multiplied by the scale s. Text and barcode elements take their content
 * from the row column named by their i key, so the same layout is filled with different values on
 * each label.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using ZXing.PDF417;

namespace SoldaTro
{
    public class DrawingLabel
    {
        /// <summary>
        /// Parsed job settings; width and height are already in scaled pixels.
        /// </summary>
        private class RanderProperty
        {
            public int width;
            public int height;
            public int scale;
            public JArray elements;
            public JToken data;
        }

        public static List<Bitmap> LabelRender(JObject printProperty)
        {
            List<Bitmap> bitmaps = new List<Bitmap>();

            // For s = 2 and w = 50 the board is 100 pixels wide.
            int scale = (int)printProperty["s"];
            RanderProperty randerProperty = new RanderProperty()
            {
                width = (int)printProperty["w"] * scale,
                height = (int)printProperty["h"] * scale,
                scale = scale,
                elements = (JArray)printProperty["e"],
                data = printProperty["d"]
            };

            // 根据data解析成DataSource
            DataTable dt = new DataTable();
            int maxRow = 0;
            // Each data property must hold a JArray. With data {a:[x], b:[1,2,3]} maxRow is 3; an
            // empty data object gives zero rows and an empty result list.
            foreach (JProperty item in randerProperty.data)
            {
                dt.Columns.Add(item.Name);
                maxRow = ((JArray)item.Value).Count > maxRow ? ((JArray)item.Value).Count : maxRow;
            }
            // 生成标签张数行
            for (int i = 0; i < maxRow; i++)
            {
                DataRow dr = dt.NewRow();
                // 根据每行生成每列数据，若只有一个字段则数组里只有一个值，均取该值
                foreach (JProperty item in randerProperty.data)
                {
                    // A one-value array supplies the same value to every row, so in the example
                    // above column a is x on all three labels.
                    dr[item.Name] = ((JArray)item.Value)[((JArray)item.Value).Count == 1 ? 0 : i].ToString();
                }

                DrawingBoard drawingBoard = new DrawingBoard(new Size(randerProperty.width, randerProperty.height));
                Console.WriteLine("初始化完成");
                foreach (JObject element in randerProperty.elements)
                {
                    // Left and top are scaled; the angle is used as given, in degrees.
                    Point location = new Point(scale * (int)element["l"], scale * (int)element["t"]);
                    int angle = (int)element["a"];
                    switch (element["type"].ToString())
                    {
                        case "text":
                            // The text box runs from the element's left edge to the board's right
                            // edge and is scale times h high.
                            Size size = new Size(randerProperty.width - location.X, scale * (int)element["h"]);
                            FontStyle fontStyle = FontStyle.Regular;
                            if (element.ContainsKey("b") ? (bool)element["b"] : false)
                            {
                                fontStyle = fontStyle | FontStyle.Bold;
                            }
                            if (element.ContainsKey("it") ? (bool)element["it"] : false)
                            {
                                fontStyle = fontStyle | FontStyle.Italic;
                            }
                            // The font size is fs times 0.65 and is not multiplied by scale; ff
                            // picks the family, and b and it add bold and italic, each off when
                            // the key is absent.
                            Font font = new Font(element.ContainsKey("ff") ? element["ff"].ToString() : "宋体", (float)((float)element["fs"] * 0.65), fontStyle);
                            drawingBoard.drawText(dr[element["i"].ToString()].ToString(),
                                location: location,
                                size: size,
                                font: font,
                                angle: angle
                            );
                            break;
                        case "line":
                            // The length is scaled but the stroke width s is used as given; this s
                            // is the element's key, not the job's scale.
                            drawingBoard.drawLine(location, scale * (int)element["w"], (int)element["s"], angle, System.Drawing.Drawing2D.DashStyle.Solid);
                            break;
                        case "barcode":
                            // Barcode width and height are scaled, and et names the symbology
                            // passed to drawBarcode.
                            size = new Size(scale * (int)element["w"], scale * (int)element["h"]);
                            drawingBoard.drawBarcode(
                                text: dr[element["i"].ToString()].ToString(),
                                format: element["et"].ToString(),
                                location: location,
                                size: size,
                                angle: angle);
                            break;
                        // Element types other than text, line and barcode are skipped.
                        default:
                            break;
                    }
                }
                Console.WriteLine("条码绘制完成");

                Console.WriteLine("导出完成");
                // cleanBoard replaces the board's Bitmap, so the one just added to the list is not
                // drawn over.
                bitmaps.Add(drawingBoard.getBitmap());
                drawingBoard.cleanBoard();
            }
            return bitmaps;
        }
    }
}
