using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public static class ValidadorXml
    {
        /// <summary>
        /// Validates the document against the schema arquivoXsd that lies beside the calling
        /// plug-in's assembly. The first schema error throws; its message names the element.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ValidaXML(string nameSpace, string arquivoXsd, XmlDocument doc)
        {
            string pasta = Path.GetDirectoryName(new Uri(Assembly.GetCallingAssembly().CodeBase).LocalPath);
            doc.Schemas.Add(nameSpace, Path.Combine(pasta, arquivoXsd));
            doc.Validate(delegate (object sender, ValidationEventArgs e)
            {
                throw new XmlSchemaValidationException("Erro de validação: " + e.Message, e.Exception);
            });
        }
    }
}
