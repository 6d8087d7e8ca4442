/*
 * Tests the DatabaseActions custom actions on a temporary APPDIR. The my.ini rewrite is checked
 * both as exact text and through ArquivoINI, and the firewall rule through the firewall-rules.txt
 * it leaves in the current directory. InstalacaoMySQLTests copies mysqld.exe, mysql.exe and
 * net.exe from the stubs folder into the layout the actions expect, then runs ConfigurarMySQLINI,
 * InstallMySQL and TestarConexaoDB in the installer's order. Its Dispose stops the started server
 * through its pid file before the folder is deleted.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace InstalacaoUtil.Tests
{
    public class DatabaseActionsTests : TesteComPasta
    {
        [Fact]
        public void ConfigurarMySQLINI_GravaPortaECaminhos()
        {
            var mysql = Path.Combine(dir, "MySQL8");
            var ini = Path.Combine(mysql, "my.ini");
            Directory.CreateDirectory(mysql);
            // Two port lines written in different case and spacing, plus an unrelated key that
            // must be kept.
            File.WriteAllText(ini, "[client]\nport=3306\n\n[mysqld]\nPort = 3306\nmax_connections=151\n");
            var session = Sessao("APPDIR", dir, "prop_db_port", "3307");

            Assert.Equal(ActionResult.Success, DatabaseActions.ConfigurarMySQLINI(session));

            // The expected basedir, datadir and secure-file-priv values are built from what
            // mysql.ReversePath() returns, with subfolders joined by '/'.
            var raiz = mysql.ReversePath();
            // Both port lines come out as lowercase "port=3307" with no spaces, max_connections is
            // untouched, and the three quoted path keys are appended after the last [mysqld] line.
            Assert.Equal("[client]\nport=3307\n\n[mysqld]\nport=3307\nmax_connections=151\n" +
                $"basedir=\"{raiz}\"\ndatadir=\"{raiz}/data\"\nsecure-file-priv=\"{raiz}/Uploads\"\n", File.ReadAllText(ini));
            var arquivo = new ArquivoINI(ini);
            Assert.Equal("3307", arquivo.Ler("client", "port"));
            // The section is found regardless of case ("MYSQLD"), and values are returned without
            // their quotes.
            Assert.Equal("3307", arquivo.Ler("MYSQLD", "port"));
            Assert.Equal(raiz + "/data", arquivo.Ler("mysqld", "datadir"));
            // A key that is not in the file reads as "".
            Assert.Equal("", arquivo.Ler("mysqld", "socket"));
        }

        [Fact]
        public void ConfigurarMySQLINI_Falhas()
        {
            var semIni = Sessao("APPDIR", dir, "prop_db_port", "3307");
            Assert.Equal(ActionResult.Failure, DatabaseActions.ConfigurarMySQLINI(semIni));
            // With no my.ini, the message names the full path the action looked for.
            Assert.Contains(Path.Combine(dir, "MySQL8", "my.ini"), semIni["DLL_RESULT_CONFIG_MYSQL_INI_MESSAGE"]);

            var semPorta = Sessao("APPDIR", dir, "prop_db_port", "");
            Assert.Equal(ActionResult.Failure, DatabaseActions.ConfigurarMySQLINI(semPorta));
            // my.ini is missing here too, yet the message is the port message, so the empty port
            // is checked before the file.
            Assert.Equal("A porta não foi informada.", semPorta["DLL_RESULT_CONFIG_MYSQL_INI_MESSAGE"]);
        }

        [Fact]
        public void AdicionarRegraFirewall_RegistraRegraDoMysqld()
        {
            var mysqld = Path.Combine(dir, "MySQL8", "bin", "mysqld.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(mysqld));
            // An empty file is enough: only its presence is needed.
            File.WriteAllText(mysqld, "");
            var session = Sessao("APPDIR", dir, "prop_db_port", "3307");

            NaPasta(() => Assert.Equal(ActionResult.Success, DatabaseActions.AdicionarRegraFirewall(session)));

            var regra = File.ReadAllText(Path.Combine(dir, "firewall-rules.txt"));
            // The trailing space shows the full mysqld.exe path is followed by the next argument,
            // not by more characters of the path.
            Assert.Contains("program=" + mysqld + " ", regra);
            Assert.Contains("localport=3307", regra);
        }

        [Fact]
        public void AdicionarRegraFirewall_Falhas()
        {
            NaPasta(() =>
            {
                // "33a7" is not a number, so the port is rejected before anything else is checked.
                var portaInvalida = Sessao("APPDIR", dir, "prop_db_port", "33a7");
                Assert.Equal(ActionResult.Failure, DatabaseActions.AdicionarRegraFirewall(portaInvalida));
                Assert.Equal("A porta informada é inválida.", portaInvalida["DLL_RESULT_CONFIG_FIREWALL_MESSAGE"]);

                var semMysqld = Sessao("APPDIR", dir, "prop_db_port", "3307");
                Assert.Equal(ActionResult.Failure, DatabaseActions.AdicionarRegraFirewall(semMysqld));
                Assert.Contains("Arquivo mysqld.exe não encontrado", semMysqld["DLL_RESULT_CONFIG_FIREWALL_MESSAGE"]);
            });
            // Neither failure got as far as registering a rule, so no rule file was written.
            Assert.False(File.Exists(Path.Combine(dir, "firewall-rules.txt")));
        }
    }

    /// <summary>
    /// The installer's order on a temporary APPDIR, with MySQL's programs and net.exe handed on to MariaDB
    /// through the stand-ins in stubs/, laid where the installer and Mono look for them.
    /// </summary>
    public class InstalacaoMySQLTests : TesteComPasta
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own free port and a
        /// random service name; the dot from GetRandomFileName is removed.
        /// </summary>
        private readonly string port = PortaLivre();
        private readonly string servico = "MySQL8_" + Path.GetRandomFileName().Replace(".", "");

        public InstalacaoMySQLTests()
        {
            var bin = Path.Combine(dir, "MySQL8", "bin");
            Directory.CreateDirectory(bin);
            // A my.ini with only empty [client] and [mysqld] sections, which ConfigurarMySQLINI
            // fills in.
            File.WriteAllText(Path.Combine(dir, "MySQL8", "my.ini"), "[client]\n\n[mysqld]\n");
            File.Copy(Path.Combine(stubs, "mysqld.exe"), Path.Combine(bin, "mysqld.exe"));
            File.Copy(Path.Combine(stubs, "mysql.exe"), Path.Combine(bin, "mysql.exe"));
            Directory.CreateDirectory(Path.Combine(dir, "C:", "Windows", "System32"));
            File.Copy(Path.Combine(stubs, "net.exe"), Path.Combine(dir, "C:", "Windows", "System32", "net.exe"));
            // Where backslash is not a directory separator, this path names a single file directly
            // in dir, while the line above builds nested C:/Windows/System32 folders.
            File.Copy(Path.Combine(stubs, "net.exe"), Path.Combine(dir, @"C:\Windows\System32\net.exe"));
        }

        /// <summary>
        /// The server started by InstallMySQL is killed through the pid in data/mysqld.pid and
        /// awaited before base.Dispose deletes the folder it runs from.
        /// </summary>
        public override void Dispose()
        {
            var pid = Path.Combine(dir, "MySQL8", "data", "mysqld.pid");
            if (File.Exists(pid))
            {
                using (var servidor = Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim())))
                {
                    servidor.Kill();
                    servidor.WaitForExit();
                }
            }
            base.Dispose();
        }

        private Session Instalacao(string instalar)
        {
            // prop_instal_mysql chooses whether InstallMySQL does anything: "true" installs, and
            // "nao" is asserted below to change nothing.
            return Sessao("APPDIR", dir, "prop_db_port", port, "prop_instal_mysql", instalar, "SERVICE_NAME_MYSQL", servico);
        }

        [Fact]
        public void InstallMySQL_TestarConexaoDB_NaOrdemDoInstalador()
        {
            NaPasta(() =>
            {
                Assert.Equal(ActionResult.Success, DatabaseActions.ConfigurarMySQLINI(Instalacao("true")));
                var uploads = Path.Combine(dir, "MySQL8", "Uploads");
                // A pre-existing Uploads folder makes InstallMySQL fail; after it is removed, the
                // same call succeeds.
                Directory.CreateDirectory(uploads);
                Assert.Equal(ActionResult.Failure, DatabaseActions.InstallMySQL(Instalacao("true")));
                Directory.Delete(uploads);
                Assert.Equal(ActionResult.Success, DatabaseActions.InstallMySQL(Instalacao("true")));

                var conexao = Sessao("prop_db_server", "127.0.0.1", "prop_db_port", port);
                Assert.Equal(ActionResult.Success, DatabaseActions.TestarConexaoDB(conexao));
                Assert.Equal("Default", conexao["DLL_RESULT_TESTEDB_MESSAGE"]);

                // A new free port with no server on it: the connection fails with a message that
                // is neither empty nor "Default".
                var semServidor = Sessao("prop_db_server", "127.0.0.1", "prop_db_port", PortaLivre());
                Assert.Equal(ActionResult.Failure, DatabaseActions.TestarConexaoDB(semServidor));
                Assert.NotEqual("Default", semServidor["DLL_RESULT_TESTEDB_MESSAGE"]);
                Assert.NotEmpty(semServidor["DLL_RESULT_TESTEDB_MESSAGE"]);

                var segunda = Instalacao("true");
                // After a successful install, a second one fails because the MySQL folder is
                // already set up.
                Assert.Equal(ActionResult.Failure, DatabaseActions.InstallMySQL(segunda));
                Assert.Contains("Diretório do MySQL já criado", segunda["DLL_RESULT_INSTALL_MYSQL"]);
            });
        }

        [Fact]
        public void InstallMySQL_SemInstalarNaoExecutaNada()
        {
            NaPasta(() => Assert.Equal(ActionResult.Success, DatabaseActions.InstallMySQL(Instalacao("nao"))));

            // With "nao" the action still returns Success, but creates neither a services folder
            // nor Uploads.
            Assert.False(Directory.Exists(Path.Combine(dir, "services")));
            Assert.False(Directory.Exists(Path.Combine(dir, "MySQL8", "Uploads")));
        }
    }
}
