// Stand-in for the two HTTP APIs that ElraRa sends to in JSON mode, the DTE offline API and the
// cash-register API, which can't be had. A POST with an "Authorization: Bearer" header and a JSON
// body is stored as a file under <folder>/<request path>/ and answered 200 with a small JSON body;
// without a Bearer header it answers 401, and a body that is not JSON gets 400.
//   dotnet run --project stubs/Api -- <port> <folder>
using System.Net;
using System.Text;
using System.Text.Json;

int puerto = int.Parse(args[0]);
string carpeta = Path.GetFullPath(args[1]);

var escucha = new HttpListener();
escucha.Prefixes.Add($"http://127.0.0.1:{puerto}/");
escucha.Start();
Console.WriteLine($"API stand-in on http://127.0.0.1:{puerto}/, requests stored in {carpeta}");

int numero = 0;
while (true)
{
    HttpListenerContext contexto = escucha.GetContext();
    HttpListenerRequest solicitud = contexto.Request;
    string cuerpo = new StreamReader(solicitud.InputStream, Encoding.UTF8).ReadToEnd();
    string autorizacion = solicitud.Headers["Authorization"] ?? "";

    int estado;
    string respuesta;
    if (solicitud.HttpMethod != "POST")
    {
        (estado, respuesta) = (405, "{\"error\":\"solo POST\"}");
    }
    else if (!autorizacion.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || autorizacion.Length <= "Bearer ".Length)
    {
        (estado, respuesta) = (401, "{\"error\":\"falta token Bearer\"}");
    }
    else
    {
        try
        {
            JsonDocument.Parse(cuerpo).Dispose();
            string destino = Path.Combine(carpeta, solicitud.Url.AbsolutePath.Trim('/'));
            Directory.CreateDirectory(destino);
            File.WriteAllText(Path.Combine(destino, $"{DateTime.Now:yyyyMMddHHmmssfff}_{Interlocked.Increment(ref numero)}.json"), cuerpo);
            (estado, respuesta) = (200, "{\"ok\":true}");
        }
        catch (JsonException ex)
        {
            (estado, respuesta) = (400, JsonSerializer.Serialize(new { error = "JSON inválido: " + ex.Message }));
        }
    }

    Console.WriteLine($"{solicitud.HttpMethod} {solicitud.Url.AbsolutePath} -> {estado}");
    byte[] datos = Encoding.UTF8.GetBytes(respuesta);
    contexto.Response.StatusCode = estado;
    contexto.Response.ContentType = "application/json";
    contexto.Response.OutputStream.Write(datos);
    contexto.Response.Close();
}
