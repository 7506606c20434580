using System.Runtime.CompilerServices;

namespace 产品图片生成
{
    /// <summary>
    /// This is the Picture Replace Layer Class
    /// </summary>
    public class PicturetRepLay
    {

        /// <summary>
        /// A new layer starts at Scale 1, Aignment 5, Border 0 and Angle 0. Any of these that is
        /// never assigned keeps that value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PicturetRepLay()
        {

            Scale = 1;
            Aignment = 5;
            Border = 0;
            Angle = 0;
        }

        /// <summary>
        /// The Layer Name
        /// </summary>
        public string LayName { get; set; }

        /// <summary>
        /// The Replace Picture Path
        /// </summary>
        public string ReplacePicture { get; set; }

        public int Scale { get; set; }
        public int Aignment { get; set; }
        public int Border { get; set; }
        public int Angle { get; set; }
    }
}
