/*
 * Computes the CRC-16 checksum of a whole byte array, one byte at a time, with eight right shifts
 * per byte.
 */
namespace BriviTia.Business
{
    /// <summary>
    /// CRC-16/MODBUS: initial value 0xFFFF, reflected polynomial 0xA001.
    /// </summary>
    public static class Crc16
    {
        /// <summary>
        /// An empty array returns 0xFFFF, the initial value, unchanged.
        /// </summary>
        public static ushort ComputeCrc(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
