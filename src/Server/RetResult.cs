/*
 * Server reply envelope; callers treat int_result 0 as success and read data.
 */
namespace NorriTo.Server
{
    public class RetResult
    {
        public string var_result;
        public int int_result;
        public object data;

    }
}
