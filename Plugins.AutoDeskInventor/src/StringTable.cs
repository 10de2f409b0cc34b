/*
 * Resolves strings by integer id from a table loaded once from an embedded resource of the
 * executing assembly. The resource's name comes from DecryptString.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringTable
{
    public static string GetString(int id)
    {
        return ResourceStrings.Instance.Lookup(id);
    }

    public static string DecryptString(int key)
    {
        char[] chars = "Óó×ÓÛ".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            // XORs each character with 159 and key, working from the last character to the first.
            chars[index] = (char)(chars[index] ^ 159 ^ key);
        }
        return new string(chars);
    }

    private sealed class ResourceStrings
    {
        private static readonly StringDecryptor Decryptor = DecryptString;
        public static readonly ResourceStrings Instance = new ResourceStrings();
        private Dictionary<int, string> strings;

        private ResourceStrings()
        {
            Stream stream = v.ep(Assembly.GetExecutingAssembly().GetManifestResourceStream(Decryptor(0)));
            long length = stream.Length;
            BinaryReader reader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // An id is the string's start offset plus 20, XORed with 35551. For example,
                // offset 0 gives 20 ^ 35551 = 35531. Offsets are distinct, so no id repeats.
                strings.Add(((int)stream.Position + 20) ^ 35551, reader.ReadString());
            }
        }

        public string Lookup(int id)
        {
            // An unknown id throws KeyNotFoundException.
            return strings[id];
        }
    }

    private delegate string StringDecryptor(int key);
}
