/*
 * Resizes images to a fixed 400-pixel width on a transparent 32-bit ARGB canvas and saves images
 * with the system's PNG encoder, so alpha survives both steps. The two methods are independent.
 * ScalePngToWidth returns a new bitmap that the caller owns and must dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.CompilerServices;

namespace 产品图片生成
{
    public static class PngImageProcessor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Image ScalePngToWidth(Image originalImage)
        {
            // 设置固定宽度为400
            int newWidth = 400;
            // 计算新高度，保持宽高比
            float ratio = (float)newWidth / originalImage.Width;
            // The height keeps the aspect ratio and is truncated. For example, 1000x600 gives a
            // ratio of 0.4 and a height of 240.
            int newHeight = (int)(originalImage.Height * ratio);

            // 创建新图像，保持原始格式（包括透明度）
            Bitmap newImage = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppArgb);

            using (Graphics graphics = Graphics.FromImage(newImage))
            {
                // 设置透明背景
                graphics.Clear(Color.Transparent);

                // 设置高质量缩放ing
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

                // 绘制缩放后的图像
                graphics.DrawImage(originalImage,
                    new Rectangle(0, 0, newWidth, newHeight),
                    new Rectangle(0, 0, originalImage.Width, originalImage.Height),
                    GraphicsUnit.Pixel);
            }

            return newImage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveTransparentPng(Image image, string savePath)
        {
            // 使用PNG编码器确保透明度被保存
            ImageCodecInfo pngEncoder = ImageCodecInfo.GetImageEncoders()
                .First(x => x.MimeType == "image/png");

            // 不附加编码参数，使用 PNG 默认设置
            EncoderParameters encoderParams = null;

            image.Save(savePath, pngEncoder, encoderParams);
        }
    }
}
