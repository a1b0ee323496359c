namespace NesEmu
{
    /// <summary>
    /// Stand-in: keeps the offset and key that hide the built-in cart and decodes nothing.
    /// </summary>
    public static class Crypto
    {
        public static byte offset;
        public static int key;

        public static void Init(byte offset, int key)
        {
            Crypto.offset = offset;
            Crypto.key = key;
        }
    }
}
