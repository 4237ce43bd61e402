using System.IO;
using System.Xml.Serialization;
using QScalp.SmartComConnector;

namespace QScalp
{
    /// <summary>
    /// User settings, read from an XML file by XmlSerializer.
    /// </summary>
    public sealed class UserSettings
    {
        public bool KillSmartCom;
        public SmartComConnection ScConnection;
        public string SecCode;
        public string Account;
        public double PriceRatio;
    }

    static class cfg
    {
        public static UserSettings u;

        /// <summary>
        /// Must run before SmartCom.Instance is first touched: its constructor reads u.
        /// </summary>
        public static void Load(string path)
        {
            using (FileStream s = File.OpenRead(path))
                u = (UserSettings)new XmlSerializer(typeof(UserSettings)).Deserialize(s);
        }
    }
}
