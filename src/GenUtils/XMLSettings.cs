using System;
using System.IO;
using System.Xml;

namespace QUATELIN.GenUtils
{
    /// <summary>
    /// Reads Settings.xml in the program's folder anew on every call, so an edited file counts at once.
    /// </summary>
    public class XMLSettings
    {
        private static XMLSettings m_zInstance = new XMLSettings();

        private XMLSettings()
        {
        }

        public static XMLSettings Instance()
        {
            return m_zInstance;
        }

        /// <summary>
        /// The text of the root's element sKey split at commas, or null when the file or the element is missing.
        /// </summary>
        public string[] GetSettingAsArray( string sKey )
        {
            string      sFile = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Settings.xml" );
            XmlDocument zDoc  = new XmlDocument();
            XmlElement  zElement = null;

            if( !File.Exists(sFile) )
            {
                return null;
            }

            zDoc.Load( sFile );
            zElement = zDoc.DocumentElement[sKey];

            if( null == zElement )
            {
                return null;
            }

            return zElement.InnerText.Split( ',' );
        }
    }
}
