/*
 * Static helpers that load an image file as a resized copy and save a bitmap as JPEG, using an
 * encoder looked up by MIME type.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageJoiner
{
	public class PictureTools
	{
		public static void ExportJPEG(Image image, string strFilename) 
		{
			ImageCodecInfo codec;
			codec = GetImageEncoder("image/jpeg");

			EncoderParameters paramsEncoder = new EncoderParameters();
			// A single parameter sets JPEG quality to 90 on the 0–100 scale.
			paramsEncoder.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
			image.Save(strFilename, codec, paramsEncoder);
		}

		public static ImageCodecInfo GetImageEncoder(string strMimeType)
		{
			// Returns the first installed encoder whose MIME type matches exactly, or null if none
			// does.
			ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
			for (int i=0; i < codecs.Length; i++)
			{
				if (codecs[i].MimeType == strMimeType)
					return codecs[i];
			}

			return null;
		}

		public static Image ScaleImage(int nWidth, int nHeight, string strFilename)
		{
			// The using block disposes the loaded bitmap, which releases its file, while the
			// resized copy returned belongs to the caller.
			using (Image image = new Bitmap(strFilename))
			{
				return new Bitmap(image, new Size(nWidth, nHeight));
			}
		}
	}
}
