/// <summary>
/// Builds two SQL Server connection strings by plain concatenation of the given server, database
/// and credentials. Nothing is escaped, so a value containing `;` changes the string's other
/// settings.
/// </summary>
public class StringConnectionGenerator

{

    public string GetEntityConnectionString(string server, string database, string user, string password)

    {

        return "Server=" + server + ";Database=" + database + ";user=" + user + ";password=" + password + ";Trusted_Connection=False;TrustServerCertificate=False";

    }


    public string GetMsSqlConnectionString(string dataSource, string initialCatalog, string user, string password)

    {

        // Pooling settings and a 40 second connect timeout are fixed here.
        return "Data Source= " + dataSource + ";Min Pool Size=0;Max Pool Size=10024;Pooling=true;Initial Catalog=" + initialCatalog + ";Persist Security Info=False;User ID=" + user + ";Password=" + password + ";Connect Timeout=40";

    }

}
