// Stand-in for Microsoft SQL Server, which can't be had on these machines. It speaks the part of
// TDS 7.4 that System.Data.SqlClient uses (PRELOGIN without encryption, LOGIN7, SQL batches and
// sp_executesql RPCs) on 127.0.0.1 and runs each statement in SQLite: every database is the file
// <dataFolder>/<db>.db, created from its schema file when missing, and every other database file
// of the folder is attached under its name. Any user and password are accepted.
//   dotnet run --project stubs/SqlServer -- <port> <dataFolder> <db>=<schema.sql> ...
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Builds any missing database file from its schema, then accepts TCP clients on the loopback
// address and serves each one on its own background thread with a Sesion. A Sesion reads whole TDS
// messages, dispatches them by packet type, and collects the reply tokens in a memory buffer that
// is sent as one or more packets. A SQLite connection, opened at login with the folder's other
// database files attached, runs every statement.
int puerto = int.Parse(args[0]);
string carpeta = Path.GetFullPath(args[1]);
Directory.CreateDirectory(carpeta);

foreach (string definicion in args.Skip(2))
{
    string[] partes = definicion.Split('=', 2);
    string archivo = Path.Combine(carpeta, partes[0] + ".db");
    if (File.Exists(archivo))
        continue;

    using var conexion = new SqliteConnection("Data Source=" + archivo);
    conexion.Open();
    using var comando = conexion.CreateCommand();
    comando.CommandText = Sesion.Reescribir(File.ReadAllText(partes[1]));
    comando.ExecuteNonQuery();
}

var escucha = new TcpListener(IPAddress.Loopback, puerto);
escucha.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{puerto}, data in {carpeta}");

while (true)
{
    TcpClient cliente = escucha.AcceptTcpClient();
    new Thread(() => new Sesion(cliente, carpeta).Atender()) { IsBackground = true }.Start();
}

