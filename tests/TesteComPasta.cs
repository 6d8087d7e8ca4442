using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Several tests change the current directory, PATH or the console: none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstalacaoUtil.Tests
{
    /// <summary>
    /// A temporary APPDIR for each test, and sessions built from name/value pairs as the installer does.
    /// </summary>
    public abstract class TesteComPasta : IDisposable
    {
        protected readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

        protected TesteComPasta()
        {
            Directory.CreateDirectory(dir);
        }

        public virtual void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Runs the action with the temporary folder as the current directory and stubs/ first on PATH.
        /// </summary>
        protected void NaPasta(Action acao)
        {
            var antes = Directory.GetCurrentDirectory();
            var path = Environment.GetEnvironmentVariable("PATH");
            Directory.SetCurrentDirectory(dir);
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            try
            {
                acao();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.SetCurrentDirectory(antes);
            }
        }

        protected static string PortaLivre()
        {
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            var port = ((IPEndPoint)livre.LocalEndpoint).Port.ToString();
            livre.Stop();
            return port;
        }

        protected static Session Sessao(params string[] pares)
        {
            var session = new Session();
            for (int i = 0; i < pares.Length; i += 2)
                session[pares[i]] = pares[i + 1];
            return session;
        }
    }
}
