// Stand-in for ThoughtWorks.QRCode (QRCodeEncoder), not served: hands the encoding on to the served QRCoder package.
using System.Drawing;
using System.Text;
using QRCoder;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { ALPHA_NUMERIC, NUMERIC, BYTE }
        public enum ERROR_CORRECTION { L, M, Q, H }

        /// <summary>
        /// Never read here, so QRCoder picks the mode; ThoughtWorks.QRCode encodes in the mode set.
        /// </summary>
        public ENCODE_MODE QRCodeEncodeMode { get; set; }
        public int QRCodeScale { get; set; } = 4;
        public int QRCodeVersion { get; set; } = 7;
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; } = ERROR_CORRECTION.M;

        public Bitmap Encode(string content, Encoding encoding)
        {
            var level = (QRCodeGenerator.ECCLevel)(int)QRCodeErrorCorrect;
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(content, level, encoding is UTF8Encoding, false, QRCodeGenerator.EciMode.Default, QRCodeVersion))
            using (var code = new QRCoder.QRCode(data))
                return code.GetGraphic(QRCodeScale);
        }
    }
}
