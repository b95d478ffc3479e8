/*
 * Holds a string array that starts out empty rather than null.
 */
namespace BLL.Process
{
    public class LocationIpDataset
    {
        public LocationIpDataset()
        {
        }

        public string[] set = new string[] { };
    }
}
