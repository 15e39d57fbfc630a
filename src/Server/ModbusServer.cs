namespace NorriTo.Server
{
    public class ModbusServer
    {
        /// <summary>
        /// code 0 with data filled on success; on failure data is a one-element array.
        /// </summary>
        public class ModBus_03_ret
        {
            public int code;
            public int[] data;
        }
    }
}
