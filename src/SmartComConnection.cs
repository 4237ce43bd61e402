/*
 * Server address, port, login and password for SmartCOM, written as XML attributes and compared
 * field by field in SmartCom.Setup to detect changes.
 */
using System;
using System.Xml.Serialization;

namespace QScalp.SmartComConnector
{
    public struct SmartComConnection
    {
        [XmlAttribute]
        public string IP;
        [XmlAttribute]
        public Int16 Port;
        [XmlAttribute]
        public string Login;
        [XmlAttribute]
        public string Pswd;
        
        public SmartComConnection(string ip, Int16 port, string login, string pswd)
        {
            IP = ip;
            Port = port;
            Login = login;
            Pswd = pswd;
        }
    }
}
