// Stand-in for the platform's crypto services: SHA-256 through the registered service, Base32 (RFC 4648).
using System.Security.Cryptography;
using System.Text;
using Allabex.Core.Security;

namespace Allabex.Core.Security
{
	public interface IWinCryptoService
	{
		byte[] ComputeSHA256Hash(byte[] data);
	}

	public static class CryptoProvider
	{
		public static IWinCryptoService WinCryptoService { get; private set; }

		public static void RegisterWinCryptoService<T>() where T : IWinCryptoService, new()
		{
			WinCryptoService = new T();
		}
	}

	public static class CryptoManager
	{
		private const string BASE32_ALPHABET = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

		public static string ComputeSHA256HashBase32(string text)
		{
			var hash = CryptoProvider.WinCryptoService.ComputeSHA256Hash(Encoding.UTF8.GetBytes(text));
			var result = new StringBuilder();
			var bits = hash.Length * 8;
			for (var start = 0; start < bits; start += 5)
			{
				var value = 0;
				for (var bit = start; bit < start + 5; bit++)
				{
					value = value << 1 | (bit < bits ? hash[bit / 8] >> (7 - bit % 8) & 1 : 0);
				}
				result.Append(BASE32_ALPHABET[value]);
			}
			while (result.Length % 8 != 0) result.Append('=');
			return result.ToString();
		}
	}
}

namespace Allabex.Core.WinCrypto
{
	public class WinCryptoService : IWinCryptoService
	{
		public byte[] ComputeSHA256Hash(byte[] data)
		{
			using (var sha256 = SHA256.Create())
			{
				return sha256.ComputeHash(data);
			}
		}
	}
}
