using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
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

        protected TesteComPasta()
        {
            Directory.CreateDirectory(dir);
        }

        public virtual void Dispose()
        {
            Directory.Delete(dir, true);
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
