using System;
using System.Configuration;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GardeLix
{
    /// <summary>
    /// Componente de seguridad que ComLAN agrega a cada requerimiento TCP: 32 HEXA = dato dinámico
    /// de 16 HEXA + triple DES (ECB) del dato fijo con la llave dinámico + llave derecha.
    /// El material (DatoFijo, LlaveDerecha, 16 HEXA cada uno) se lee del archivo de configuración
    /// junto a la librería (GardeLix.dll.config, appSettings); no hay material en el código.
    /// </summary>
    internal static class ComponenteSeguridad
    {
        internal static string GenerarComponente()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(ComponenteSeguridad).Assembly.Location);
            string datoFijo = LeerHexa(config, "DatoFijo");
            string llaveDerecha = LeerHexa(config, "LlaveDerecha");

            string dinamico = GenerarDatoDinamico();
            return dinamico + Cifrar(datoFijo, dinamico + llaveDerecha);
        }

        private static string LeerHexa(Configuration config, string clave)
        {
            KeyValueConfigurationElement valor = config.AppSettings.Settings[clave];
            string hexa = valor == null ? null : valor.Value.Trim();
            if (hexa == null || hexa.Length != 16 || !EsHexa(hexa))
                throw new ConfigurationErrorsException("El valor " + clave + " del componente de seguridad debe ser HEXA de 16 caracteres en " + config.FilePath);
            return hexa.ToUpperInvariant();
        }

        private static string GenerarDatoDinamico()
        {
            // Número de 0 a 999998; los primeros 16 HEXA de su SHA-1 son el dato dinámico.
            byte[] azar = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(azar);
            }
            string valor = ((BitConverter.ToUInt32(azar, 0)) % 999999).ToString(CultureInfo.InvariantCulture);
            using (SHA1 sha = SHA1.Create())
            {
                return AHexa(sha.ComputeHash(Encoding.ASCII.GetBytes(valor))).Substring(0, 16);
            }
        }

        private static string Cifrar(string datoHexa, string llaveHexa)
        {
            using (TripleDES tripleDes = TripleDES.Create())
            {
                tripleDes.Key = DeHexa(llaveHexa);
                tripleDes.Mode = CipherMode.ECB;
                tripleDes.Padding = PaddingMode.None;
                using (ICryptoTransform cifrador = tripleDes.CreateEncryptor())
                {
                    return AHexa(cifrador.TransformFinalBlock(DeHexa(datoHexa), 0, 8));
                }
            }
        }

        private static bool EsHexa(string valor)
        {
            foreach (char c in valor)
            {
                if (!Uri.IsHexDigit(c))
                    return false;
            }
            return true;
        }

        private static byte[] DeHexa(string hexa)
        {
            byte[] bytes = new byte[hexa.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hexa.Substring(i * 2, 2), 16);
            return bytes;
        }

        private static string AHexa(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
