/*
 * Tests the APIActions custom actions the way the installer calls them, each in its own temporary
 * APPDIR with a Session built from name/value pairs. They check the ActionResult, the message
 * properties the actions write back into the session, and the files the actions create or rewrite:
 * conexoes.xml, appsettings.json and database.json. The API connection tests talk to a local
 * HttpListener that answers a single request, and the save/search test learns the saved file's
 * location from the console.
 */
using InstalacaoUtil.Model;
using Microsoft.Deployment.WindowsInstaller;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace InstalacaoUtil.Tests
{
    public class APIActionsTests : TesteComPasta
    {
        /// <summary>
        /// Answers one request on 127.0.0.1: the given status for /sistema/info, 404 for any other path.
        /// </summary>
        private static HttpListener Api(int status, out string port)
        {
            port = PortaLivre();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The background task serves exactly one request and then ends, so each test may make
            // only one call to the listener; the caller's using block stops the listener.
            Task.Run(() =>
            {
                var ctx = listener.GetContext();
                // Any other path gets 404, so a test that passes with status 200 also shows that
                // the action requested /sistema/info.
                ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/sistema/info" ? status : 404;
                ctx.Response.Close();
            });
            return listener;
        }

        [Fact]
        public void TestarConexaoAPI_ApiRespondendo()
        {
            using (var api = Api(200, out var port))
            {
                var session = Sessao("prop_api_server", "127.0.0.1", "prop_api_port", port);
                Assert.Equal(ActionResult.Success, APIActions.TestarConexaoAPI(session));
                // "Default" is the message the action leaves in the session on success.
                Assert.Equal("Default", session["DLL_RESULT_TESTEAPI_MESSAGE"]);
            }
        }

        [Fact]
        public void TestarConexaoAPI_Falhas()
        {
            using (var api = Api(500, out var port))
            {
                var session = Sessao("prop_api_server", "127.0.0.1", "prop_api_port", port);
                Assert.Equal(ActionResult.Failure, APIActions.TestarConexaoAPI(session));
                // A 500 reply fails the action, and its message carries the HttpStatusCode name
                // for that status.
                Assert.Contains("InternalServerError", session["DLL_RESULT_TESTEAPI_MESSAGE"]);
            }

            // No listener is started here: an empty server is enough to fail with its own message.
            var semServidor = Sessao("prop_api_server", "", "prop_api_port", "80");
            Assert.Equal(ActionResult.Failure, APIActions.TestarConexaoAPI(semServidor));
            Assert.Equal("Nenhum servidor foi informado.", semServidor["DLL_RESULT_TESTEAPI_MESSAGE"]);
        }

        [Fact]
        public void ConfigurarConexoesClient_CriaArquivoComConexaoPadrao()
        {
            var session = Sessao("APPDIR", dir, "prop_api_server", "srv", "prop_api_port", "5000",
                "prop_api_https", "true", "prop_db_database", "banco");

            Assert.Equal(ActionResult.Success, APIActions.ConfigurarConexoesClient(session));

            var conexoes = Utils.DeserializeXML<DadosConexaoDtoCollection>(Path.Combine(dir, "Client", "configs", "conexoes.xml"));
            var conexao = Assert.Single(conexoes);
            Assert.Equal("https://srv:5000", conexao.Servidor);
            Assert.Equal("PADRAO", conexao.Descricao);
            Assert.Equal("banco", conexao.BancoDados);
            Assert.Equal(5000, conexao.Porta);
            // A newly created file holds a single connection, marked as the default and described
            // as "PADRAO".
            Assert.True(conexao.Padrao);
        }

        [Fact]
        public void ConfigurarConexoesClient_ArquivoExistenteMudaSoAPrimeira()
        {
            var arquivo = Path.Combine(dir, "Client", "configs", "conexoes.xml");
            Utils.SerializeXML(new DadosConexaoDtoCollection
            {
                new DadosConexaoDto { Codigo = "7", Descricao = "Antiga", Servidor = "http://velho:1", BancoDados = "b1", Porta = 1 },
                new DadosConexaoDto { Codigo = "8", Descricao = "Outra", Servidor = "http://outro:2", BancoDados = "b2", Porta = 2 }
            }, arquivo);
            var session = Sessao("APPDIR", dir, "prop_api_server", "srv", "prop_api_port", "5000",
                "prop_api_https", "1", "prop_db_database", "banco");

            Assert.Equal(ActionResult.Success, APIActions.ConfigurarConexoesClient(session));

            var conexoes = Utils.DeserializeXML<DadosConexaoDtoCollection>(arquivo);
            Assert.Equal(2, conexoes.Count);
            // The first entry keeps its Codigo "7" and its Porta 1 but takes the new description,
            // address and database; the port 5000 reaches it only inside Servidor. The second
            // entry stays as it was.
            Assert.Equal(new[] { "7", "PADRAO", "http://srv:5000", "banco", "1" },
                new[] { conexoes[0].Codigo, conexoes[0].Descricao, conexoes[0].Servidor, conexoes[0].BancoDados, conexoes[0].Porta.ToString() });
            Assert.Equal(new[] { "8", "Outra", "http://outro:2", "b2", "2" },
                new[] { conexoes[1].Codigo, conexoes[1].Descricao, conexoes[1].Servidor, conexoes[1].BancoDados, conexoes[1].Porta.ToString() });
        }

        [Fact]
        public void ConfigurarAppSettings_GravaBancoESecret()
        {
            Directory.CreateDirectory(Path.Combine(dir, "Server", "config"));
            var appsettings = Path.Combine(dir, "Server", "appsettings.json");
            var database = Path.Combine(dir, "Server", "config", "database.json");
            File.WriteAllText(appsettings, "{\"Database\":{\"Servidor\":\"x\",\"Porta\":\"1\",\"NomeBanco\":\"y\"},\"Secret\":\"antigo\",\"Outro\":1}");
            File.WriteAllText(database, "{\"Hosts\":{\"default\":{\"Port\":1,\"Host\":\"h\"}}}");
            var session = Sessao("APPDIR", dir, "prop_db_server", "dbhost", "prop_db_port", "3307", "prop_db_database", "banco");

            Assert.Equal(ActionResult.Success, APIActions.ConfigurarAppSettings(session));

            var app = JObject.Parse(File.ReadAllText(appsettings));
            Assert.Equal("dbhost", (string)app["Database"]["Servidor"]);
            Assert.Equal("3307", (string)app["Database"]["Porta"]);
            Assert.Equal("banco", (string)app["Database"]["NomeBanco"]);
            Assert.NotEqual("antigo", (string)app["Secret"]);
            // Guid.Parse throws, and the test fails, unless the new Secret is a GUID string.
            Guid.Parse((string)app["Secret"]);
            Assert.Equal(1, (int)app["Outro"]);
            var port = JObject.Parse(File.ReadAllText(database))["Hosts"]["default"]["Port"];
            // In database.json the port is written as a JSON integer, while appsettings.json keeps
            // Porta as the string "3307".
            Assert.Equal(JTokenType.Integer, port.Type);
            Assert.Equal(3307, (int)port);
        }

        [Fact]
        public void ConfigurarAppSettings_SemAppSettingsFalha()
        {
            var session = Sessao("APPDIR", dir, "prop_db_port", "3307");

            Assert.Equal(ActionResult.Failure, APIActions.ConfigurarAppSettings(session));
            // No appsettings.json was created in this APPDIR, so the action fails with this
            // message.
            Assert.Equal("O arquivo appsettings.json não existe.", session["DLL_RESULT_CONFIG_APPSETTINGS"]);
        }

        [Fact]
        public void SalvarDadosInstalacao_BuscarDadosInstalacao_DevolvemOsDadosSalvos()
        {
            // The current directory is the temporary folder here, so a relative location used by
            // these actions stays inside dir.
            NaPasta(() =>
            {
                // No saved file: nothing changes.
                var semArquivo = Sessao("prop_api_server", "mantido");
                Assert.Equal(ActionResult.Success, APIActions.BuscarDadosInstalacao(semArquivo));
                Assert.Equal("mantido", semArquivo["prop_api_server"]);

                // The action never creates its folder: it fails, having logged its file first.
                var console = Console.Out;
                var log = new StringWriter();
                Console.SetOut(log);
                try
                {
                    Assert.Equal(ActionResult.Failure, APIActions.SalvarDadosInstalacao(new Session()));
                }
                finally
                {
                    // Restoring in finally keeps a failed assertion from leaving the console
                    // redirected for later tests.
                    Console.SetOut(console);
                }
                // Trim removes a trailing '\r' where lines end in "\r\n"; creating the logged
                // file's folder lets the next save succeed.
                Directory.CreateDirectory(Path.GetDirectoryName(log.ToString().Split('\n')[0].Trim()));

                var nomes = new[] { "prop_api_https", "prop_api_port", "prop_api_server", "prop_db_database",
                    "prop_db_server", "prop_db_port", "prop_db_firewall" };
                var salva = new Session();
                foreach (var nome in nomes)
                    salva[nome] = "valor de " + nome;
                Assert.Equal(ActionResult.Success, APIActions.SalvarDadosInstalacao(salva));

                // A fresh session, so each asserted value can only come from the saved file.
                var busca = new Session();
                Assert.Equal(ActionResult.Success, APIActions.BuscarDadosInstalacao(busca));
                foreach (var nome in nomes)
                    Assert.Equal("valor de " + nome, busca[nome]);
            });
        }
    }
}
