using System;

namespace TaldaRia
{
    /// <summary>
    /// Converts IFC compressed GUIDs (22 characters) to <see cref="Guid"/>.
    /// </summary>
    public static class IfcGuidConverter
    {
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        /// <summary>
        /// Decodes the 128 bits, big-endian, that the characters carry: 2 bits in the first and 6 in
        /// each other. The result's text is those 16 bytes in order, e.g. "0ID5PuchpUy18qLdYQlDxm"
        /// gives 12345678-9abc-def0-1234-56789abcdef0. Throws on a wrong length or character.
        /// </summary>
        public static Guid FromIfcGUID(string ifcGuid)
        {
            if (ifcGuid.Length != 22)
                throw new FormatException("an IFC GUID has 22 characters: " + ifcGuid);

            byte[] bytes = new byte[16];
            int bit = 0;
            for (int i = 0; i < ifcGuid.Length; i++)
            {
                int width = i == 0 ? 2 : 6;
                int value = Alphabet.IndexOf(ifcGuid[i]);
                if (value < 0 || value >> width != 0)
                    throw new FormatException("not an IFC GUID: " + ifcGuid);

                for (int b = width - 1; b >= 0; b--, bit++)
                {
                    if ((value >> b & 1) != 0)
                        bytes[bit / 8] |= (byte)(0x80 >> bit % 8);
                }
            }

            return new Guid(BitConverter.ToString(bytes).Replace("-", ""));
        }
    }
}
