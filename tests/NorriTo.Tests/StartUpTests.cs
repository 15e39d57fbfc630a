/*
 * Checks that MesConvert.getFloat builds a float from two 16-bit words, and that the program
 * started through Rig exits within twenty seconds and logs a failure message.
 */
using System.Linq;
using MsgConvert;
using Xunit;

namespace NorriTo.Tests
{
    public class StartUpTests
    {
        [Fact]
        public void GetFloatTakesTheLowWordFirstUnlessReversed()
        {
            // 12.5f is 0x41480000: high word 0x4148, low word 0x0000.
            ushort[] buffer = { 0x0000, 0x4148, 0x0000 };
            Assert.Equal(12.5f, MesConvert.getFloat(buffer, 0, false));
            // Reversed at offset 1, buffer[1] (0x4148) is taken as the high word and buffer[2]
            // (0x0000) as the low word, giving 12.5 again.
            Assert.Equal(12.5f, MesConvert.getFloat(buffer, 1, true));
            // Reversed at offset 0, the words form 0x00004148, a tiny value rather than 12.5.
            Assert.NotEqual(12.5f, MesConvert.getFloat(buffer, 0, true));
        }

        [Fact]
        public void WithoutTheServiceTheProgramLogsAndEnds()
        {
            using (var rig = new Rig())
            {
                rig.StartProgram();
                // WaitForExit takes milliseconds; a false return means the program was still
                // running after 20 seconds, which fails the test.
                Assert.True(rig.Program.P.WaitForExit(20000));
                Assert.Contains("后台通讯失败!", rig.Log);
            }
        }
    }
}
