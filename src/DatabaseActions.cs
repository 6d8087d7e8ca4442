/*
 * Windows Installer custom actions that set up a bundled MySQL server under APPDIR: they test a
 * connection, open a firewall rule, write my.ini, and install, initialize and start the service
 * and create its users. Each action reads its inputs from session properties such as prop_db_port
 * and APPDIR and logs them. On any exception it writes the message to a DLL_RESULT_ property and
 * returns Failure. The actions share no state beyond the session. InstallMySQL points mysqld at
 * the same my.ini that ConfigurarMySQLINI fills, but connects on prop_db_port, so the two only
 * agree when the ini was written first. ExecutarProcesso runs the external tools and hands back
 * their exit codes.
 */
using Microsoft.Deployment.WindowsInstaller;
using MySql.Data.MySqlClient;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace InstalacaoUtil
{
    public class DatabaseActions
    {
        /// <summary>
        /// Opens and closes one connection to the server and port from the session, using the fixed
        /// application login. No database is selected, so prop_db_database is only logged.
        /// DLL_RESULT_TESTEDB_MESSAGE is set on both outcomes, to Default on success.
        /// </summary>
        [CustomAction]
        public static ActionResult TestarConexaoDB(Session session)
        {
            session.Log("Verificando conexão com o banco de dados");
            session.Log($"Servidor: {session["prop_db_server"]}");
            session.Log($"Porta: {session["prop_db_port"]}");
            session.Log($"Nome DB: {session["prop_db_database"]}");
            session.Log($"Instalar MYSQL: {session["prop_instal_mysql"]}");

            try
            {
                int iPorta = 0;
                // A missing or non-numeric port leaves iPorta at 0, which is then cast to UInt32
                // unchanged: "3306" gives 3306, while "" or "abc" gives 0.
                int.TryParse(session["prop_db_port"], out iPorta);

                var builder = new MySqlConnectionStringBuilder
                {
                    Server = session["prop_db_server"],
                    Port = (UInt32)iPorta,
                    UserID = "cybevia",
                    Password = "CHANGE_ME_DB_PASSWORD"
                };

                using (var conn = new MySqlConnection(builder.ToString()))
                {
                    conn.Open();
                    session["DLL_RESULT_TESTEDB_MESSAGE"] = "Default";
                    return ActionResult.Success;
                }
            }
            catch (Exception ex)
            {
                session.Log("Erro ao inicializar conexão.");
                session.Log(ex.Message);
                // Takes the inner exception's message when there is one, otherwise the outer one.
                // An empty result falls back to a generic text, so on failure the property never
                // ends up empty.
                var errorMsg = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                errorMsg = string.IsNullOrEmpty(errorMsg) ? "Ocorreu um erro inesperado ao realizar o teste de conexão com o banco de dados" : errorMsg;
                session["DLL_RESULT_TESTEDB_MESSAGE"] = errorMsg;
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Adds an inbound TCP allow rule for the bundled mysqld.exe on the configured port through
        /// netsh. It first checks that the port is present and all digits and that the executable
        /// exists.
        /// </summary>
        [CustomAction]
        public static ActionResult AdicionarRegraFirewall(Session session)
        {
            try
            {
                session.Log("Efetuando configuração regra firewall");

                var porta = session["prop_db_port"];
                var mysqlExecutable = Path.Combine(session["APPDIR"], "MySQL8", "bin", "mysqld.exe");

                if (string.IsNullOrEmpty(porta))
                    throw new Exception("A porta não foi informada.");

                // This runs after the empty test because All returns true for an empty string.
                // Keeping the port digits-only also keeps it a single token on the netsh command
                // line.
                if (!porta.All(char.IsDigit))
                    throw new Exception("A porta informada é inválida.");

                if (!File.Exists(mysqlExecutable))
                    throw new Exception("Arquivo mysqld.exe não encontrado no diretório: " + mysqlExecutable);

                //Adiciona serviço mysql na regra do firewall
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = $"advfirewall firewall add rule name=\"Gestor_MySQL8\" dir=in action=allow protocol=TCP program=\"{mysqlExecutable}\" enable=yes localport={porta}",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    ErrorDialog = true,
                    UseShellExecute = false
                };

                using (var proc = Process.Start(psi))
                {
                    proc.WaitForExit();

                    // Output is read only after netsh exits, and success means its first two
                    // characters are Ok. Any other text is thrown as the failure message. Output
                    // shorter than two characters makes Substring throw instead, and that
                    // exception's message is stored.
                    var retorno = proc.StandardOutput.ReadToEnd();

                    if (retorno.Substring(0, 2) != "Ok")
                        throw new Exception("Erro ao adicionar regra ao firewall.\nCódigo: " + retorno);
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Erro na configuração da regra do firewall");
                session.Log(ex.Message);
                session["DLL_RESULT_CONFIG_FIREWALL_MESSAGE"] = ex.Message;
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Writes the port into the client and mysqld sections and points basedir, datadir and
        /// secure-file-priv at folders under APPDIR\MySQL8, each as a quoted forward-slash path.
        /// For APPDIR C:\App, datadir becomes "C:/App/MySQL8/data". WritePrivateProfileString adds
        /// missing keys and replaces existing ones.
        /// </summary>
        [CustomAction]
        public static ActionResult ConfigurarMySQLINI(Session session)
        {
            try
            {
                session.Log("Efetuando configuração da base de dados");

                var iniPath = Path.Combine(session["APPDIR"], "MySQL8", "my.ini");
                var porta = session["prop_db_port"];
                var installDir = session["APPDIR"];
                var mysqlBasePath = Path.Combine(installDir, "MySQL8");
                var dataDir = Path.Combine(mysqlBasePath, "data").ReversePath();
                var uploadsDir = Path.Combine(mysqlBasePath, "Uploads").ReversePath();

                // These checks run after the paths are built, so an empty APPDIR first yields
                // relative paths and is then rejected here, before anything is written.
                if (string.IsNullOrEmpty(porta))
                    throw new Exception("A porta não foi informada.");

                if (string.IsNullOrEmpty(installDir))
                    throw new Exception("O diretório de instalação não foi informado.");

                // A missing my.ini is not created here; it ends in the exception below, so the
                // file must already be on disk.
                if (File.Exists(iniPath))
                {
                    ArquivoINI arquivo = new ArquivoINI(iniPath);

                    arquivo.Gravar("client", "port", porta);
                    arquivo.Gravar("mysqld", "port", porta);
                    arquivo.Gravar("mysqld", "basedir", $"\"{mysqlBasePath.ReversePath()}\"");
                    arquivo.Gravar("mysqld", "datadir", $"\"{dataDir}\"");
                    arquivo.Gravar("mysqld", "secure-file-priv", $"\"{uploadsDir}\"");
                    return ActionResult.Success;
                }
                throw new Exception("Arquivo INI do MySQL inexistente. (" + iniPath + ")");
            }
            catch (Exception ex)
            {
                session.Log("Erro na configuração do MySQL");
                session.Log(ex.Message);
                session["DLL_RESULT_CONFIG_MYSQL_INI_MESSAGE"] = ex.Message;
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Runs only when prop_instal_mysql parses as true. bool.TryParse accepts only true or
        /// false text, in any case, so "1" or an empty value skips the whole action with Success.
        /// The steps are ordered: register the service with my.ini, create Uploads, initialize data
        /// without a root password, start the service, then use that passwordless root to create
        /// the application user for any host and localhost, grant all privileges and set a root
        /// password.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallMySQL(Session session)
        {
            try
            {
                session.Log("Iniciando instalação do MySQL");

                var serviceName = session["SERVICE_NAME_MYSQL"];
                var installMySQLFromProperty = session["prop_instal_mysql"];
                session.Log("Instalar mysql: " + installMySQLFromProperty);
                var instalarMySQL = false;
                bool.TryParse(installMySQLFromProperty, out instalarMySQL);
                if (!instalarMySQL)
                    return ActionResult.Success;

                var porta = session["prop_db_port"];

                var installDir = session["APPDIR"];
                var mysqlBasePath = Path.Combine(installDir, "MySQL8");
                var dataDir = Path.Combine(mysqlBasePath, "data").ReversePath();
                var uploadsDir = Path.Combine(mysqlBasePath, "Uploads").ReversePath();
                var mysqld = Path.Combine(mysqlBasePath, "bin", "mysqld.exe");
                var mysql = Path.Combine(mysqlBasePath, "bin", "mysql.exe");
                var iniPath = Path.Combine(mysqlBasePath, "my.ini");

                session.Log(porta);
                session.Log(installDir);
                session.Log(mysqlBasePath);
                session.Log(dataDir);
                session.Log(uploadsDir);
                session.Log(mysqld);
                session.Log(mysql);
                session.Log(iniPath);
                session.Log(serviceName);

                // An existing Uploads folder is taken as a previous installation and stops the
                // install before the service is registered.
                if (Directory.Exists(uploadsDir))
                    throw new Exception("Diretório do MySQL já criado. Verifique a pasta, e se necessário exclua antes de continuar com a instalação.");

                session.Log("Instalando serviço MySQL8");

                // Registers the Windows service under SERVICE_NAME_MYSQL. Through --defaults-file
                // the server takes its port and folders from my.ini.
                var resultInstall = ExecutarProcesso(mysqld, "--install " + serviceName + "  --defaults-file=\"" + iniPath + "\"", true);
                if (resultInstall != 0)
                    throw new Exception($"Erro ao instalar serviço de banco de dados.\nCódigo: <b>{resultInstall}</b>, tente novamente.");

                session.Log("Inicializando diretório de dados");

                // Uploads is created only after the service install succeeds. Because the check
                // above treats an existing Uploads as a previous install, any failure after this
                // point stops a rerun at that check until the folder is removed.
                Directory.CreateDirectory(uploadsDir);

                // --initialize-insecure creates the data directory with a root account that has no
                // password, and the mysql.exe call below relies on that.
                var resultInitData = ExecutarProcesso(mysqld, "--defaults-file=\"" + iniPath.ReversePath() + "\" --initialize-insecure", true);
                if (resultInitData != 0)
                    throw new Exception($"Erro ao inicializar diretório de dados.\nCódigo: <b>{resultInitData}</b>");

                session.Log("Iniciando serviço da base de dados");
                // net start returns a non-zero exit code when the service cannot be started, and
                // that code ends up in the message.
                var result = ExecutarProcesso(@"C:\Windows\System32\net.exe", $"start {serviceName}", true);
                if (result != 0)
                    throw new Exception($"Erro ao inicializar serviço de banco de dados.\nCódigo: <b>{result}</b>");

                session.Log("Configurando usuários");

                // An empty port passes this check and reaches mysql.exe as --port= with no value.
                if (!string.IsNullOrEmpty(porta) && !porta.All(char.IsDigit))
                    throw new Exception("A porta informada é inválida.");

                // Connects as root with no password, which works only right after the insecure
                // initialization. The final ALTER USER gives root a password, so the same call
                // cannot succeed again against this data folder.
                var resultUserCreate = ExecutarProcesso(mysql, "-u root --port=" + porta + $" -e \"CREATE USER 'cybevia'@'%' IDENTIFIED BY 'CHANGE_ME_DB_PASSWORD'; CREATE USER 'cybevia'@'localhost' IDENTIFIED BY 'CHANGE_ME_DB_PASSWORD'; GRANT ALL PRIVILEGES ON * . * TO 'cybevia'@'%'; GRANT ALL PRIVILEGES ON * . * TO 'cybevia'@'localhost'; FLUSH PRIVILEGES; ALTER USER 'root'@'localhost' IDENTIFIED BY 'CHANGE_ME_DB_PASSWORD';\"", true);
                if (resultUserCreate != 0)
                    throw new Exception("Erro ao efetuar configuração de usuários na base de dados.\nCódigo: " + resultUserCreate);

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("Ocorreu um erro ao instalar o MySQL na maquina.");
                session.Log(ex.Message);
                // Unlike the other actions, the failure text goes to DLL_RESULT_INSTALL_MYSQL,
                // which has no _MESSAGE suffix.
                session["DLL_RESULT_INSTALL_MYSQL"] = ex.Message;
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// When oculto is true, the process runs hidden without the shell and its streams are
        /// redirected and drained, so a process that writes much output does not block on a full
        /// pipe. When false, the StartInfo defaults apply. ExitCode is only available after the
        /// process has exited, and every caller here waits.
        /// </summary>
        private static int ExecutarProcesso(string arquivo, string parametros, bool oculto, bool aguardarRetorno = true)
        {
            using (var process = new Process())
            {
                process.StartInfo.FileName = arquivo;
                process.StartInfo.Arguments = parametros;
                if (oculto)
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardInput = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                }
                process.Start();
                if (oculto)
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                if (aguardarRetorno)
                    process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
