/*
 * Holds a status value plus glue and oil pressures as decimals.
 */
namespace NorriTo.Server
{
    /// <summary>
    /// key(oldPlcAddr):value
    /// </summary>
    public class oldPlc
    {
        public int status;

        public decimal glue_press;

        public decimal oil_press;
    }
}
