/*
 * Decodes a float spread over two 16-bit registers.
 */
using System;

namespace MsgConvert
{
    /// <summary>
    /// 寄存器数据转换
    /// </summary>
    public class MesConvert
    {
        /// <summary>
        /// 两个寄存器转为32位浮点数：buffer[start]为低字，buffer[start+1]为高字；reverse为true时高低字互换
        /// </summary>
        public static float getFloat(ushort[] buffer, int start, bool reverse)
        {
            uint low = reverse ? buffer[start + 1] : buffer[start];
            uint high = reverse ? buffer[start] : buffer[start + 1];
            // GetBytes and ToSingle share the host byte order, so the float's bits are exactly
            // high<<16|low: high 0x4148 with low 0 gives 12.5.
            return BitConverter.ToSingle(BitConverter.GetBytes(high << 16 | low), 0);
        }
    }
}
