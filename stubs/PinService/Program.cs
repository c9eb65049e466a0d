// Stand-in for the PIN service that AirComixServerTool calls, which cannot be had here: it records
// each server's PIN, port and address by token, and tells a caller its address. Start it with the
// port as its first argument, and point the program at it with PIN_SERVICE_URL=http://127.0.0.1:<port>.
using System.Collections.Generic;
using System.Net;
using System.Text;

var pins = new Dictionary<string, (string Pin, string Port, string Address)>();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var response = context.Response;
    var query = request.QueryString;
    var address = request.RemoteEndPoint.Address.ToString();
    string text = "";
    switch (request.Url.AbsolutePath)
    {
        case "/update/":
            pins[query["token"]] = (query["pin_number"], query["port"], address);
            break;
        case "/api/get_pin_number.php":
            if (pins.TryGetValue(query["token"] ?? "", out var entry)) text = entry.Pin;
            else response.StatusCode = 404;
            break;
        case "/my_ip.php":
            text = address;
            break;
        default:
            response.StatusCode = 404;
            break;
    }
    var bytes = Encoding.UTF8.GetBytes(text);
    response.OutputStream.Write(bytes);
    response.Close();
}
