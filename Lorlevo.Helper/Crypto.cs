/*
 * Encrypts and decrypts whole files with Rijndael keyed from byteKey, and short strings with
 * TripleDES using tripleKey and tripleIV, writing string ciphertext as decimal digit triples. The
 * file-name helpers map a plain name to its encrypted name and back, so EncryptFile writes
 * report.txt to report_txt.wso and DecryptFile restores report.txt next to it. The DateTime
 * constructor overwrites the start of tripleKey, so a string only round-trips through instances
 * built with the same date text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Lorlevo.Helper
{
	public class Crypto
	{
		private byte[] byteKey = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
		private byte[] tripleKey = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24 };
		private byte[] tripleIV = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };

		public Crypto() {}

		/// <summary>
		/// Folds the extension into the name: C:\a\b.txt gives C:\a\b_txt.wso, and a path with no
		/// extension gets _.wso, so b becomes b_.wso. LastIndexOf(".") finds the extension dot
		/// because GetExtension has already reported one.
		/// </summary>
		public string GetEncryptedFileName(string filePath)
		{
			if(Path.GetExtension(filePath) == "") return filePath + "_.wso";
			int pos = filePath.LastIndexOf(".");
            string beforeDot = filePath.Substring(0, pos);
            string afterDot = filePath.Substring(pos + 1);

			return beforeDot + "_" + afterDot + ".wso";
		}

		/// <summary>
		/// Undoes GetEncryptedFileName: it drops the last extension, then splits at the last
		/// underscore, so b_txt.wso gives b.txt and b_.wso gives b, because an empty tail means no
		/// extension. The path must hold a dot and an underscore before it; otherwise LastIndexOf
		/// returns -1 and Substring throws.
		/// </summary>
		public string GetNormalFileName(string filePath)
		{
			int pos = filePath.LastIndexOf(".");
			filePath = filePath.Substring(0, pos);

			pos = filePath.LastIndexOf("_");
            string beforeDot = filePath.Substring(0, pos);
            string afterDot = filePath.Substring(pos + 1);

            return afterDot == "" ? beforeDot : beforeDot + "." + afterDot;
		}

		/// <summary>
		/// Writes the plaintext beside the input under the name GetNormalFileName derives,
		/// replacing any file already there. The copy runs byte by byte until the CryptoStream
		/// returns -1, which happens after the final block's padding has been removed.
		/// </summary>
		public void DecryptFile(string filePath)
		{
			string purPath = GetNormalFileName(filePath);
			using FileStream inFs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			RijndaelManaged myRijndael = new RijndaelManaged();
			using CryptoStream myDecryptionStream = new CryptoStream(inFs, myRijndael.CreateDecryptor(byteKey, byteKey), CryptoStreamMode.Read);

			using FileStream outFs = new FileStream(purPath, FileMode.Create);

			int data;
			while((data = myDecryptionStream.ReadByte()) != -1)
				outFs.WriteByte((byte)data);

			outFs.Close();
			myDecryptionStream.Close();
			inFs.Close();
		}

		/// <summary>
		/// Decrypts the same way as DecryptFile, but the bytes go to the caller's stream, which
		/// stays open and is neither flushed nor rewound here.
		/// </summary>
		public void DecryptFileToStream(string filePath, Stream outStream)
		{
			using FileStream inFs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			RijndaelManaged myRijndael = new RijndaelManaged();
			using CryptoStream myDecryptionStream = new CryptoStream(inFs, myRijndael.CreateDecryptor(byteKey, byteKey), CryptoStreamMode.Read);
			
			int data;
			while((data = myDecryptionStream.ReadByte()) != -1)
				outStream.WriteByte((byte)data);

			myDecryptionStream.Close();
			inFs.Close();
		}

		/// <summary>
		/// Closing the CryptoStream before outFs matters: that close writes the final padded block,
		/// and without it the output would be cut short.
		/// </summary>
		public void EncryptFile(string filePath)
		{
			string outFile = GetEncryptedFileName(filePath);
			using FileStream inFs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			using FileStream outFs = new FileStream(outFile, FileMode.Create);

			RijndaelManaged myRijndael = new RijndaelManaged();
			using CryptoStream myEncryptionStream = new CryptoStream(outFs, myRijndael.CreateEncryptor(byteKey, byteKey), CryptoStreamMode.Write);

			int data;
			while((data = inFs.ReadByte()) != -1)
				myEncryptionStream.WriteByte((byte)data);

			inFs.Close();
			myEncryptionStream.Close();
			outFs.Close();
		}


		/// <summary>
		/// Overwrites the first bytes of tripleKey with the UTF-8 text of the date in the current
		/// culture's short format and keeps the rest of the 24 bytes. The same date under another
		/// culture's format gives a different key.
		/// </summary>
		public Crypto(DateTime dt)
		{
			byte[] dtByte = Encoding.UTF8.GetBytes(dt.ToShortDateString());
			for(int i = 0; i < dtByte.Length; i++)
				tripleKey[i] = dtByte[i];
		}

		/// <summary>
		/// Encrypts the UTF-8 bytes in one TransformFinalBlock call and writes each cipher byte as
		/// three decimal digits, so byte 7 becomes 007 and 255 stays 255. The result length is
		/// therefore always a multiple of three.
		/// </summary>
		public string EncryptedString(string s)
		{
			byte[] byteIn = Encoding.UTF8.GetBytes(s);
			StringBuilder sb = new StringBuilder("");
			TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
			tripleDES.Key = tripleKey;
			tripleDES.IV = tripleIV;

			ICryptoTransform cryptoTransform = tripleDES.CreateEncryptor();
			byte[] block = cryptoTransform.TransformFinalBlock(byteIn, 0, byteIn.Length);
			for(int i = 0; i < block.Length; i++)
			{
				string curByte = block[i].ToString();
				while(curByte.Length < 3)
					curByte = "0" + curByte;
				sb.Append(curByte);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Reverses EncryptedString: each group of three digits parses back to one byte, and
		/// leftover digits beyond a multiple of three are ignored. An empty input returns empty
		/// without decrypting; a non-digit triple or a value over 255 makes Convert.ToByte throw,
		/// and bad padding makes the decryptor throw.
		/// </summary>
		public string DecryptedString(string s)
		{
			if(s == "") return "";
			byte[] byteOut = new byte[s.Length / 3];

			int index = 0;
			for(int i = 0; i < byteOut.Length; i++)
			{
				string curByte = s.Substring(index, 3);
				byteOut[i] = Convert.ToByte(curByte);
				index = index + 3;
			}

			TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
			tripleDES.Key = tripleKey;
			tripleDES.IV = tripleIV;

			ICryptoTransform cryptoTransform = tripleDES.CreateDecryptor();
			byte[] block = cryptoTransform.TransformFinalBlock(byteOut, 0, byteOut.Length);
			string decryptedString = Encoding.UTF8.GetString(block);

			return decryptedString;
		}
	}
}
