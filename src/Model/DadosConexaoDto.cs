/*
 * XML-serializable data shapes: a list of connection records under a Conexoes root, each one a
 * DadosConexao element, and a Propriedades record of API and MySQL settings kept as strings.
 * Beyond constructor defaults and ToString they hold no logic, and they can be read and written
 * with the generic XML helpers in Utils.
 */
using System.Xml.Serialization;

namespace InstalacaoUtil.Model
{
    [XmlRoot("Conexoes")]
    [XmlType("Conexoes")]
    public class DadosConexaoDtoCollection : System.Collections.Generic.List<DadosConexaoDto>
    {
        public DadosConexaoDtoCollection() { }
    }

    [XmlRoot("DadosConexao")]
    [XmlType("DadosConexao")]
    public class DadosConexaoDto
    {
        /// <summary>
        /// New records start with the description Nova conexão and port 3306. XmlSerializer calls
        /// this constructor before filling elements, so these values stay when the XML omits them.
        /// </summary>
        public DadosConexaoDto()
        {
            Descricao = "Nova conexão";
            Porta = 3306;
        }
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        public string Servidor { get; set; }
        public string BancoDados { get; set; }
        public int Ordem { get; set; }
        public bool Padrao { get; set; }
        public int Porta { get; set; }
        public string UsuarioDB { get; set; }
        public string SenhaDB { get; set; }
        /// <summary>
        /// Returns Descricao, so any list that displays these objects by ToString shows their
        /// description.
        /// </summary>
        public override string ToString()
        {
            return Descricao;
        }
    }

    [XmlRoot("Propriedades")]
    [XmlType("Propriedades")]
    public class Propriedades
    {
        public string ApiHttps { get; set; }
        public string ApiPort { get; set; }
        public string ApiServer { get; set; }
        public string MysqlDB { get; set; }
        public string MysqlFirewall { get; set; }
        public string MysqlPort { get; set; }
        public string MysqlServer { get; set; }
    }
}
