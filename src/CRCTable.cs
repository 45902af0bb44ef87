using System;

namespace Galvitec.DeviceManager
{
  /// <summary>
  /// Class CRC table, calculate the IEEE CRC32 lookup table (slightly modified from the IEEE 802.3 CRC algorithm)
  /// </summary>
  public class CRCTable
  {
     /// <summary>
     /// Static and shared by all instances, so every constructor call rebuilds the same table and
     /// the indexer setter changes it for every user.
     /// </summary>
     static readonly UInt32[] _crcTable = new UInt32[256];

     /// <summary>
     /// Initializes a new instance of the <see cref="CRCTable"/> class.
     /// </summary>
     public CRCTable()
     {
        CRC32Init();
     }

     #region private methods

     /// <summary>
     /// calculate the IEEE CRC32 lookup table
     /// </summary>
     private void CRC32Init()
     {
        UInt32 uiPolynomial = 0x04c11db7;

        for (UInt32 n = 0; n < 256; n++) {
           // Reversing the input byte and then the result turns the MSB-first polynomial
           // 0x04C11DB7 into the reflected table used by the LSB-first update loop in CRCSum.
           UInt32 c = (UInt32)Reverse(n, 8) << 24;

           for (UInt32 k = 0; k < 8; k++)
              if ((c & 0x80000000) != 0)
                 c = (c << 1) ^ uiPolynomial;
              else
                 c <<= 1;

           _crcTable[n] = Reverse(c, 32);  // Reverse the Bits of the CRC
        }
     }

     /// <summary>
     /// Mirrors the specified u i value.
     /// </summary>
     /// <param name="uiValue">The ui value.</param>
     /// <param name="iBits">The i bits.</param>
     /// <returns></returns>
     private static UInt32 Reverse(UInt32 uiValue, int iBits)
     {  // bit-wise reversal for iBits
        UInt32 uiResult = 0;
        for (int iBit = 0; iBit < iBits; iBit++) {
           // Works for iBits up to 31; for 32, 1 << 31 is int.MinValue, which the uint cast turns
           // back into 0x80000000, so the top bit is still handled.
           uint uiBit = (uint)(1 << iBit);
           uint uiMark = (uint)(1 << (iBits - 1 - iBit));
           uiResult |= ((uiValue & uiBit) != 0) ? uiMark : (unchecked((uint)0));
        }
        return uiResult;
     }

     #endregion

     #region public methods

     /// <summary>
     /// Gets or sets the element at the specified index.
     /// </summary>
     /// <value></value>
     public uint this[uint i]
     {
        get
        {
           return _crcTable[i];
        }
        set
        {
           _crcTable[i] = value;
        }
     }

     #endregion
  }
}
