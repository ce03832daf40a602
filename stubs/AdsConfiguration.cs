// Stand-in for the program's ads configuration: ads are not rebuilt. It only keeps the <AdsConfiguration>
// xml that the configuration server sends, so that GlobalConfiguration can hand it on.
namespace Configuration
{
    public class AdsConfiguration
    {
        private static readonly AdsConfiguration instance = new AdsConfiguration();

        public static AdsConfiguration Instance
        {
            get { return instance; }
        }

        public string Xml { get; private set; }

        public void LoadConfig(string xml)
        {
            Xml = xml;
        }
    }
}
