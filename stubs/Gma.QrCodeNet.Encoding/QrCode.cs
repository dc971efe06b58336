// Stand-in for QrCode.Net (Gma.QrCodeNet.Encoding): the members the database manager calls - encoding to a module
// matrix (done by QRCoder), a WPF brush and PNG of it, and an image control that shows the code of its Text.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Gma.QrCodeNet.Encoding.Windows.Render;
using QRCoder;

namespace Gma.QrCodeNet.Encoding
{
    public enum ErrorCorrectionLevel
    {
        L,
        M,
        Q,
        H
    }

    /// <summary>Square matrix of dark (true) and light modules, without a quiet zone.</summary>
    public class BitMatrix
    {
        private readonly bool[,] modules;

        public BitMatrix(bool[,] modules)
        {
            this.modules = modules;
        }

        public int Width
        {
            get { return modules.GetLength(0); }
        }

        /// <summary>
        /// Read-only in this stub; QrCode.Net's BitMatrix also lets modules be set through the
        /// indexer.
        /// </summary>
        public bool this[int x, int y]
        {
            get { return modules[x, y]; }
        }
    }

    public class QrCode
    {
        public BitMatrix Matrix { get; internal set; }
    }

    public class QrEncoder
    {
        private readonly ErrorCorrectionLevel level;

        public QrEncoder(ErrorCorrectionLevel level)
        {
            this.level = level;
        }

        public bool TryEncode(string content, out QrCode qrCode)
        {
            qrCode = new QrCode();
            try
            {
                using (var generator = new QRCodeGenerator())
                using (QRCodeData data = generator.CreateQrCode(content ?? "", (QRCodeGenerator.ECCLevel)Enum.Parse(typeof(QRCodeGenerator.ECCLevel), level.ToString()), false, false, QRCodeGenerator.EciMode.Default, -1))
                {
                    // QRCoder's matrix carries a 4-module quiet zone on each side.
                    int size = data.ModuleMatrix.Count - 8;
                    var modules = new bool[size, size];
                    for (int y = 0; y < size; y++)
                        for (int x = 0; x < size; x++)
                            modules[x, y] = data.ModuleMatrix[y + 4][x + 4];
                    qrCode.Matrix = new BitMatrix(modules);
                }
                return true;
            }
            catch (Exception)
            {
                qrCode.Matrix = new BitMatrix(new bool[0, 0]);
                return false;
            }
        }
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.Render
{
    public enum QuietZoneModules
    {
        Zero = 0,
        Two = 2,
        Four = 4
    }

    /// <summary>
    /// Only PNG is defined here, and WriteToStream writes PNG whatever it is given; QrCode.Net's
    /// enum also offers other formats such as BMP, GIF and JPEG.
    /// </summary>
    public enum ImageFormatEnum
    {
        PNG
    }

    public interface ISizeCalculation
    {
        int ModuleSize { get; }

        int QuietZone { get; }
    }

    public class FixedModuleSize : ISizeCalculation
    {
        public FixedModuleSize(int moduleSize, QuietZoneModules quietZone)
        {
            ModuleSize = moduleSize;
            QuietZone = (int)quietZone;
        }

        public int ModuleSize { get; private set; }

        public int QuietZone { get; private set; }
    }

    public class DrawingBrushRenderer
    {
        private readonly ISizeCalculation size;
        private readonly Brush dark;
        private readonly Brush light;

        public DrawingBrushRenderer(ISizeCalculation size, Brush dark, Brush light)
        {
            this.size = size;
            this.dark = dark;
            this.light = light;
        }

        public DrawingBrush DrawBrush(BitMatrix matrix)
        {
            int side = (matrix.Width + 2 * size.QuietZone) * size.ModuleSize;
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(light, null, new RectangleGeometry(new Rect(0, 0, side, side))));
            var modules = new GeometryGroup();
            for (int y = 0; y < matrix.Width; y++)
                for (int x = 0; x < matrix.Width; x++)
                    if (matrix[x, y])
                        modules.Children.Add(new RectangleGeometry(new Rect((x + size.QuietZone) * size.ModuleSize, (y + size.QuietZone) * size.ModuleSize, size.ModuleSize, size.ModuleSize)));
            group.Children.Add(new GeometryDrawing(dark, null, modules));
            return new DrawingBrush(group) { Stretch = Stretch.Uniform };
        }

        /// <summary>Writes the code as an image at the given resolution (dots per inch in X and Y).</summary>
        public void WriteToStream(BitMatrix matrix, ImageFormatEnum format, Stream stream, Point dpi)
        {
            int side = (matrix.Width + 2 * size.QuietZone) * size.ModuleSize;
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
                context.DrawRectangle(DrawBrush(matrix), null, new Rect(0, 0, side, side));
            var bitmap = new RenderTargetBitmap((int)(side * dpi.X / 96), (int)(side * dpi.Y / 96), dpi.X, dpi.Y, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }
    }
}

namespace Gma.QrCodeNet.Encoding.Windows.WPF
{
    /// <summary>Shows the QR code of Text.</summary>
    public class QrCodeImgControl : Image
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(QrCodeImgControl),
            new PropertyMetadata("", (d, e) => ((QrCodeImgControl)d).Update()));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Level M, two-pixel modules, a two-module quiet zone and black on white are fixed here,
        /// whereas QrCode.Net's control reads these settings from dependency properties of its own.
        /// </summary>
        private void Update()
        {
            QrCode code;
            new QrEncoder(ErrorCorrectionLevel.M).TryEncode(Text, out code);
            var brush = new DrawingBrushRenderer(new FixedModuleSize(2, QuietZoneModules.Two), Brushes.Black, Brushes.White).DrawBrush(code.Matrix);
            Source = new DrawingImage(brush.Drawing);
        }
    }
}
