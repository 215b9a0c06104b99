using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Security;
using System.Text;

namespace BelreTia.Licensing
{
    /// <summary>
    /// Класс, предоставляющий доступ к бинарям-хранилищам ключей активации.
    /// </summary>
    internal sealed class Bin
    {
        public string KeysType { get; private set; }

        private List<byte[]> hashes;

        /// <summary>
        /// Construction fails (see CheckBin) when the resource is not a .bin or its signature does
        /// not match, so a Bin object always comes from a verified resource.
        /// </summary>
        private Bin(Assembly asm, string resourceName) 
        {
            CheckBin(asm, resourceName);
            KeysType = GetKeysType(asm, resourceName);
            hashes = new List<byte[]>();

            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                while(true)
                {
                    // The resource is a flat run of 16-byte MD5 hashes. A trailing piece shorter
                    // than 16 bytes ends the loop and is dropped.
                    byte[] hash = new byte[16];
                    if (stream.Read(hash, 0, 16) != 16) break;
                    hashes.Add(hash);
                }
            }
        }

        /// <summary>
        /// Проверяет, подлинен ли бинарный файл. 
        /// </summary>
        /// <param name="asm">Сборка, в которой он лежит.</param>
        /// <param name="resourceName">Название ресурса в сборке.</param>
        private static void CheckBin(Assembly asm, string resourceName)
        {
            // The signature resource has the same name with "sign" in place of "bin", for example
            // "x.Trial.bin" pairs with "x.Trial.sign".
            if (!resourceName.EndsWith(".bin")) throw new ArgumentException(String.Format("{0} is wrong type of resource!", resourceName)); 
            using(Stream stream = asm.GetManifestResourceStream(resourceName))
            using(StreamReader reader = new StreamReader(asm.GetManifestResourceStream(resourceName.Substring(0, resourceName.LastIndexOf('.') + 1) + "sign")))
            using(var md5 = new MD5CryptoServiceProvider())
                if (!string.Equals(reader.ReadLine(), string.Join(", ", md5.ComputeHash(stream).Select(b => string.Format("0x{0:x2}", b)).ToArray()), StringComparison.InvariantCultureIgnoreCase)) 
                    throw new SecurityException();
        }
        
        /// <summary>
        /// Возвращает тип ключей, подходящих к этому бинарю.
        /// </summary>
        /// <param name="asm">Сборка, в которой он лежит.</param>
        /// <param name="resourceName">Название ресурса в сборке.</param>
        /// <returns>Возвращает тип ключей, подходящих к этому бинарю.</returns>
        private static string GetKeysType(Assembly asm, string resourceName)
        {
            // The common prefix is counted against every .bin resource, this one included, and the
            // minimum is taken. With "P.Trial.bin" and "P.Server.bin", the shared prefix is "P."
            // (2 characters).
            var greaterCommonPrefixLength = Math.Min(resourceName.Length, asm.GetManifestResourceNames().Where(otherResourceName => otherResourceName.EndsWith(".bin")).Select(otherResourceName => GreaterCommonPrefixLength(resourceName, otherResourceName)).Min());
            var keyType = resourceName.Substring(greaterCommonPrefixLength);
            // Following that example, "Trial.bin" keeps the part before the last dot, giving
            // "Trial". When only one .bin exists, the prefix is the whole name and Substring
            // yields an empty string, so LastIndexOf returns -1 and this call throws.
            return keyType.Substring(0, keyType.LastIndexOf('.'));
        }

        private static int GreaterCommonPrefixLength(string s, string t)
        {
            int n = 0;
            while (n < s.Length && n < t.Length && s[n] == t[n]) n++;
            return n;
        }

        /// <summary>
        /// Проверяет, содержится ли в этом бинарнике данный ключ.
        /// </summary>
        /// <param name="searchKey">Ключ для поиска.</param>
        /// <returns>Содержится ли.</returns>
        public bool ContainsKey(string searchKey)
        {
            byte[] searchHash;
            using (var provider = new MD5CryptoServiceProvider())
                 searchHash = provider.ComputeHash(Encoding.ASCII.GetBytes(searchKey));
            return hashes.Any(hash => hash.SequenceEqual(searchHash));
        }

        /// <summary>
        /// Создает экземпляры Bin для каждого бинаря в сборке, подходящего по сигнатуре
        /// </summary>
        /// <param name="asm">Сборка, из которой бинари будут загружаться.</param>
        /// <returns>Список экземпляров Bin'а для этой сборки.</returns>
        public static List<Bin> GetAllBins(Assembly asm)
        {
            return asm.GetManifestResourceNames()
                    .Where(resourceName => resourceName.EndsWith(".bin"))
                    .Select(resourceName => {try{return new Bin(asm, resourceName);}catch{return null;}})
                    .Where(bin => bin != null)
                    .ToList();
        }
    }
}
