using System;
using System.Runtime.InteropServices;
using System.Text;

namespace InstalacaoUtil
{
    /// <summary>
    /// Thin wrapper over the Win32 private profile functions. Each call opens the file at path
    /// again, so nothing is cached between a write and a later read.
    /// </summary>
    public class ArquivoINI
    {
        public String path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public ArquivoINI(string arquivo)
        {
            path = arquivo;
        }

        /// <summary>
        /// Escreve no arquivo INI
        /// </summary>
        /// <param name="Secao">Nome da seção</param>
        /// <param name="Chave">Nome da chave</param>
        /// <param name="Valor">Valor a ser escrito</param>
        public void Gravar(string Secao, string Chave, string Valor)
        {
            WritePrivateProfileString(Secao, Chave, Valor, path);
        }

        /// <summary>
        /// Ler um valor de um arquivo INI
        /// </summary>
        /// <param name="Secao">Nome da seção</param>
        /// <param name="Chave">Nome da chave</param>
        /// <returns></returns>
        public string Ler(string Secao, string Chave)
        {
            StringBuilder retorno = new StringBuilder(255);

            // The buffer holds 255 characters including the terminating null, so longer values
            // come back cut to 254. A missing section or key returns the empty default.
            GetPrivateProfileString(Secao, Chave, "", retorno, 255, path);

            return retorno.ToString();
        }
    }
}
