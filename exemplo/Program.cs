/*
 * Lets a custom action run outside the installer: args[0] picks a public static method marked
 * [CustomAction] on APIActions or DatabaseActions, the other arguments fill a Session, and the
 * printed ActionResult becomes the exit code, 0 for Success and 1 otherwise.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Reflection;

namespace Exemplo
{
    /// <summary>
    /// Does the installer's part: Exemplo.exe ACTION NAME=VALUE... builds a Session from the pairs and
    /// calls the custom action named ACTION with it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Uso: Exemplo.exe ACAO NOME=VALOR...");
                return 1;
            }

            var session = new Session();
            for (int i = 1; i < args.Length; i++)
            {
                // Splits at the first '=', so a value may contain '=': "A=b=c" sets A to "b=c".
                int igual = args[i].IndexOf('=');
                session[args[i].Substring(0, igual)] = args[i].Substring(igual + 1);
            }

            MethodInfo acao = null;
            // A later match overwrites an earlier one, so a name found in both types runs the
            // DatabaseActions method.
            foreach (var tipo in new[] { typeof(InstalacaoUtil.APIActions), typeof(InstalacaoUtil.DatabaseActions) })
            {
                var metodo = tipo.GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
                if (metodo != null && metodo.IsDefined(typeof(CustomActionAttribute), false))
                    acao = metodo;
            }
            if (acao == null)
            {
                Console.WriteLine("Ação desconhecida: " + args[0]);
                return 1;
            }

            var resultado = (ActionResult)acao.Invoke(null, new object[] { session });
            Console.WriteLine(resultado);
            return resultado == ActionResult.Success ? 0 : 1;
        }
    }
}
