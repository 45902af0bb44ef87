using System;

namespace Galvitec.DeviceManager
{
  /// <summary>
  /// CRC32Sum, similar to ZIP32 check sum
  /// </summary>
  public class CRCSum
  {
     private static readonly CRCTable _crcTable = new CRCTable();
     /// <summary>
     /// Starts at all ones, the standard CRC-32 initial value; together with the final inversion
     /// the result matches the common ZIP CRC-32.
     /// </summary>
     private UInt32 _crcSum = 0xffffffff;

    /// <summary>
    /// Initializes a new instance of the <see cref="CRCSum"/> class.
    /// </summary>
    public CRCSum()
    {
    }

    #region public methods

    /// <summary>
    /// Calculates the CRC checksum over the buffer and return the result
    /// </summary>
    /// <param name="bBuffer">The buffer.</param>
    /// <param name="iSize">Size of the i.</param>
    /// <returns></returns>
    public UInt32 CRC32Finish(Byte[] bBuffer, Int32 iSize)
     {
        CRC32Update(bBuffer, iSize);
        // The inversion is applied to the stored sum, so calling Finish a second time on the same
        // instance inverts it back and gives a wrong result.
        _crcSum = _crcSum ^ 0xffffffff;  // Invert the bits

        return _crcSum;
     }

     /// <summary>
     /// Updates the CRC checksum over the buffer
     /// </summary>
     /// <param name="bBuffer">The buffer.</param>
     /// <param name="iSize">Size of the i.</param>
     public void CRC32Update(Byte[] bBuffer, Int32 iSize)
     {
        int iNumber = 0;

        // Reads iSize bytes from index 0; an iSize larger than the buffer throws
        // IndexOutOfRangeException, and zero or negative leaves the sum unchanged.
        while ((iSize--) > 0) {
           // Processes one byte LSB-first: the low byte of the running sum XOR the data byte
           // selects the table entry, which is combined with the sum shifted right by 8.
           _crcSum = ((_crcSum >> 8) ^ _crcTable[(_crcSum & 0xff) ^ (uint)bBuffer[iNumber]]);
           iNumber++;
        }
     }

     #endregion
  }
}
