/*
 * Computes a 16-bit CRC (polynomial 0x1021, initial value 0, no final XOR) over a string's
 * characters or a byte array, one byte at a time through GetCheckSum.
 */
using System;

namespace GalnoBex.Utils
{
  public class Checksum
  {
    public static ushort GetChecksum(string sentence)
    {
      ushort crc = 0;
      string data = sentence;
      // Convert.ToByte throws OverflowException for characters above 255.
      foreach (char c in data)
        crc = GetCheckSum(crc, Convert.ToByte(c));
      return crc;
    }

    /// <summary>
    /// Returns the check sum as an ushort.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="crc"></param>
    /// <returns></returns>
    public static ushort GetCheckSum(ushort crc, byte data)
    {
      // The byte enters the register's high byte, and each of the 8 shifts XORs in 0x1021 when the
      // top bit was set.
      crc ^= (ushort)(data << 8);
      for (ushort j = 0; j < 8; j++)
      {
        if ((crc & 0x8000) > 0)
          crc = (ushort)((crc << 1) ^ 0x1021);
        else
          crc <<= 1;
      }

      return crc;
    }

    public static ushort GetChecksum(byte[] sentence)
    {
      ushort crc = 0;

      foreach(byte data in sentence)
	      crc = GetCheckSum(crc, data);

      return crc;
    }
  }//class
}//Ns
