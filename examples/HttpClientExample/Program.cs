using System;
using System.IO;
using System.Text;
using Obnevio.HttpClient;

// Sends one request through 007 (and the winhttp stand-in) and prints the status, the headers and
// the body: HttpClientExample <host> <port> <path> [<method>] [<user> <password>]
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: HttpClientExample <host> <port> <path> [<method>] [<user> <password>]");
            return 1;
        }
        using (HttpConnection connection = new HttpConnection(args[0], int.Parse(args[1])))
        using (HttpRequest request = connection.CreateRequest(new Uri(args[2], UriKind.Relative)))
        {
            request.Method = args.Length > 3 ? args[3] : "GET";
            if (args.Length > 5)
            {
                request.Credentials = new HttpCredential { UserName = args[4], Password = args[5], Scheme = HttpAuthenticationScheme.Basic };
            }
            using (HttpResponse response = request.SendRequest())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                Console.WriteLine("{0} {1}", (int)response.StatusCode, response.StatusDescription);
                foreach (var header in response.Headers)
                {
                    Console.WriteLine("{0}: {1}", header.Key, header.Value);
                }
                Console.WriteLine();
                Console.WriteLine(reader.ReadToEnd());
            }
        }
        return 0;
    }
}
