/*
 * Draws text as a CODE 128 bar code with ZXing's BarcodeWriter, giving an image 300 wide and 80
 * high with margin 10.
 */
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace BelleRia.Tools
{
    /// <summary>Bar code pictures.</summary>
    public partial class BarCode
    {
        public Image EncodeCODE128(string text)
        {
            BarcodeWriter writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Height = 80, Width = 300, Margin = 10 }
            };
            return writer.Write(text);
        }
    }
}
