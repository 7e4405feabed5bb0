// Stand-in for the LZMA SDK's range decoder: the members that BitTreeDecoder uses, with the real bit step.
using System;
using System.IO;

namespace SevenZip.Compression.RangeCoder
{
	class Decoder
	{
		public UInt32 Range;
		public UInt32 Code;
		Stream _stream;

		public void Init(Stream stream)
		{
			_stream = stream;
			Code = 0;
			Range = 0xFFFFFFFF;
			for (int i = 0; i < 5; i++)
			{
				Code = (Code << 8) | (byte)_stream.ReadByte();
			}
		}

		public void Normalize()
		{
			while (Range < (1u << 24))
			{
				Code = (Code << 8) | (byte)_stream.ReadByte();
				Range <<= 8;
			}
		}
	}

	// An adaptive probability of 11 bits, moved by 1/32 of the distance after each bit.
	struct BitDecoder
	{
		UInt32 Prob;

		public void Init()
		{
			Prob = 1u << 10;
		}

		public UInt32 Decode(Decoder rangeDecoder)
		{
			UInt32 bound = (rangeDecoder.Range >> 11) * Prob;
			UInt32 bit;
			if (rangeDecoder.Code < bound)
			{
				rangeDecoder.Range = bound;
				Prob += ((1u << 11) - Prob) >> 5;
				bit = 0;
			}
			else
			{
				rangeDecoder.Range -= bound;
				rangeDecoder.Code -= bound;
				Prob -= Prob >> 5;
				bit = 1;
			}
			rangeDecoder.Normalize();
			return bit;
		}
	}
}
