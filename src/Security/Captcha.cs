/*
 * Builds a captcha: a 150×40 JPEG with random lines, a rectangle and a hatch background, plus a
 * six-character string from CommonUtils.RandomStringPersian drawn right-to-left in a bold font
 * loaded from the server's fonts folder. Generate returns the encoded image together with the
 * lowercased string, so the caller holds both the picture and its expected answer.
 */
using System;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Web;
using BLL.Process;
namespace BLL.Security
{
  public  class Captcha {
        /// <summary>
        /// Result of Generate: value is the drawn text lowercased, pic the JPEG bytes.
        /// </summary>
        public class Model {
            public string value { get; set; }
            public byte[] pic { get; set; }

        }
        public Model Generate()
        {

            var bmp = new Bitmap(150, 40);
            Graphics g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            Random random = new Random();
            g.DrawLine(Pens.Black, random.Next(0, 50), random.Next(10, 30), random.Next(0, 200), random.Next(0, 50));
            g.DrawRectangle(Pens.Blue, random.Next(0, 20), random.Next(0, 20), random.Next(50, 80), random.Next(0, 20));
            g.DrawLine(Pens.Blue, random.Next(0, 20), random.Next(10, 50), random.Next(100, 200), random.Next(0, 80));
            Brush brush = null;
            HatchStyle[] styles =
                  {
HatchStyle.BackwardDiagonal
,HatchStyle.Cross
,HatchStyle.DashedDownwardDiagonal
,HatchStyle.DashedHorizontal
,HatchStyle.DashedUpwardDiagonal
,HatchStyle.DashedVertical
,HatchStyle.DiagonalBrick
,HatchStyle.DiagonalCross
,HatchStyle.Divot
,HatchStyle.DottedDiamond
,HatchStyle.DottedGrid
,HatchStyle.ForwardDiagonal
,HatchStyle.Horizontal
,HatchStyle.HorizontalBrick
,HatchStyle.LargeCheckerBoard
,HatchStyle.LargeConfetti
,HatchStyle.Cross
,HatchStyle.LightDownwardDiagonal
,HatchStyle.LightHorizontal


                  };
            var rect = new RectangleF(0, 0, 150, 40);

            // random.Next(styles.Length - 3) yields 0 to 15 for the 19 entries, so only the first
            // sixteen styles can be picked. Each colour channel is 100 to 254 (upper bound
            // exclusive), which keeps the pattern light behind the black text.
            brush = new HatchBrush(styles[random.Next(styles.Length - 3)], Color.FromArgb(random.Next(100, 255), random.Next(100, 255), random.Next(100, 255)), Color.White);
            g.FillRectangle(brush, rect);
            var value= BLL.Process.CommonUtils.RandomStringPersian(6, false, true);


            var fonts = new PrivateFontCollection();
            fonts.AddFontFile(StaticSettings.ServerRootPath+ "\\fonts\\ttf\\IRANSansWeb_Bold.ttf");
            Font font = new Font(fonts.Families.FirstOrDefault(), 15, FontStyle.Bold);

            // The right-to-left flag with centring on both axes puts the text in the middle of the
            // full 150×40 rect.
            var format = new StringFormat(StringFormatFlags.DirectionRightToLeft);
            format.LineAlignment = StringAlignment.Center;
            format.Alignment = StringAlignment.Center;
            g.DrawString(value,
                  font,
                  Brushes.Black,
                  rect, format);
            // The bitmap is encoded into the stream before any drawing object is disposed, and
            // ms.ToArray still works after bmp.Dispose because the bytes already sit in the
            // stream.
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Jpeg);
                font.Dispose();
                fonts.Dispose();
                brush.Dispose();
                g.Dispose();
                bmp.Dispose();
                 
                // Only the returned value is lowercased; the image shows the string with its
                // generated casing.
                var invValue = new Model() { value = value.ToLower(), pic = ms.ToArray() };
               
               

                return invValue;


                

            }

          
          
        }


    }
}
