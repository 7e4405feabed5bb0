/*
 * XOR-scrambles byte arrays in place with a repeating key taken from the lowercase MD5 hex text of
 * a string. InitMd5Key must run first, and running EorBytes twice restores the data.
 */
using UnityEngine;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Resource
{
	public class EorEncrypt
	{
		private static EorEncrypt _instance;

		private byte[] _md5key;

		public EorEncrypt(){}

		public static EorEncrypt Instance()
		{
			if (null == _instance)
			{
				_instance = new EorEncrypt();
			}
			return _instance;
		}
		
		public void InitMd5Key(string key)
		{
			if (null == key) {
				// A null key clears any earlier key, so EorBytes does nothing until a new key is
				// set.
				_md5key = null;
				return;
			}

			MD5 hashMd5 = MD5.Create(); //实例化一个md5对像  
			// md5 加密  
			_md5key = hashMd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
			// 依次获取md5中每一位,并把其转换成16进制字串.  
			string md5No16ByteStr = string.Empty;
			for (int i = 0; i < _md5key.Length; i++) {
				//"x"16进制转换格式.  
				md5No16ByteStr += _md5key[i].ToString("x2");
			}
			// The 32-character hex text becomes the key, not the 16 raw digest bytes.
			byte[] md5KeyBytes = System.Text.Encoding.UTF8.GetBytes(md5No16ByteStr);
			_md5key = md5KeyBytes;
		}

		public bool HasMd5Key() {
			if (_md5key == null) {
				return false;
			}
			return true;
		}

		//用异或的方式加密
		public void EorBytes(byte[] datas)
		{
			if (null == datas || datas.Length == 0) {
				return;
			}
			if (_md5key == null) {
				Debugger.LogError("please input MD5key!!!");
				return;
			}

			int keyLen = _md5key.Length;
			int len = datas.Length;
			for (int i = 0; i < len; i++) {
				// The key repeats every keyLen bytes; with 32 key bytes, data index 35 uses key
				// byte 3.
				int j = i % keyLen;
				datas[i] = (byte)(datas[i] ^ _md5key[j]);
			}
		}
	}
}
