using System;
using iTextSharp.text;

namespace ElmeTra
{
    /// <summary>
    /// One stamp of the parameter file: the seal image, its size in millimetres and its offsets
    /// from the corner that iX and iY choose.
    /// </summary>
    class StampOption
    {
        public String csSignName = "";
        public int iX;
        public int iY;
        public int x;
        public int y;
        public String csPngFile = "";
        public double dWidth;
        public double dHeight;
        public String csCertFile = "";
        public Image imgData;
        public AlignType alignType = AlignType.LEFTBOTTOM;

        public void LoadImage()
        {
            imgData = Image.GetInstance(csPngFile);
        }

        /// <summary>
        /// iX 0 is the left edge, any other value the right; iY 0 is the bottom, any other value
        /// the top.
        /// </summary>
        public void GetAlignType()
        {
            alignType = iX == 0 ? (iY == 0 ? AlignType.LEFTBOTTOM : AlignType.LEFTTOP) : (iY == 0 ? AlignType.RIGHTBOTTOM : AlignType.RIGHTTOP);
        }
    }
}
