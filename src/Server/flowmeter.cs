/*
 * Flowmeter state stored in InitCommonVars.flowMeterDict under an integer key.
 */
namespace NorriTo.Server
{
    public class flowmeter
    {
        public decimal lastFlow;
        public decimal curFlow;
        public bool occupied;
    }
}