class Sesion
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient _cliente;
    readonly NetworkStream _red;
    readonly string _carpeta;
    SqliteConnection _db;

    public Sesion(TcpClient cliente, string carpeta)
    {
        _cliente = cliente;
        _red = cliente.GetStream();
        _carpeta = carpeta;
    }

    /// <summary>T-SQL forms that SQLite lacks: three- and two-part dbo names, and (MAX) lengths.</summary>
    public static string Reescribir(string sql)
    {
        // Only these rewrites are made. Other T-SQL that SQLite lacks, such as TOP or GETDATE(),
        // reaches SQLite as written and fails there, where SQL Server would run it.
        sql = Regex.Replace(sql, @"\b(\w+)\.dbo\.(\w+)", "$1.$2", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"(?<=\w)\s*\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase);
    }

    public void Atender()
    {
        try
        {
            while (LeerMensaje(out byte tipo, out byte[] datos))
            {
                var salida = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                try
                {
                    switch (tipo)
                    {
                        case 0x12: Prelogin(salida); break;
                        case 0x10: Login(datos, salida); break;
                        case 0x01: Batch(datos, salida); break;
                        // Every RPC is treated as sp_executesql: Rpc skips the procedure name and
                        // flags and runs the first parameter as the statement, whereas SQL Server
                        // runs the procedure that was named.
                        case 0x03: Rpc(datos, salida); break;
                        case 0x06: Done(salida, 0xFD, 0x20, 0, 0); break;
                        default: throw new NotSupportedException("Tipo de paquete TDS no soportado: " + tipo);
                    }
                }
                catch (Exception ex) when (ex is not IOException)
                {
                    salida = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    // Any failure, whether in the protocol or in SQLite, is reported as error
                    // 50000 with severity 16 and the exception text. SQL Server instead uses its
                    // own error number for each condition.
                    Error(salida, 0xFD, 50000, ex.Message);
                }
                Enviar(((MemoryStream)salida.BaseStream).ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
        }
        finally
        {
            _db?.Dispose();
            _cliente.Close();
        }
    }

    bool LeerMensaje(out byte tipo, out byte[] datos)
    {
        var mensaje = new MemoryStream();
        tipo = 0;
        byte estado;
        do
        {
            byte[] cabecera = new byte[8];
            if (!LeerExacto(cabecera))
            {
                datos = null;
                return false;
            }
            tipo = cabecera[0];
            estado = cabecera[1];
            byte[] cuerpo = new byte[((cabecera[2] << 8) | cabecera[3]) - 8];
            if (!LeerExacto(cuerpo))
            {
                datos = null;
                return false;
            }
            mensaje.Write(cuerpo);
        }
        while ((estado & 0x01) == 0);

        datos = mensaje.ToArray();
        return true;
    }

    bool LeerExacto(byte[] destino)
    {
        int leidos = 0;
        while (leidos < destino.Length)
        {
            int n = _red.Read(destino, leidos, destino.Length - leidos);
            if (n == 0)
                return false;
            leidos += n;
        }
        return true;
    }

    void Enviar(byte[] tokens)
    {
        const int maximo = 4096 - 8;
        int posicion = 0;
        byte idPaquete = 1;
        do
        {
            int largo = Math.Min(maximo, tokens.Length - posicion);
            bool ultimo = posicion + largo >= tokens.Length;
            byte[] paquete = new byte[largo + 8];
            paquete[0] = 0x04;
            paquete[1] = (byte)(ultimo ? 0x01 : 0x00);
            paquete[2] = (byte)((largo + 8) >> 8);
            paquete[3] = (byte)(largo + 8);
            paquete[6] = idPaquete++;
            Array.Copy(tokens, posicion, paquete, 8, largo);
            _red.Write(paquete);
            posicion += largo;
        }
        while (posicion < tokens.Length);
    }

    static void Prelogin(BinaryWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS, terminator.
        byte[][] opciones = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int desplazamiento = opciones.Length * 5 + 1;
        for (int i = 0; i < opciones.Length; i++)
        {
            w.Write((byte)i);
            w.Write((byte)(desplazamiento >> 8));
            w.Write((byte)desplazamiento);
            w.Write((byte)0);
            w.Write((byte)opciones[i].Length);
            desplazamiento += opciones[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (byte[] opcion in opciones)
            w.Write(opcion);
    }

    void Login(byte[] datos, BinaryWriter w)
    {
        int desplazamiento = BitConverter.ToUInt16(datos, 68);
        int largo = BitConverter.ToUInt16(datos, 70);
        string nombre = Encoding.Unicode.GetString(datos, desplazamiento, largo * 2);

        string[] archivos = Directory.GetFiles(_carpeta, "*.db");
        string archivo = archivos.FirstOrDefault(a => string.Equals(Path.GetFileNameWithoutExtension(a), nombre, StringComparison.OrdinalIgnoreCase));
        if (archivo == null)
        {
            Error(w, 0xFD, 4060, $"Cannot open database \"{nombre}\" requested by the login. The login failed.");
            return;
        }

        _db = new SqliteConnection("Data Source=" + archivo + ";Pooling=False");
        _db.Open();
        foreach (string otro in archivos.Where(a => a != archivo))
        {
            using var attach = _db.CreateCommand();
            attach.CommandText = $"ATTACH DATABASE '{otro.Replace("'", "''")}' AS [{Path.GetFileNameWithoutExtension(otro)}]";
            attach.ExecuteNonQuery();
        }

        EnvChange(w, 1, B_VarChar(nombre), B_VarChar("master"));
        EnvChange(w, 7, new[] { (byte)Collation.Length }.Concat(Collation).ToArray(), new byte[] { 0 });
        EnvChange(w, 4, B_VarChar("4096"), B_VarChar("4096"));

        byte[] programa = B_VarChar("Microsoft SQL Server");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + programa.Length + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write(programa);
        w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        Done(w, 0xFD, 0, 0, 0);
    }

    void Batch(byte[] datos, BinaryWriter w)
    {
        int inicio = BitConverter.ToInt32(datos, 0);
        string texto = Encoding.Unicode.GetString(datos, inicio, datos.Length - inicio);
        Ejecutar(texto, new (string, object)[0], w, 0xFD);
    }

    void Rpc(byte[] datos, BinaryWriter w)
    {
        var r = new BinaryReader(new MemoryStream(datos), Encoding.Unicode);
        r.BaseStream.Position = r.ReadInt32();

        ushort largoNombre = r.ReadUInt16();
        if (largoNombre == 0xFFFF)
            r.ReadUInt16();
        else
            r.ReadBytes(largoNombre * 2);
        r.ReadUInt16();

        var valores = new List<(string nombre, object valor)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string nombre = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            valores.Add((nombre, LeerValor(r)));
        }

        // sp_executesql: the statement, the declarations, then the values.
        if (Ejecutar((string)valores[0].valor, valores.Skip(2).ToList(), w, 0xFF))
        {
            w.Write((byte)0x79);
            w.Write(0);
            Done(w, 0xFE, 0, 0xE0, 0);
        }
    }

    static object LeerValor(BinaryReader r)
    {
        byte tipo = r.ReadByte();
        switch (tipo)
        {
            case 0x26:
            case 0x68:
            case 0x6D:
            case 0x6F:
                {
                    r.ReadByte();
                    byte largo = r.ReadByte();
                    if (largo == 0)
                        return null;
                    byte[] b = r.ReadBytes(largo);
                    if (tipo == 0x6D)
                        return largo == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                    if (tipo == 0x6F)
                        return largo == 4
                            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
                    return largo switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
                }
            case 0xE7:
            case 0xEF:
            case 0xA7:
            case 0xAF:
            case 0xA5:
            case 0xAD:
                {
                    ushort maximo = r.ReadUInt16();
                    bool texto = tipo != 0xA5 && tipo != 0xAD;
                    if (texto)
                        r.ReadBytes(5);
                    byte[] b = maximo == 0xFFFF ? LeerPlp(r) : LeerCorto(r);
                    if (b == null || !texto)
                        return b;
                    return tipo == 0xE7 || tipo == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                }
            default:
                // Decimal, numeric, money, date and datetime2 parameters, among others, end here
                // with an error, while SQL Server accepts them.
                throw new NotSupportedException("Tipo de parámetro TDS no soportado: 0x" + tipo.ToString("X2"));
        }
    }

    static byte[] LeerCorto(BinaryReader r)
    {
        ushort largo = r.ReadUInt16();
        return largo == 0xFFFF ? null : r.ReadBytes(largo);
    }

    static byte[] LeerPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue)
            return null;
        var b = new MemoryStream();
        for (uint trozo = r.ReadUInt32(); trozo != 0; trozo = r.ReadUInt32())
            b.Write(r.ReadBytes((int)trozo));
        return b.ToArray();
    }

    /// <summary>
    /// Runs each statement of the batch and writes its results; true when all ran. The last DONE
    /// of a batch goes out without the "more" bit.
    /// </summary>
    bool Ejecutar(string texto, IList<(string nombre, object valor)> parametros, BinaryWriter w, byte tokenDone)
    {
        long ultimoDone = -1;
        try
        {
            foreach (string sentencia in Dividir(Reescribir(texto)))
            {
                using var comando = _db.CreateCommand();
                comando.CommandText = sentencia;
                foreach (var (nombre, valor) in parametros)
                    comando.Parameters.AddWithValue(nombre, valor ?? DBNull.Value);

                using var lector = comando.ExecuteReader();
                if (lector.FieldCount > 0)
                {
                    int filas = EscribirResultado(lector, w);
                    ultimoDone = w.BaseStream.Position + 1;
                    Done(w, tokenDone, 0x11, 0xC1, filas);
                }
                else
                {
                    string verbo = sentencia.TrimStart().Split(' ', '\r', '\n', '\t')[0].ToUpperInvariant();
                    ushort comandoActual = verbo switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
                    int afectadas = lector.RecordsAffected;
                    ultimoDone = w.BaseStream.Position + 1;
                    Done(w, tokenDone, (ushort)(afectadas >= 0 ? 0x11 : 0x01), comandoActual, Math.Max(afectadas, 0));
                }
            }
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            Error(w, tokenDone == 0xFF ? (byte)0xFE : (byte)0xFD, 50000, ex.Message);
            return false;
        }

        if (tokenDone == 0xFD)
        {
            if (ultimoDone < 0)
                Done(w, 0xFD, 0, 0, 0);
            else
                ((MemoryStream)w.BaseStream).GetBuffer()[ultimoDone] &= 0xFE;
        }
        return true;
    }

    static IEnumerable<string> Dividir(string texto)
    {
        var actual = new StringBuilder();
        for (int i = 0; i < texto.Length; i++)
        {
            char c = texto[i];
            if (c == '\'')
            {
                int fin = texto.IndexOf('\'', i + 1);
                while (fin >= 0 && fin + 1 < texto.Length && texto[fin + 1] == '\'')
                    fin = texto.IndexOf('\'', fin + 2);
                fin = fin < 0 ? texto.Length - 1 : fin;
                actual.Append(texto, i, fin - i + 1);
                i = fin;
            }
            else if (c == '-' && i + 1 < texto.Length && texto[i + 1] == '-')
            {
                int fin = texto.IndexOf('\n', i);
                i = fin < 0 ? texto.Length : fin;
            }
            else if (c == ';')
            {
                if (actual.ToString().Trim().Length > 0)
                    yield return actual.ToString();
                actual.Clear();
            }
            else
                actual.Append(c);
        }
        if (actual.ToString().Trim().Length > 0)
            yield return actual.ToString();
    }

    /// <summary>
    /// COLMETADATA and ROW tokens: integers as INTN 4 (INTN 8 when a value needs it), reals as
    /// FLTN 8, blobs as VARBINARY(MAX), the rest as NVARCHAR(MAX).
    /// </summary>
    static int EscribirResultado(SqliteDataReader lector, BinaryWriter w)
    {
        var filas = new List<object[]>();
        while (lector.Read())
        {
            object[] fila = new object[lector.FieldCount];
            lector.GetValues(fila);
            filas.Add(fila);
        }

        byte[] tipos = new byte[lector.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)lector.FieldCount);
        for (int c = 0; c < lector.FieldCount; c++)
        {
            // Each column's type is chosen from the values of this one result. The same table
            // column can therefore arrive as INTN 4 in one query and as INTN 8 or NVARCHAR in
            // another, and an all-NULL column is NVARCHAR, whereas SQL Server takes the type from
            // the column's declaration.
            var valores = filas.Select(f => f[c]).Where(v => v is not DBNull).ToList();
            if (valores.Count > 0 && valores.All(v => v is long))
                tipos[c] = valores.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? (byte)4 : (byte)8;
            else if (valores.Count > 0 && valores.All(v => v is long || v is double))
                tipos[c] = 0x6D;
            else if (valores.Count > 0 && valores.All(v => v is byte[]))
                tipos[c] = 0xA5;
            else
                tipos[c] = 0xE7;

            w.Write(0);
            w.Write((ushort)0x0001);
            if (tipos[c] == 4 || tipos[c] == 8)
                w.Write(new byte[] { 0x26, tipos[c] });
            else if (tipos[c] == 0x6D)
                w.Write(new byte[] { 0x6D, 8 });
            else
            {
                w.Write(tipos[c]);
                w.Write((ushort)0xFFFF);
                if (tipos[c] == 0xE7)
                    w.Write(Collation);
            }
            string nombre = lector.GetName(c);
            w.Write(B_VarChar(nombre.Length > 128 ? nombre.Substring(0, 128) : nombre));
        }

        foreach (object[] fila in filas)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < fila.Length; c++)
            {
                object v = fila[c];
                if (tipos[c] == 4 || tipos[c] == 8 || tipos[c] == 0x6D)
                {
                    if (v is DBNull)
                        w.Write((byte)0);
                    else if (tipos[c] == 4)
                    {
                        w.Write((byte)4);
                        w.Write((int)(long)v);
                    }
                    else if (tipos[c] == 8)
                    {
                        w.Write((byte)8);
                        w.Write((long)v);
                    }
                    else
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToDouble(v));
                    }
                }
                else if (v is DBNull)
                    w.Write(ulong.MaxValue);
                else
                {
                    byte[] b = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ulong)b.Length);
                    if (b.Length > 0)
                    {
                        w.Write((uint)b.Length);
                        w.Write(b);
                    }
                    w.Write(0u);
                }
            }
        }
        return filas.Count;
    }

    static void Done(BinaryWriter w, byte token, ushort estado, ushort comando, long filas)
    {
        w.Write(token);
        w.Write(estado);
        w.Write(comando);
        w.Write(filas);
    }

    static void Error(BinaryWriter w, byte tokenDone, int numero, string mensaje)
    {
        byte[] servidor = B_VarChar("ElraRa-SqlServer-stub");
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + mensaje.Length * 2 + servidor.Length + 1 + 4));
        w.Write(numero);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)mensaje.Length);
        w.Write(Encoding.Unicode.GetBytes(mensaje));
        w.Write(servidor);
        w.Write((byte)0);
        w.Write(1);
        Done(w, tokenDone, 0x02, 0, 0);
    }

    static void EnvChange(BinaryWriter w, byte tipo, byte[] nuevo, byte[] anterior)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + nuevo.Length + anterior.Length));
        w.Write(tipo);
        w.Write(nuevo);
        w.Write(anterior);
    }

    static byte[] B_VarChar(string s)
    {
        return new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
    }
}
