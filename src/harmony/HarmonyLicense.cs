/*
 * Builds and checks license codes tied to a trimmed, lowercased first and last name. EncodeLicense
 * signs the names and license fields with ECDSA and packs the fields and signature behind an
 * Adler-32 checksum. It then AES-encrypts the record with a SHA-256 key derived from primaryId and
 * the names. DecodeLicense reverses this, checks the checksum and signature, and computes dateTime
 * and remainingDays. TestFlag selects dsa_test instead of dsa for both signing and verifying.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Xml.XPath;
using kid;
using kid.crypto;
using kid.text;
using NLog;

namespace harmony
{
	#region License
	public class LicenseInfo
	{
		public uint			primaryId;
		public uint			secondaryId;
		public uint			flag;
		public uint			date;			// minutes from basedata(2016-01-01)
		public DateTime		dateTime;
		/// <summary>
		/// Set by DecodeLicense: 0xffffffff when license is 0, and 0 once the expiry has passed.
		/// </summary>
		public uint			remainingDays;
		public uint			license;		// 0: forever
		public uint			option;
	}

	public class HarmonyLicense
	{
		public ECDsaCng				HarmonyKey { get; private set; }

		public LicenseInfo			CurentLicense { get; set; }
		public string				CurentFirstName { get; set; }
		public string				CurentLastName { get; set; }
		public string				CurentLicenseCode { get; set; }
		public bool					TestFlag { get; set; }

		uint						primaryId = 2928486131;

		/// <summary>
		/// Its UTF-8 bytes are the AES IV for both encode and decode, so it must stay exactly 16
		/// bytes, one 128-bit block.
		/// </summary>
		string						iv_string = "harmonysince2016";
		/// <summary>
		/// Origin for the minute count held in LicenseInfo.date.
		/// </summary>
		DateTime					baseDate = new DateTime(2016, 1, 1);

		ECDsaCng					dsa;
		ECDsaCng					dsa_test;

		public HarmonyLicense()
		{
			// A test blob that does not import leaves dsa_test unset, as SetHarmonyKey keeps its key
			// on a bad blob; TestFlag then finds no test key and every code fails.
			try
			{
				string	blob = "<TEST_PRIVATE_KEY_BLOB>";
				dsa_test = new ECDsaCng(CngKey.Import(Trans64.StringToByte(blob), CngKeyBlobFormat.EccPrivateBlob));
				dsa_test.HashAlgorithm = CngAlgorithm.Sha256;
			}
			catch
			{
				dsa_test = null;
			}

			{
				string	blob = "RUNTMSAAAABkLbLkCNLfah5KvKV6iT9Xptwusiv4PC51CsLxxB2B4rg_J1xKgt2wmLXSm8_pWfBGJOAZ-4wvpo8bYLNgXKit";

				// dsa starts from a public blob, and EncodeLicense signs with dsa outside
				// TestFlag, so signing there needs SetHarmonyKey to install a private key first.
				dsa = new ECDsaCng(CngKey.Import(Trans64.StringToByte(blob), CngKeyBlobFormat.EccPublicBlob));
				dsa.HashAlgorithm = CngAlgorithm.Sha256;
			}

			HarmonyKey = dsa;
		}

		public bool SetHarmonyKey(string privateKeyText)
		{
			ECDsaCng	dsa;
			try
			{
				// An unreadable or non-private blob returns false and leaves the current dsa in
				// place.
				dsa = new ECDsaCng(CngKey.Import(Trans64.StringToByte(privateKeyText), CngKeyBlobFormat.EccPrivateBlob));
			}
			catch
			{
				return false;
			}

			dsa.HashAlgorithm = CngAlgorithm.Sha256;
			this.dsa.Dispose();
			this.dsa = dsa;

			return true;
		}

		public string EncodeLicense(string firstName, string lastName, LicenseInfo info)
		{
			if (firstName == null || lastName == null || info == null)
				throw new ArgumentNullException();

			// trim
			firstName = tool.TrimWhiteSpace(firstName).ToLower();
			lastName = tool.TrimWhiteSpace(lastName).ToLower();

			SHA256CryptoServiceProvider	 sha256 = new SHA256CryptoServiceProvider();

			byte[]		info_hash;
			byte[]		info_sign;
			byte[]		code;

			// Converts dateTime to whole minutes since baseDate and overwrites info.date. For
			// example, one day after baseDate gives 1440, and the uint cast drops any fraction.
			TimeSpan	ts = new TimeSpan(info.dateTime.Ticks - baseDate.Ticks);
			info.date = (uint) ts.TotalMinutes;

			// sign
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter bw = new BinaryWriter(stream))
				{
					bw.Write(info.primaryId);
					// The prefix is the sum of character counts, not UTF-8 byte counts, and must
					// match the record DecodeLicense rebuilds for verification.
					bw.Write(firstName.Length + lastName.Length);
					bw.Write(Encoding.UTF8.GetBytes(firstName));
					bw.Write(Encoding.UTF8.GetBytes(lastName));
					bw.Write(info.date);
					bw.Write(info.license);
					bw.Write(info.option);
					
					// Rewinds so SignData reads the record from its first byte.
					stream.Position	= 0;

					try
					{
						if (TestFlag)
						{
							info_sign = dsa_test.SignData(stream);
						}
						else
						{
							info_sign = dsa.SignData(stream);
						}
					}
					catch
					{
						return null;
					}
				}
			}

			// primaryId, firstname, lastname hash
			using (MemoryStream m = new MemoryStream())
			{
				using (BinaryWriter bw = new BinaryWriter(m))
				{
					bw.Write(info.primaryId);
					bw.Write(firstName.Length + lastName.Length);
					bw.Write(Encoding.UTF8.GetBytes(firstName));
					bw.Write(Encoding.UTF8.GetBytes(lastName));

					m.Position	= 0;

					// This 32-byte hash is the AES-256 key. DecodeLicense derives the same key
					// from the names, so a code decrypts only with the names it was made for.
					info_hash	= sha256.ComputeHash(m);
				}
			}

			// aes
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter bw = new BinaryWriter(stream))
				{
					// Placeholder that is overwritten below with the checksum of everything after
					// these 4 bytes.
					bw.Write((uint) 0);					// reserve
					bw.Write(info.primaryId);
					bw.Write(info.secondaryId);
					bw.Write(info.flag);
					bw.Write(info.date);
					bw.Write(info.license);
					bw.Write(info.option);
					bw.Write(info_sign);

					// The checksum covers bytes from offset 4 to the end: the six fields and the
					// signature.
					stream.Position = 4;
					Adler32		adler32 = new Adler32();
					byte[]		b = adler32.ComputeHash(stream);

					stream.Position = 0;
					// Writes the checksum into the reserved slot. DecodeLicense compares exactly
					// these first 4 bytes.
					bw.Write(b);

					stream.Position = 0;
					byte[]		buf = stream.ToArray();

					AesCryptoServiceProvider provider = new AesCryptoServiceProvider
					{
						BlockSize	= 128,
						KeySize		= 256,
						IV			= Encoding.UTF8.GetBytes(iv_string),
						Key			= info_hash,
						Mode		= CipherMode.CBC,
						Padding		= PaddingMode.PKCS7,
					};

					ICryptoTransform encryptor = provider.CreateEncryptor();

					try
					{
						code = encryptor.TransformFinalBlock(buf, 0, buf.Length);
					}
					catch
					{
						return null;
					}
					finally
					{
						if (encryptor != null)
							encryptor.Dispose();
					}
				}
			}

			return Trans64.ByteToString(code);
		}

		public LicenseInfo DecodeLicense(string firstName, string lastName, string licenseCode)
		{
			// check
			if (firstName == null || lastName == null || licenseCode == null)
				throw new ArgumentNullException();

			// trim
			firstName = tool.TrimWhiteSpace(firstName).ToLower();
			lastName = tool.TrimWhiteSpace(lastName).ToLower();

			LicenseInfo			info = null;

			SHA256CryptoServiceProvider	 sha256 = new SHA256CryptoServiceProvider();

			byte[]		code_hash;
			byte[]		info_aes;
			byte[]		info_data;
			byte[]		info_sign;

			// primaryId, firstname, lastname hash
			using (MemoryStream m = new MemoryStream())
			{
				using (BinaryWriter bw = new BinaryWriter(m))
				{
					// Uses the class field primaryId, so only codes encoded with that same
					// primaryId yield a matching key.
					bw.Write(primaryId);
					bw.Write(firstName.Length + lastName.Length);
					bw.Write(Encoding.UTF8.GetBytes(firstName));
					bw.Write(Encoding.UTF8.GetBytes(lastName));

					m.Position = 0;

					code_hash = sha256.ComputeHash(m);
				}
			}

			// Decode
			try
			{
				info_aes	= Trans64.StringToByte(licenseCode);
			}
			catch
			{
				// A licenseCode that Trans64 cannot convert yields null rather than an exception.
				return null;
			}

			ICryptoTransform decryptor;

			AesCryptoServiceProvider provider = new AesCryptoServiceProvider
			{
				BlockSize	= 128,
				KeySize		= 256,
				IV			= Encoding.UTF8.GetBytes(iv_string),
				Key			= code_hash,
				Mode		= CipherMode.CBC,
				Padding		= PaddingMode.PKCS7,
			};

			decryptor = provider.CreateDecryptor();

			try
			{
				// A wrong key or damaged code typically fails the PKCS7 padding check here, which
				// returns null.
				info_data = decryptor.TransformFinalBlock(info_aes, 0, info_aes.Length);
			}
			catch
			{
				return null;
			}
			finally
			{
				if (decryptor != null)
					decryptor.Dispose();
			}

			// check CRC
			Adler32	adler32 = new Adler32();

			if (info_data.Length >= 4)
			{
				byte[] chk = adler32.ComputeHash(info_data, 4, info_data.Length - 4);
				// Compares the stored 4-byte checksum with one recomputed over the rest. A
				// mismatch, or data shorter than 4 bytes, falls through to the final return null.
				if ((chk[0] == info_data[0]) && (chk[1] == info_data[1]) && (chk[2] == info_data[2]) && (chk[3] == info_data[3]))
				{
					info = new LicenseInfo();

					using (MemoryStream m = new MemoryStream(info_data, 4, info_data.Length - 4))
					{
						using (BinaryReader br = new BinaryReader(m))
						{
							try
							{
								info.primaryId = br.ReadUInt32();
								info.secondaryId = br.ReadUInt32();
								info.flag = br.ReadUInt32();
								info.date = br.ReadUInt32();
								info.license = br.ReadUInt32();
								info.option = br.ReadUInt32();

								// ReadBytes returns fewer than 64 bytes without throwing when the
								// data is short, leaving VerifyData to reject the signature.
								info_sign = br.ReadBytes(64);
							}
							catch
							{
								return null;
							}
						}
					}
						
					using (MemoryStream stream = new MemoryStream())
					{
						// verify
						using (BinaryWriter bw = new BinaryWriter(stream))
						{
							// Rebuilds the exact byte layout EncodeLicense signed, so any change
							// to field order or types on either side breaks verification.
							bw.Write(primaryId);
							bw.Write(firstName.Length + lastName.Length);
							bw.Write(Encoding.UTF8.GetBytes(firstName));
							bw.Write(Encoding.UTF8.GetBytes(lastName));
							bw.Write(info.date);
							bw.Write(info.license);
							bw.Write(info.option);

							stream.Position = 0;

							if (TestFlag)
							{
								if (dsa_test.VerifyData(stream.ToArray(), info_sign) == false)
									return null;
							}
							else
							{
								if (dsa.VerifyData(stream.ToArray(), info_sign) == false)
									return null;
							}
						}
					}

					// recalculate
					info.dateTime = TimeZoneInfo.ConvertTimeFromUtc(baseDate.AddMinutes(info.date), TimeZoneInfo.Local);

					DateTime	n = DateTime.UtcNow;

					// infinity
					if (info.license == 0)
					{
						info.remainingDays = 0xffffffff;
					}
					else
					{
						// Expiry is the stored date plus one day plus license years. For example,
						// license 2 expires two years and one day after the stored date.
						DateTime d = baseDate.AddMinutes(info.date + 1440).AddYears((int) info.license);

						if (d < n)
						{
						info.remainingDays = 0;
						}
						else
						{
							TimeSpan diff = d - n;
							// Days truncates, so less than 24 hours left gives 0, the same value
							// as an expired license.
							info.remainingDays = (uint) diff.Days;
						}
					}

					return info;
				}
			}

			return null;
		}
	}
#endregion

}
