namespace NorriTo.Server
{
    public class ModbusServer
    {
        /// <summary>
        /// code 0 with data filled on success; on failure code 1 after a good reconnect or -1 after a
        /// failed one, and data is a one-element array.
        /// </summary>
        public class ModBus_03_ret
        {
            public int code;
            public int[] data;
        }
    }
}
