using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace HarePoint.Licensing
{
    /// <summary>
    /// Contains keys that can be divided by some factor. Key factor can be accessed thru KeysType Property.
    /// KeysType can contain: Symbols, Numbers or null.
    /// E.g. keys '1', '22', '333' are divided by number of symbols, '11', '2222' - by 'Limited', 'DD', 'FFFF' - by 'Trial'.
    /// </summary>
    internal sealed class Bin
    {
        /// <summary>
        /// Gets key type, that can contain:
        ///     Numbers: in this case, number signify multiplier for one license. For example, "HarePoint.PasswordChange.1.bin" will contain keys "1","22","333", "4444" etc,
        ///     and will signify one license for site users.
        /// </summary>
        public string KeysType { get; private set; }
        List<byte[]> hashes;

        /// <summary>
        /// Throws if the resource is not a .bin or its MD5 does not match the sibling .sign
        /// resource; GetAllBins drops such bins.
        /// </summary>
        Bin(Assembly asm, string resourceName)
        {
            CheckBin(asm, resourceName);
            KeysType = GetKeysType(asm, resourceName);
            hashes = new List<byte[]>();
            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                // The resource is read as consecutive 16-byte MD5 hashes; a trailing partial block
                // shorter than 16 bytes is ignored.
                while (true)
                {
                    byte[] hash = new byte[16];
                    if (stream.Read(hash, 0, 16) != 16)
                        break;
                    hashes.Add(hash);
                }
            }
        }

        /// <summary>
        /// The .sign resource shares the .bin name up to the last dot, so "X.1.bin" pairs with
        /// "X.1.sign". Its first line must list the hash bytes as "0x.., 0x..", compared
        /// case-insensitively.
        /// </summary>
        static void CheckBin(Assembly asm, string resourceName)
        {
            if (!resourceName.EndsWith(".bin"))
                throw new ArgumentException(string.Format("{0} is wrong type of resource!", resourceName));
            using (Stream dataStream = asm.GetManifestResourceStream(resourceName))
            using (StreamReader signReader = new StreamReader(asm.GetManifestResourceStream(resourceName.Substring(0, resourceName.LastIndexOf('.') + 1) + "sign")))
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                if (!string.Equals(signReader.ReadLine(), string.Join(", ", md5.ComputeHash(dataStream).Select(b => string.Format("0x{0:x2}", b)).ToArray()), StringComparison.InvariantCultureIgnoreCase))
                    throw new SecurityException();
        }

        /// <summary>
        /// Strips the prefix shared with the other .bin resources and the ".bin" suffix. For
        /// "P.Trial.bin" beside "P.1.bin", the shared prefix is "P." and the result is "Trial".
        /// </summary>
        static string GetKeysType(Assembly asm, string resourceName)
        {
            string[] resourceNames = asm.GetManifestResourceNames();
            // Min over all .bin names includes this one, whose own prefix length is its full
            // length, so Math.Min only bounds the cut. With a single .bin resource the result is
            // the whole name without ".bin".
            int greaterCommonPrefixLength = Math.Min(resourceName.Length,
                resourceNames.Where(otherResourceName => otherResourceName.EndsWith(".bin")).Select(otherResourceName => GreaterCommonPrefixLength(resourceName, otherResourceName)).Min());
            string s = resourceName.Substring(greaterCommonPrefixLength);
            return s.Substring(0, s.LastIndexOf('.'));
        }

        /// <summary>
        /// Returns the count of leading characters the two strings share, from 0 up to the shorter
        /// length.
        /// </summary>
        static int GreaterCommonPrefixLength(string s, string t)
        {
            int i = 0;
            while (i < s.Length && i < t.Length && s[i] == t[i])
                i++;
            return i;
        }

        /// <summary>
        /// Check if this bin contains a key
        /// </summary>
        /// <param name="searchKey">Key to search</param>
        /// <returns>True if founded</returns>
        public bool ContainsKey(string searchKey)
        {
            // Keys are stored only as MD5 hashes of their ASCII bytes, so the lookup hashes the
            // candidate the same way.
            byte[] searchHash;
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                searchHash = md5.ComputeHash(Encoding.ASCII.GetBytes(searchKey));
            return hashes.Any(hash => hash.SequenceEqual(searchHash));
        }

        /// <summary>
        /// Pick up all valid licensing bins from resources, skipping corrupted ones
        /// </summary>
        /// <param name="asm">Assembly that contains bins</param>
        /// <returns>All valid bins</returns>
        public static List<Bin> GetAllBins(Assembly asm)
        {
            // A bin that fails its signature or parsing is skipped, not reported, so a corrupt
            // resource silently removes its keys from licensing.
            return asm.GetManifestResourceNames().Where(resourceName => resourceName.EndsWith(".bin")).Select(resourceName =>
                {
                    try
                    {
                        return new Bin(asm, resourceName);
                    }
                    catch
                    {
                        return null;
                    }
                }).Where(bin => bin != null).ToList();
        }
    }
}
