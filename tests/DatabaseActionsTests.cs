using Microsoft.Deployment.WindowsInstaller;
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
            File.WriteAllText(ini, "[client]\nport=3306\n\n[mysqld]\nPort = 3306\nmax_connections=151\n");
            var session = Sessao("APPDIR", dir, "prop_db_port", "3307");

            Assert.Equal(ActionResult.Success, DatabaseActions.ConfigurarMySQLINI(session));

            var raiz = mysql.ReversePath();
            Assert.Equal("[client]\nport=3307\n\n[mysqld]\nport=3307\nmax_connections=151\n" +
                $"basedir=\"{raiz}\"\ndatadir=\"{raiz}/data\"\nsecure-file-priv=\"{raiz}/Uploads\"\n", File.ReadAllText(ini));
            var arquivo = new ArquivoINI(ini);
            Assert.Equal("3307", arquivo.Ler("client", "port"));
            Assert.Equal("3307", arquivo.Ler("MYSQLD", "port"));
            Assert.Equal(raiz + "/data", arquivo.Ler("mysqld", "datadir"));
            Assert.Equal("", arquivo.Ler("mysqld", "socket"));
        }

        [Fact]
        public void ConfigurarMySQLINI_Falhas()
        {
            var semIni = Sessao("APPDIR", dir, "prop_db_port", "3307");
            Assert.Equal(ActionResult.Failure, DatabaseActions.ConfigurarMySQLINI(semIni));
            Assert.Contains(Path.Combine(dir, "MySQL8", "my.ini"), semIni["DLL_RESULT_CONFIG_MYSQL_INI_MESSAGE"]);

            var semPorta = Sessao("APPDIR", dir, "prop_db_port", "");
            Assert.Equal(ActionResult.Failure, DatabaseActions.ConfigurarMySQLINI(semPorta));
            Assert.Equal("A porta não foi informada.", semPorta["DLL_RESULT_CONFIG_MYSQL_INI_MESSAGE"]);
        }

        [Fact]
        public void AdicionarRegraFirewall_RegistraRegraDoMysqld()
        {
            var mysqld = Path.Combine(dir, "MySQL8", "bin", "mysqld.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(mysqld));
            File.WriteAllText(mysqld, "");
            var session = Sessao("APPDIR", dir, "prop_db_port", "3307");

            NaPasta(() => Assert.Equal(ActionResult.Success, DatabaseActions.AdicionarRegraFirewall(session)));

            var regra = File.ReadAllText(Path.Combine(dir, "firewall-rules.txt"));
            Assert.Contains("program=" + mysqld + " ", regra);
            Assert.Contains("localport=3307", regra);
        }

        [Fact]
        public void AdicionarRegraFirewall_Falhas()
        {
            NaPasta(() =>
            {
                var portaInvalida = Sessao("APPDIR", dir, "prop_db_port", "33a7");
                Assert.Equal(ActionResult.Failure, DatabaseActions.AdicionarRegraFirewall(portaInvalida));
                Assert.Equal("A porta informada é inválida.", portaInvalida["DLL_RESULT_CONFIG_FIREWALL_MESSAGE"]);

                var semMysqld = Sessao("APPDIR", dir, "prop_db_port", "3307");
                Assert.Equal(ActionResult.Failure, DatabaseActions.AdicionarRegraFirewall(semMysqld));
                Assert.Contains("Arquivo mysqld.exe não encontrado", semMysqld["DLL_RESULT_CONFIG_FIREWALL_MESSAGE"]);
            });
            Assert.False(File.Exists(Path.Combine(dir, "firewall-rules.txt")));
        }
    }
}
