// Stand-in: the NFS-e integrator's helper library (namespace Funcoes): the configurator's
// settings, text helpers, its log, its XML signer and its schema validator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// <summary>
        /// Reads the configurator's settings file, configurador.ini in the host program's folder:
        /// a [CpfCnpj] section per prestador with chave=valor lines. "" when there is none.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cpfCnpj, string chave)
        {
            string arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configurador.ini");
            if (!File.Exists(arquivo)) return "";
            string secao = null;
            foreach (string linha in File.ReadAllLines(arquivo).Select(l => l.Trim()))
            {
                if (linha.StartsWith("[") && linha.EndsWith("]"))
                    secao = linha.Substring(1, linha.Length - 2).Trim();
                else if (secao == cpfCnpj && linha.Contains("=") && linha.Substring(0, linha.IndexOf('=')).Trim() == chave)
                    return linha.Substring(linha.IndexOf('=') + 1).Trim();
            }
            return "";
        }

        public static string RetiraCaracterBOM(string texto)
        {
            return texto.StartsWith("\uFEFF") ? texto.Substring(1) : texto;
        }

        /// <summary>
        /// The CompNfse elements of the service's answer, as text in the ABRASF namespace.
        /// </summary>
        public static string MontaCompNfse(string xml, string cpfCnpj)
        {
            XNamespace abrasf = "http://www.abrasf.org.br/nfse.xsd";
            StringBuilder texto = new StringBuilder();
            foreach (XElement comp in XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "CompNfse").ToList())
            {
                foreach (XElement e in comp.DescendantsAndSelf().Where(e => e.Name.Namespace == XNamespace.None))
                    e.Name = abrasf + e.Name.LocalName;
                texto.Append(comp.ToString(SaveOptions.DisableFormatting));
            }
            Log.WriteLine("MontaCompNfse " + cpfCnpj + ": " + texto.Length + " caracteres");
            return texto.ToString();
        }
    }

    public static class Log
    {
        private static readonly object trava = new object();

        /// <summary>
        /// Appends to integrador.log in the host program's folder.
        /// </summary>
        public static void WriteLine(string texto)
        {
            lock (trava)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integrador.log"), DateTime.Now.ToString("s") + " " + texto + Environment.NewLine);
            }
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Signs every element named tag (enveloped XML-DSig, referenced by its atributoId
        /// attribute) and places each Signature right after the signed element. The fourth
        /// argument, which this plug-in passes as null, is not used.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string reservado, ref XmlDocument doc)
        {
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*").Cast<XmlElement>().ToList())
            {
                string id = elemento.GetAttribute(atributoId);
                AssinaturaPorAtributo assinatura = new AssinaturaPorAtributo(doc, atributoId);
                assinatura.SigningKey = certificado.PrivateKey;
                Reference referencia = new Reference(id == "" ? "" : "#" + id);
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.KeyInfo = keyInfo;
                assinatura.ComputeSignature();
                elemento.ParentNode.InsertAfter(doc.ImportNode(assinatura.GetXml(), true), elemento);
            }
        }

        // Finds the referenced element by the named attribute itself, so that Ids that are not
        // NCNames, such as "lote:12", can be signed.
        private class AssinaturaPorAtributo : SignedXml
        {
            private readonly string atributoId;

            public AssinaturaPorAtributo(XmlDocument doc, string atributoId) : base(doc)
            {
                this.atributoId = atributoId;
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return document.GetElementsByTagName("*").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute(atributoId) == idValue);
            }
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Validates doc against the schema file arquivoXsd in the host program's folder and
        /// throws with the validation messages when doc breaks it.
        /// </summary>
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            List<string> erros = new List<string>();
            XmlReaderSettings config = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            config.Schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));
            config.ValidationEventHandler += (s, e) => erros.Add(e.Message);
            using (XmlReader leitor = XmlReader.Create(new StringReader(doc.OuterXml), config))
            {
                while (leitor.Read()) { }
            }
            if (erros.Count > 0)
                throw new XmlSchemaValidationException(string.Join(Environment.NewLine, erros));
        }
    }
}
