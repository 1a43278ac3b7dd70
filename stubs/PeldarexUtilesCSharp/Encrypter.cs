// Stand-in for PeldarexUtilesCSharp.Encrypt.Encrypter, the maker's utility library, which can't
// be had. The issuing program encrypts the client RUT and connection string with Cifrar, and
// ElraRa reads them back with Descifrar. Here: AES with a key fixed in this stand-in, Base64 text.
using System;
using System.Security.Cryptography;
using System.Text;

namespace PeldarexUtilesCSharp.Encrypt
{
    public static class Encrypter
    {
        private static readonly byte[] Clave = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("stubs/PeldarexUtilesCSharp"));
        private static readonly byte[] Iv = new byte[16];

        public static string Cifrar(string texto)
        {
            using (var aes = Aes.Create())
            using (var cifrador = aes.CreateEncryptor(Clave, Iv))
            {
                byte[] datos = Encoding.UTF8.GetBytes(texto);
                return Convert.ToBase64String(cifrador.TransformFinalBlock(datos, 0, datos.Length));
            }
        }

        public static string Descifrar(string textoCifrado)
        {
            using (var aes = Aes.Create())
            using (var descifrador = aes.CreateDecryptor(Clave, Iv))
            {
                byte[] datos = Convert.FromBase64String(textoCifrado);
                return Encoding.UTF8.GetString(descifrador.TransformFinalBlock(datos, 0, datos.Length));
            }
        }
    }
}
