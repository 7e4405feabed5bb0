// Stand-in for the LZMA SDK's coders, handing on to SharpCompress's LZMA encoder and decoder.
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
	public class Encoder
	{
		public void WriteCoderProperties(Stream outStream)
		{
			using (LzmaStream lzma = new LzmaStream(LzmaEncoderProperties.Default, false, Stream.Null))
			{
				outStream.Write(lzma.Properties, 0, lzma.Properties.Length);
			}
		}

		/// <summary>
		/// Progress is ignored here; the LZMA SDK's encoder reports to a non-null progress object.
		/// </summary>
		public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object progress)
		{
			using (LzmaStream lzma = new LzmaStream(LzmaEncoderProperties.Default, false, outStream))
			{
				inStream.CopyTo(lzma);
			}
		}
	}

	public class Decoder
	{
		private readonly SharpCompress.Compressors.LZMA.Decoder _decoder = new SharpCompress.Compressors.LZMA.Decoder();

		public void SetDecoderProperties(byte[] properties)
		{
			_decoder.SetDecoderProperties(properties);
		}

		public void Code(Stream inStream, Stream outStream, long inSize, long outSize, object progress)
		{
			_decoder.Code(inStream, outStream, inSize, outSize, null);
		}
	}
}
