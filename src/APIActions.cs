/*
 * Windows Installer custom actions that check and apply the connection settings entered during
 * setup. The settings travel as session properties such as prop_api_server, prop_api_port,
 * prop_api_https and the prop_db_* group. TestarConexaoAPI probes the API with one HTTP GET.
 * ConfigurarConexoesClient and ConfigurarAppSettings write those values into the client XML and
 * server JSON files under APPDIR. SalvarDadosInstalacao stores the same seven properties in a JSON
 * file under Program Files, and BuscarDadosInstalacao loads that file back into the session.
 */
using Microsoft.Deployment.WindowsInstaller;
using InstalacaoUtil.Model;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml.Serialization;

namespace InstalacaoUtil
{
    public class APIActions
    {
        /// <summary>
        /// Builds the API base address from the session, sends GET to /sistema/info and reports
        /// success only for a 2xx status. Empty server or port, a network error or a non-success
        /// status all become Failure. The message from the exception returned by
        /// Utils.GetLastException is logged and stored in DLL_RESULT_TESTEAPI_MESSAGE.
        /// </summary>
        [CustomAction]
        public static ActionResult TestarConexaoAPI(Session session)
        {
            string server = session["prop_api_server"];
            string port = session["prop_api_port"];
            string https = session["prop_api_https"];

            session.Log($"Verificando conexão com a API");

            session.Log($"Servidor: {session["prop_api_server"]}");
            session.Log($"Porta: {session["prop_api_port"]}");
            session.Log($"Conexão segura: {session["prop_api_https"]}");

            try
            {
                if (string.IsNullOrEmpty(server))
                {
                    throw new Exception("Nenhum servidor foi informado.");
                }
                if (string.IsNullOrEmpty(port))
                {
                    throw new Exception("Nenhuma porta foi informada.");
                }

                var address = (https != string.Empty ? "https://" : "http://") + server + ":" + port;
                var endpoint = "/sistema/info";

                session.Log($"Realizando teste no endereço: {address}");

                using (var client = new HttpClient())
                {
                    // A custom action entry point is synchronous, so the request is awaited by
                    // blocking on Result. Disposing the response and the client releases the
                    // connection before the action returns.
                    using (var response = client.GetAsync(address + endpoint).Result)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            // On success the property is set to "Default" instead of a message, so
                            // a value left over from an earlier failed test is replaced.
                            session["DLL_RESULT_TESTEAPI_MESSAGE"] = "Default";
                            return ActionResult.Success;
                        }
                        else
                        {
                            throw new Exception($"Erro na consulta a API, resposta: {response.StatusCode}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var exception = Utils.GetLastException(ex);
                session.Log($"Erro no teste de conectividade com a API.");
                session.Log($"{exception.Message}");
                session["DLL_RESULT_TESTEAPI_MESSAGE"] = exception.Message;
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Points the client's conexoes.xml at the API. If the file already holds at least one
        /// entry, only the first entry is updated. Otherwise a new file holding one default entry
        /// is created. An empty server or port, or a port that Int32.Parse rejects, makes it return
        /// Failure without writing anything.
        /// </summary>
        [CustomAction]
        public static ActionResult ConfigurarConexoesClient(Session session)
        {
            try
            {
                session.Log("Iniciando configuração do arquivo de conexões do client");

                string _file = Path.Combine(session["APPDIR"], "Client", "configs", "conexoes.xml");
                session.Log("Local do arquivo de configuração: {0}", _file);

                string server = session["prop_api_server"];
                string port = session["prop_api_port"];
                string https = session["prop_api_https"];
                string databaseName = session["prop_db_database"];

                session.Log($"Verificando conexão com a API");

                session.Log($"Servidor: {session["prop_api_server"]}");
                session.Log($"Porta: {session["prop_api_port"]}");
                session.Log($"Conexão segura: {session["prop_api_https"]}");
                session.Log($"Nome do banco: {session["prop_db_database"]}");

                if (string.IsNullOrEmpty(server))
                {
                    throw new Exception("Nenhum servidor foi informado.");
                }
                if (string.IsNullOrEmpty(port))
                {
                    throw new Exception("Nenhuma porta foi informada.");
                }

                // Boolean.TryParse accepts only "true" or "false", in any case, and leaves _https
                // false for anything else. Examples are "1", "yes" and the empty string that
                // replaces null just above.
                bool _https = false;

                if (https == null)
                {
                    https = "";
                }

                System.Boolean.TryParse(https, out _https);

                var address = (_https ? "https://" : "http://") + server + ":" + port;

                var dconexao = new DadosConexaoDto
                {
                    Codigo = "1",
                    Descricao = "PADRAO",
                    Ordem = 1,
                    BancoDados = databaseName,
                    Porta = Int32.Parse(port),
                    Servidor = address,
                    Padrao = true
                };

                // An existing file is updated in place, so only a null result or an empty
                // collection leads to the else branch, which writes a brand-new file.
                var collection = Utils.DeserializeXML<DadosConexaoDtoCollection>(_file);

                if (collection != null && collection.FirstOrDefault() != null)
                {
                    var item = collection.FirstOrDefault();
                    if (item != null)
                    {
                        // Only Servidor, Descricao and BancoDados are overwritten. Codigo, Ordem,
                        // Porta and Padrao of the existing first entry keep their stored values,
                        // and any further entries are serialized back unchanged.
                        item.Servidor = dconexao.Servidor;
                        item.Descricao = dconexao.Descricao;
                        item.BancoDados = dconexao.BancoDados;

                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");
                        Console.Write("CONFIGURAANDO CONEXÃO PADRAO");

                        // StreamWriter truncates the file, so the whole collection is written
                        // again with XmlSerializer built for its runtime type.
                        XmlSerializer serializer = new XmlSerializer(collection.GetType());

                        using (TextWriter writer = new StreamWriter(_file))
                        {
                            serializer.Serialize(writer, collection);
                            writer.Close();
                        }
                    }
                }
                else
                {
                    // The new file contains only the default entry built above, with code "1",
                    // order 1 and marked as default.
                    collection = new DadosConexaoDtoCollection();
                    collection.Add(dconexao);

                    // The configs folder may not exist yet, and StreamWriter does not create
                    // missing directories.
                    string _dir = System.IO.Path.GetDirectoryName(_file);

                    if (!Directory.Exists(_dir))
                    {
                        Directory.CreateDirectory(_dir);
                    }

                    XmlSerializer serializer = new XmlSerializer(collection.GetType());

                    using (TextWriter writer = new StreamWriter(_file))
                    {
                        serializer.Serialize(writer, collection);
                        writer.Close();
                    }
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                var exception = Utils.GetLastException(ex);
                session.Log($"Erro ao configurar arquivo de conexões do client. ERROR:");
                session.Log($"{exception.Message}");

                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Writes the database settings and a new Secret into Server\appsettings.json, then the
        /// database port into Server\config\database.json. A missing appsettings.json is a failure,
        /// while a missing database.json is skipped. Error messages are stored in
        /// DLL_RESULT_CONFIG_APPSETTINGS.
        /// </summary>
        [CustomAction]
        public static ActionResult ConfigurarAppSettings(Session session)
        {
            try
            {
                session.Log("Iniciando configuração do AppSettings e Database");

                string _dir = session["APPDIR"];
                string file_appsettings = Path.Combine(_dir, "Server", "appsettings.json");
                string file_database = Path.Combine(_dir, "Server", "config", "database.json");

                session.Log("Arquivo de configuração AppSettings: {0}", file_appsettings);
                session.Log("Arquivo de configuração Database: {0}", file_database);

                if (File.Exists(file_appsettings))
                {
                    // Newtonsoft returns a JObject here, so the indexers below navigate JSON
                    // properties by name. A missing "Database" section makes the indexing throw,
                    // and that ends in Failure.
                    dynamic dynObj = JsonConvert.DeserializeObject(File.ReadAllText(file_appsettings));

                    if (dynObj == null) { throw new Exception("Erro ao deserializar configurações do appsettings.json."); }

                    // The port is stored as the raw session string in this file, but parsed as an
                    // integer for database.json below.
                    dynObj["Database"]["Servidor"] = session["prop_db_server"];
                    dynObj["Database"]["Porta"] = session["prop_db_port"];
                    dynObj["Database"]["NomeBanco"] = session["prop_db_database"];
                    // Every run generates a new GUID, so running this action again replaces the
                    // Secret value.
                    dynObj["Secret"] = Guid.NewGuid().ToString();

                    string newJsonResult = JsonConvert.SerializeObject(dynObj, Newtonsoft.Json.Formatting.Indented);
                    File.WriteAllText(file_appsettings, newJsonResult);
                }
                else
                {
                    throw new Exception("O arquivo appsettings.json não existe.");
                }

                if (File.Exists(file_database))
                {
                    dynamic dynObjDB = JsonConvert.DeserializeObject(File.ReadAllText(file_database));

                    if (dynObjDB == null) { throw new Exception("Erro ao deserializar configurações do database.json."); }

                    // Int32.Parse throws for a non-numeric port. appsettings.json has already been
                    // rewritten at that point, so a Failure here leaves that first file updated.
                    dynObjDB["Hosts"]["default"]["Port"] = Int32.Parse(session["prop_db_port"]);

                    var newJsonResultDB = JsonConvert.SerializeObject(dynObjDB, Newtonsoft.Json.Formatting.Indented);
                    File.WriteAllText(file_database, newJsonResultDB);
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                var exception = Utils.GetLastException(ex);
                session.Log($"Erro ao configurar arquivos. ERROR:");
                session.Log($"{exception.Message}");
                session["DLL_RESULT_CONFIG_APPSETTINGS"] = exception.Message;

                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Persists the seven API and database properties as indented JSON in a fixed subfolder of
        /// Program Files. BuscarDadosInstalacao reads the same path back.
        /// </summary>
        [CustomAction]
        public static ActionResult SalvarDadosInstalacao(Session session)
        {
            try
            {
                // The folder is resolved the same way in both actions, so the saving and loading
                // actions always agree on the file location.
                string programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);

                string file = System.IO.Path.Combine(programFiles, "Cybevia", "configinstall.json");
                
                session.Log(file);

                string api_https = session["prop_api_https"];
                string api_port = session["prop_api_port"];
                string api_server = session["prop_api_server"];
                string mysql_db = session["prop_db_database"];
                string mysql_server = session["prop_db_server"];
                string mysql_port = session["prop_db_port"];
                string mysql_firewall = session["prop_db_firewall"];

                // The property names set on Propriedades become the JSON keys that
                // BuscarDadosInstalacao reads through dynamic access. Renaming one breaks the
                // round trip.
                Model.Propriedades propriedades = new Model.Propriedades();
                propriedades.ApiHttps = api_https;
                propriedades.ApiPort = api_port;
                propriedades.ApiServer = api_server;
                propriedades.MysqlDB = mysql_db;
                propriedades.MysqlServer = mysql_server;
                propriedades.MysqlPort = mysql_port;
                propriedades.MysqlFirewall = mysql_firewall;

                session.Log("Serializando");
                var config = JsonConvert.SerializeObject(propriedades, Newtonsoft.Json.Formatting.Indented);
                session.Log("WriteAllText");

                if (!System.IO.File.Exists(file))
                {
                    // Create the file.
                    System.IO.File.Create(file).Dispose();
                }

                // WriteAllText replaces the entire content, so values from a previous run are
                // never merged.
                System.IO.File.WriteAllText(file, config);

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                // Any I/O or serialization error only yields Failure. No session property is set
                // for the caller.
                session.Log(ex.Message);
                Console.WriteLine("Erro: " + ex.Message);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Restores the saved properties into the session. A missing file is not an error: the
        /// action returns Success and the properties keep their current values.
        /// </summary>
        [CustomAction]
        public static ActionResult BuscarDadosInstalacao(Session session)
        {
            try
            {
                string programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                string file = System.IO.Path.Combine(programFiles, "Cybevia", "configinstall.json");

                session.Log("Arquivo de configuração: {0}", file);

                if (File.Exists(file))
                {
                    dynamic dynObj = JsonConvert.DeserializeObject(File.ReadAllText(file));

                    if (dynObj != null) {
                        Console.WriteLine($"SuaPropriedade1={dynObj}");
                        // The values are read as dynamic members, so each JSON key must match the
                        // names written by SalvarDadosInstalacao exactly.
                        session["prop_api_server"] = dynObj.ApiServer;
                        session["prop_api_port"] = dynObj.ApiPort;
                        session["prop_api_https"] = dynObj.ApiHttps;
                        session["prop_db_database"] = dynObj.MysqlDB;
                        session["prop_db_port"] = dynObj.MysqlPort;
                        session["prop_db_server"] = dynObj.MysqlServer;
                        session["prop_db_firewall"] = dynObj.MysqlFirewall;
                    }
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                // Unlike the other actions, this error is written only to the console and not to
                // the installer log.
                Console.WriteLine("Erro: " + ex.Message);
                return ActionResult.Failure;
            }
        }
    }
}
