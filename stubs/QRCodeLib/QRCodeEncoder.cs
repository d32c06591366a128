// Stand-in for QRCodeLib's QRCodeEncoder (a QR code library that no registry serves); hands the
// encoding on to the served QRCoder package and saves the code as a JPEG picture.
using System.Drawing;
using System.Drawing.Imaging;
using QRCoder;

namespace QRCodeLib
{
    public class QRCodeEncoder
    {
        /// <summary>Encodes the text as a QR code and saves it at path as JPEG.</summary>
        public void EncodeAndSave(string text, string path)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text ?? "", QRCodeGenerator.ECCLevel.M))
            using (QRCode code = new QRCode(data))
            using (Bitmap bitmap = code.GetGraphic(4))
                bitmap.Save(path, ImageFormat.Jpeg);
        }
    }
}
